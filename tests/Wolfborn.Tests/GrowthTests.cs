using System.Linq;
using UnityEngine;
using Xunit;

namespace Wolfborn.Tests
{
    [Collection("World")]
    public class GrowthTests
    {
        public GrowthTests(Host host)
        {
            World.Reset();
        }

        private static void Kill(WolfbornCompanion wolf)
        {
            World.NextBirth(false);
            Character prey = World.Spawn("Wolf", wolf.transform.position + new Vector3(2f, 0f, 0f));
            World.Hit(prey, wolf.GetComponent<Character>(), 1000f);
        }

        private static string Tooltip(WolfbornCompanion wolf) => wolf.GetComponent<Tameable>().GetHoverText();

        [Fact]
        public void KillsLevelUpAtTheShownThresholdKeepTheRemainderAndTellThePlayer()
        {
            WolfbornCompanion wolf = World.Tamed(new Vector3(0f, 0f, 5f));
            wolf.GetComponent<Tameable>().SetText("Fenrir");
            for (int i = 0; i < 9; i++) Kill(wolf);
            Assert.Equal(1, wolf.wolfLevel);
            Assert.Contains("XP:</color> 135/150", Tooltip(wolf));

            Kill(wolf);
            Kill(wolf);
            Assert.Equal(2, wolf.wolfLevel);
            Assert.Contains("XP:</color> 15/218", Tooltip(wolf));
            ZDO zdo = wolf.GetComponent<ZNetView>().GetZDO();
            Assert.Equal(2, zdo.GetInt(WolfbornZDOManager.Hash_WolfLevel));
            Assert.Equal(15f, zdo.GetFloat(WolfbornZDOManager.Hash_CurrentXP));
            Assert.Contains("[Message Center] Fenrir reached level 2!", World.Printed().ToString());
            Assert.Contains(EngineLoop.Objects, go => go.name == "vfx_create_tamed_animal(Clone)");
        }
    }
}
