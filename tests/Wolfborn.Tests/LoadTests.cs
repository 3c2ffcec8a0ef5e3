/*
 * Checks that the plug-in, started through the BepInEx chainloader in the host world, writes its
 * default config, logs its start, registers localized text and a Harmony patch on
 * Character.Damage, and turns vanilla prefabs into six companion variants, visual effects and a
 * totem build piece on the Hammer. The last test destroys the chainloader's manager object to
 * stand for game exit, checks that patches and the icon are gone, then loads the plug-ins again
 * with no graphics device. Tests share one scene through the "World" collection, which keeps xUnit
 * from running them in parallel.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Wolfborn.Utils;
using Xunit;

namespace Wolfborn.Tests
{
    [Collection("World")]
    public class LoadTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test method, so each test starts from a reset
        /// world.
        /// </summary>
        public LoadTests(Host host)
        {
            World.Reset();
        }

        /// <summary>
        /// True when any patched method lists the plug-in's GUID among its patch owners, so it can
        /// show patches both removed and reapplied.
        /// </summary>
        private static bool Patched() => Harmony.GetAllPatchedMethods().Any(m => Harmony.GetPatchInfo(m).Owners.Contains(WolfbornPlugin.PluginGUID));

        [Fact]
        public void ChainloaderLoadsThePluginIntoTheStartedWorld()
        {
            // The plug-in writes this config under the host root on first load, and the defaults
            // checked below come from that file.
            string cfg = File.ReadAllText(Path.Combine(Host.Root, "BepInEx", "config", "com.dranovio.wolfborn.cfg"));
            Assert.Contains("EnableMod = true", cfg);
            Assert.Contains("EnableDebug = false", cfg);
            Assert.Contains("Modifier [Wolfborn] by DranoVio initialized successfully!", Host.LoadLog);
            Assert.Equal("Wolfborn Totem", Localization.instance.Localize("$wb_totem_name"));
            Assert.Contains(WolfbornPlugin.PluginGUID, Harmony.GetPatchInfo(AccessTools.Method(typeof(Character), "Damage")).Owners);
        }

        [Fact]
        public void VanillaPrefabsBecomeTheVariantsTheEffectsAndTheTotemOnTheHammer()
        {
            // Each prefab's number suffix must equal its variant ID, e.g. "Wolfborn3" has
            // variantID 3.
            for (int i = 1; i <= 6; i++) Assert.Equal(i, ZNetScene.instance.GetPrefab("Wolfborn" + i).GetComponent<WolfbornCompanion>().variantID);
            Assert.NotNull(ZNetScene.instance.GetPrefab("raios_wolfborn").transform.Find("sphere_orbit"));
            Assert.NotNull(ZNetScene.instance.GetPrefab("sphere_wolfborntotem"));
            Assert.NotNull(ZNetScene.instance.GetPrefab("raios_wolfborntotem"));

            GameObject totem = ZNetScene.instance.GetPrefab("Wolfborn_Totem");
            Assert.NotNull(totem.GetComponent<WolfbornTotem>());
            // The ward parts are all gone: no PrivateArea, no area circle projector and no
            // AreaMarker child.
            Assert.Null(totem.GetComponent<PrivateArea>());
            Assert.Empty(totem.GetComponentsInChildren<CircleProjector>(true));
            Assert.Null(totem.transform.Find("AreaMarker"));
            // RGB (124, 255, 251) on a 0–255 scale.
            var cyan = new Color(124f / 255f, 1f, 251f / 255f);
            Material glow = totem.GetComponentsInChildren<Renderer>(true)[0].sharedMaterials[1];
            Assert.Equal(cyan, glow.GetColor("_EmissionColor"));
            Assert.True(glow.IsKeywordEnabled("_EMISSION"));
            // The guard stone's second material keeps its own emission, so the recolor does not
            // reach the guard stone's shared material.
            Assert.NotEqual(cyan, ZNetScene.instance.GetPrefab("guard_stone").GetComponentsInChildren<Renderer>(true)[0].sharedMaterials[1].GetColor("_EmissionColor"));
            Assert.Equal(new Color(0.6f, 1f, 251f / 255f, 0.6f), totem.GetComponentsInChildren<Light>(true)[0].color);
            Assert.Equal(new Color(124f / 255f, 1f, 251f / 255f, 1f), totem.GetComponentsInChildren<ParticleSystem>(true)[0].main.startColor.color);

            var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Piece piece = hammer.m_pieces.Single(p => p.name == "Wolfborn_Totem").GetComponent<Piece>();
            Assert.Same(totem, piece.gameObject);
            Assert.Equal("$wb_totem_name", piece.m_name);
            Assert.Equal(PieceManager.Instance.GetPieceCategory("Wolfborn"), piece.m_category);
            // Order matters: Wood comes first, then one FreezeGland.
            Assert.Equal(new[] { "Wood x3", "FreezeGland x1" }, piece.m_resources.Select(r => $"{r.m_resItem.name} x{r.m_amount}"));
        }

        [Fact]
        public void AtGameExitThePluginRemovesItsPatchesAndIcons()
        {
            Sprite icon = WolfbornAssetManager.WolfIconSprite;
            Assert.NotNull(icon);
            // Unity runs Destroy at the end of the frame, so half a second of frames passes before
            // the checks.
            Object.Destroy(Chainloader.ManagerObject);
            World.Frames(0.5f);
            Assert.False(Patched());
            Assert.Null(WolfbornAssetManager.WolfIconSprite);
            // Unity's overloaded == is true for a destroyed object even though the reference is
            // still held.
            Assert.True(icon == null);

            // Started again on a machine with no graphics device, the plug-in loads no icon.
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
            // Loading again must reapply the patches while leaving the icon sprite null.
            Host.LoadPlugins();
            Character wolf = World.Tamed(new Vector3(0f, 0f, 5f)).GetComponent<Character>();
            Assert.True(Patched());
            Assert.Null(WolfbornAssetManager.WolfIconSprite);
            // The HUD still gets its icon child, but its Image has no sprite.
            Assert.Null(EnemyHud.instance.GetHudGui(wolf).transform.Find("WolfbornHUDIcon").GetComponent<Image>().sprite);
        }
    }
}
