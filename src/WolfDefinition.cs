/*
 * Plain data record for one wolf variant: its identifier, display name, the prefab name it is
 * cloned under, star level, fur color and base scale, all filled in by the constructor.
 */
using UnityEngine;

namespace Wolfborn
{
    public class WolfDefinition
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string PrefabName { get; set; }
        public int StarLevel { get; set; }
        public Color FurColor { get; set; }
        public float BaseScale { get; set; }

        public WolfDefinition(int id, string name, string prefabName, int starLevel, Color furColor, float baseScale)
        {
            ID = id;
            Name = name;
            PrefabName = prefabName;
            StarLevel = starLevel;
            FurColor = furColor;
            BaseScale = baseScale;
        }
    }
}
