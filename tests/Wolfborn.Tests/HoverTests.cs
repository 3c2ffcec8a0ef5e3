/*
 * Checks what a player sees of a companion: its hover name, the level, XP, health and damage-bonus
 * lines of its tooltip, and the wolf icon placed in its enemy HUD beside the health bar. Icons
 * gathers every child of a character's HUD named WolfbornHUDIcon, inactive ones included, so
 * duplicates and hidden copies are counted too.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Wolfborn.Utils;
using Xunit;

namespace Wolfborn.Tests
{
    [Collection("World")]
    public class HoverTests
    {
        public HoverTests(Host host)
        {
            World.Reset();
        }

        private static Transform[] Icons(Character c) => EnemyHud.instance.GetHudGui(c).GetComponentsInChildren<Transform>(true).Where(t => t.name == "WolfbornHUDIcon").ToArray();

        [Fact]
        public void HoverShowsTheNameAndTheCompanionsStats()
        {
            WolfbornCompanion wolf = World.Tamed(new Vector3(0f, 0f, 5f));
            Character body = wolf.GetComponent<Character>();
            // Until the wolf is named, its hover name is the gold Wolfborn label, and a name set
            // through Tameable replaces it.
            Assert.Equal("<color=#FFD700>Wolfborn</color>", body.GetHoverName());
            wolf.GetComponent<Tameable>().SetText("Fenrir");
            Assert.Equal("Fenrir", body.GetHoverName());
            string tooltip = wolf.GetComponent<Tameable>().GetHoverText();
            Assert.Contains("<b>Level 1</b>", tooltip);
            Assert.Contains("XP:</color> 0/150", tooltip);
            Assert.Contains("HP:</color> 80/80", tooltip);
            Assert.Contains("Bonus damage:</color> Base", tooltip);

            WolfbornCompanion master = World.Stored("Wolfborn1", 10, new Vector3(0f, 0f, 6f));
            master.GetComponent<Tameable>().Tame();
            string maxed = master.GetComponent<Tameable>().GetHoverText();
            Assert.Contains("<color=#FFD700><b>Level 10 (MAX)</b>", maxed);
            Assert.DoesNotContain("XP:", maxed);
            // At level 10 the tooltip marks MAX, drops the XP line and shows the full +50% bonus.
            Assert.Contains("+50%", maxed);
        }

        [Fact]
        public void ACompanionsHealthBarShowsTheWolfIconLeftOfTheBar()
        {
            Character wolf = World.Tamed(new Vector3(0f, 0f, 5f)).GetComponent<Character>();
            Transform icon = Icons(wolf).Single();
            Assert.True(icon.gameObject.activeSelf);
            Assert.Same(WolfbornAssetManager.WolfIconSprite, icon.GetComponent<Image>().sprite);
            Assert.NotNull(WolfbornAssetManager.WolfIconSprite);
            Assert.Equal(new Vector3(-64f, 34f, 0f), icon.localPosition);
        }

        [Fact]
        public void TheIconIsReusedAndNeverShownForWildWolvesOrOnVulkan()
        {
            Character wolf = World.Tamed(new Vector3(0f, 0f, 5f)).GetComponent<Character>();
            World.NextBirth(false);
            Character wild = World.Spawn("Wolf", new Vector3(2f, 0f, 5f));
            World.Frames(2f);
            // After eight more frames there is still one icon, so the icon is reused rather than
            // added on each HUD update.
            Assert.Single(Icons(wolf));
            Assert.Empty(Icons(wild));

            // World.Reset sets Direct3D11 before every test, so this Vulkan setting does not carry
            // into other tests.
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
            Character late = World.Spawn("Wolfborn1", new Vector3(-2f, 0f, 5f));
            World.Frames(0.5f);
            // On Vulkan the HUD itself still appears, and only the icon is left out.
            Assert.NotNull(EnemyHud.instance.GetHudGui(late));
            Assert.Empty(Icons(late));
        }
    }
}
