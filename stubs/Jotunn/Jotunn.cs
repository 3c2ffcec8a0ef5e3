// Stand-in for the Jotunn modding library: its plug-in class, logger, network compatibility attribute,
// and the prefab, piece and localization managers that Wolfborn calls. Like the real one, it hooks the
// game with Harmony to learn when the vanilla prefabs exist.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

public class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
}

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.0.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";

        private void Awake()
        {
            new Harmony(ModGuid).PatchAll(typeof(Main).Assembly);
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetScenePatch
        {
            private static void Postfix(ZNetScene __instance) => PrefabManager.Instance.OnVanillaPrefabs(__instance);
        }
    }

    public static class Logger
    {
        /// <summary>
        /// Writes straight to the console, whereas Jotunn's Logger goes through a BepInEx log
        /// source.
        /// </summary>
        public static void LogInfo(object data) => Console.WriteLine($"[Info] {data}");
        public static void LogWarning(object data) => Console.WriteLine($"[Warning] {data}");
        public static void LogError(object data) => Console.WriteLine($"[Error] {data}");
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { EnforceModOnClients = enforceModOnClients; EnforceSameVersion = enforceSameVersion; }
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        /// <summary>
        /// amountPerLevel is ignored in this stub, while Jotunn keeps it as AmountPerLevel for
        /// upgrade costs.
        /// </summary>
        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false) { Item = item; Amount = amount; Recover = recover; }
        public string Item { get; set; }
        public int Amount { get; set; }
        public bool Recover { get; set; }
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public Sprite Icon { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }
}

namespace Jotunn.Entities
{
    public class CustomPrefab
    {
        /// <summary>
        /// fixReference is ignored here. In Jotunn, true asks for mock references in the prefab to
        /// be resolved at runtime.
        /// </summary>
        public CustomPrefab(GameObject prefab, bool fixReference) { Prefab = prefab; }
        public GameObject Prefab { get; }
    }

    /// <summary>Wraps a piece prefab and applies its PieceConfig to the prefab's Piece.</summary>
    public class CustomPiece
    {
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            PieceTable = pieceConfig.PieceTable;
            Piece = piecePrefab.GetComponent<Piece>();
            Piece.m_name = pieceConfig.Name ?? Piece.m_name;
            Piece.m_description = pieceConfig.Description ?? Piece.m_description;
            if (!string.IsNullOrEmpty(pieceConfig.Category)) Piece.m_category = PieceManager.Instance.AddPieceCategory(pieceConfig.Category);
            if (pieceConfig.Icon != null) Piece.m_icon = pieceConfig.Icon;
            if (string.IsNullOrEmpty(pieceConfig.CraftingStation)) Piece.m_craftingStation = null;
            Piece.m_resources = pieceConfig.Requirements.Select(r => new Piece.Requirement
            {
                m_resItem = ObjectDB.instance.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>(),
                m_amount = r.Amount,
                m_recover = r.Recover
            }).ToArray();
        }

        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        public string PieceTable { get; }
    }

    public class CustomLocalization
    {
        /// <summary>Adds a flat JSON object of words; words of the game's language reach Localization at once.</summary>
        public void AddJsonFile(string language, string fileContent)
        {
            foreach (var word in JsonSerializer.Deserialize<Dictionary<string, string>>(fileContent))
            {
                // Words for any language other than the selected one are dropped, and later
                // language changes get nothing. Jotunn keeps every language's words and applies
                // them when that language is loaded.
                if (Localization.instance.GetSelectedLanguage() == language) Localization.instance.AddWord(word.Key, word.Value);
            }
        }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        public static event Action OnVanillaPrefabsAvailable;
        private GameObject m_container;

        internal void OnVanillaPrefabs(ZNetScene scene) => OnVanillaPrefabsAvailable?.Invoke();

        /// <summary>Copies a vanilla prefab under an inactive container, so the copy is a prefab too.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = ZNetScene.instance?.GetPrefab(baseName);
            if (source == null)
            {
                Logger.LogWarning($"Prefab {baseName} not found, {name} not cloned");
                return null;
            }
            if (m_container == null)
            {
                m_container = new GameObject("JotunnPrefabs");
                m_container.SetActive(false);
            }
            GameObject clone = Object.Instantiate(source, m_container.transform);
            clone.name = name;
            return clone;
        }

        public void AddPrefab(CustomPrefab customPrefab) => ZNetScene.instance.AddPrefab(customPrefab.Prefab);
        public void AddPrefab(GameObject prefab) => AddPrefab(new CustomPrefab(prefab, false));
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();
        private readonly Dictionary<string, Piece.PieceCategory> m_categories = new Dictionary<string, Piece.PieceCategory>();

        public Piece.PieceCategory AddPieceCategory(string name)
        {
            if (!m_categories.ContainsKey(name)) m_categories[name] = Piece.PieceCategory.Max + m_categories.Count;
            return m_categories[name];
        }

        public Piece.PieceCategory? GetPieceCategory(string name) => m_categories.TryGetValue(name, out var category) ? category : null;
        public Dictionary<string, Piece.PieceCategory> GetPieceCategories() => new Dictionary<string, Piece.PieceCategory>(m_categories);

        /// <summary>Registers the piece prefab and puts it on the piece table of the tool named in its config.</summary>
        public bool AddPiece(CustomPiece customPiece)
        {
            PieceTable table = ObjectDB.instance.GetItemPrefab(customPiece.PieceTable)?.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            if (table == null) return false;
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            table.m_pieces.Add(customPiece.PiecePrefab);
            return true;
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization m_localization = new CustomLocalization();
        public CustomLocalization GetLocalization() => m_localization;
    }
}
