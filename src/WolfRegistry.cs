/*
 * Holds the six wolf variants in a static table keyed 1 to 6, each key equal to the WolfType value
 * cast in its entry. Initialize clears and refills the table, so it can run again without
 * duplicate-key errors. Lookups return null for any unknown id, and for every id before Initialize
 * has run.
 */
using System.Collections.Generic;
using UnityEngine;
using Wolfborn.Wolves;

namespace Wolfborn
{
    public static class WolfRegistry
    {
        public static Dictionary<int, WolfDefinition> Variants { get; private set; } = new Dictionary<int, WolfDefinition>();

        public static void Initialize()
        {
            Variants.Clear();

            // Odd keys use a white tint and even keys a gray one. The fourth argument is 0, 0, 1,
            // 1, 2, 2, following the star counts in the enum names, and the last argument is 1.0
            // for all six.
            Variants.Add(1, new WolfDefinition(
                (int)WolfType.Companion_Standard_0Star, "$wb_wolf_variant_1", "Wolfborn1", 0, new Color(1f, 1f, 1f, 1f), 1.0f));

            Variants.Add(2, new WolfDefinition(
                (int)WolfType.Companion_Gray_0Star, "$wb_wolf_variant_2", "Wolfborn2", 0, new Color(0.46f, 0.46f, 0.48f, 1f), 1.0f));

            Variants.Add(3, new WolfDefinition(
                (int)WolfType.Companion_Standard_1Star, "$wb_wolf_variant_3", "Wolfborn3", 1, new Color(1f, 1f, 1f, 1f), 1.0f));

            Variants.Add(4, new WolfDefinition(
                (int)WolfType.Companion_Gray_1Star, "$wb_wolf_variant_4", "Wolfborn4", 1, new Color(0.46f, 0.46f, 0.48f, 1f), 1.0f));

            Variants.Add(5, new WolfDefinition(
                (int)WolfType.Companion_Standard_2Star, "$wb_wolf_variant_5", "Wolfborn5", 2, new Color(1f, 1f, 1f, 1f), 1.0f));

            // This gray entry uses a slightly warmer tint, (0.55, 0.55, 0.52), than the other two
            // gray variants.
            Variants.Add(6, new WolfDefinition(
                (int)WolfType.Companion_Gray_2Star, "$wb_wolf_variant_6", "Wolfborn6", 2, new Color(0.55f, 0.55f, 0.52f, 1f), 1.0f));
        }

        public static WolfDefinition GetDefinition(int id)
        {
            if (Variants.TryGetValue(id, out WolfDefinition def))
            {
                return def;
            }
            return null;
        }

        /// <summary>
        /// Returns the dictionary's live value collection, so it reflects any later Initialize.
        /// </summary>
        public static IEnumerable<WolfDefinition> GetAllWolves()
        {
            return Variants.Values;
        }
    }
}
