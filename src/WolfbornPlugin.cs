/*
 * Registers the mod with BepInEx and, on load, runs its setup in a fixed order. The order is
 * settings, wolf registry, prefabs and pieces, embedded translations, then Harmony patches. Last,
 * it subscribes the totem effect loader to Jotunn's vanilla-prefabs event so that it runs later.
 * On teardown it removes its patches and unloads assets.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Wolfborn.Configuration;
using Wolfborn.Utils;
using UnityEngine;
using Wolfborn;
using BepInEx.Configuration;

namespace Wolfborn
{
    /// <summary>
    /// Jotunn rejects peers without the mod or whose version differs in its major or minor number,
    /// so changing either part of PluginVersion splits players.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class WolfbornPlugin : BaseUnityPlugin
    {
        public const string PluginGUID = "com.dranovio.wolfborn";
        public const string PluginName = "Wolfborn";
        public const string PluginVersion = "1.0.7";

        private readonly Harmony harmony = new Harmony(PluginGUID);

        private void Awake()
        {
            // 1. Inicializar Sistema de Configurações pessoal (.cfg)
            WolfbornConfig.Init(Config);

            // 2. Inicializar Motor de Raças
            WolfRegistry.Initialize();

            // 3. Registro de Prefabs e Peças
            WolfbornPrefabManager.RegisterPrefabs();
            WolfbornPieceManager.RegisterPieces();

            // 4. Inicializar Traduções Inseridas Internamente
            WolfbornLocalizationManager.LoadEmbeddedLocalizations();

            // 5. Ativar Harmony Patches
            harmony.PatchAll();

            // 6. Registrar evento seguro para Prefabs
            WolfbornRaiosEffect.InitJotunnEvents();

            Jotunn.Logger.LogInfo($"Modifier [{PluginName}] by DranoVio initialized successfully!");
        }

        private void OnDestroy()
        {
            // Unpatching by this instance removes only patches made under the GUID-based Harmony
            // ID.
            harmony?.UnpatchSelf();
            WolfbornAssetManager.Unload();
        }
    }
}
