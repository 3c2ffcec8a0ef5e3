using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Xunit;

namespace Wolfborn.Tests
{
    [Collection("World")]
    public class LoadTests
    {
        public LoadTests(Host host)
        {
            World.Reset();
        }

        [Fact]
        public void ChainloaderLoadsThePluginIntoTheStartedWorld()
        {
            string cfg = File.ReadAllText(Path.Combine(Host.Root, "BepInEx", "config", "com.dranovio.wolfborn.cfg"));
            Assert.Contains("EnableMod = true", cfg);
            Assert.Contains("EnableDebug = false", cfg);
            Assert.Contains("Modifier [Wolfborn] by DranoVio initialized successfully!", Host.LoadLog);
            Assert.Equal("Wolfborn Totem", Localization.instance.Localize("$wb_totem_name"));
            Assert.Contains(WolfbornPlugin.PluginGUID, Harmony.GetPatchInfo(AccessTools.Method(typeof(Character), "Damage")).Owners);

            for (int i = 1; i <= 6; i++) Assert.NotNull(ZNetScene.instance.GetPrefab("Wolfborn" + i).GetComponent<WolfbornCompanion>());
            var hammer = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;
            Piece totem = hammer.m_pieces.Single(p => p.name == "Wolfborn_Totem").GetComponent<Piece>();
            Assert.Same(totem.gameObject, ZNetScene.instance.GetPrefab("Wolfborn_Totem"));
            Assert.Equal(PieceManager.Instance.GetPieceCategory("Wolfborn"), totem.m_category);
            Assert.Equal(new[] { "Wood x3", "FreezeGland x1" }, totem.m_resources.Select(r => $"{r.m_resItem.name} x{r.m_amount}"));
        }
    }
}
