/*
 * Checks how a tamed companion gains XP and levels. It gains a set amount per kill with the
 * remainder carried over, a little per distance walked while following a player, and none while
 * unconscious or at level 10. A level-up message goes only to nearby players. Kills come from
 * World.Kill, which spawns a wild wolf beside the hunter for one lethal bite.
 */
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

        private static string Tooltip(WolfbornCompanion wolf) => wolf.GetComponent<Tameable>().GetHoverText();

        [Fact]
        public void KillsLevelUpAtTheShownThresholdKeepTheRemainderAndTellThePlayer()
        {
            WolfbornCompanion wolf = World.Tamed(new Vector3(0f, 0f, 5f));
            wolf.GetComponent<Tameable>().SetText("Fenrir");
            for (int i = 0; i < 9; i++) World.Kill(wolf.GetComponent<Character>());
            Assert.Equal(1, wolf.wolfLevel);
            // Nine kills give 135, so each kill is worth 15 XP against the 150 needed for level 2.
            Assert.Contains("XP:</color> 135/150", Tooltip(wolf));

            World.Kill(wolf.GetComponent<Character>());
            World.Kill(wolf.GetComponent<Character>());
            // Eleven kills make 165: 150 buys level 2 and 15 carries over toward the next
            // threshold of 218.
            Assert.Equal(2, wolf.wolfLevel);
            Assert.Contains("XP:</color> 15/218", Tooltip(wolf));
            ZDO zdo = wolf.GetComponent<ZNetView>().GetZDO();
            Assert.Equal(2, zdo.GetInt(WolfbornZDOManager.Hash_WolfLevel));
            Assert.Equal(15f, zdo.GetFloat(WolfbornZDOManager.Hash_CurrentXP));
            Assert.Contains("[Message Center] Fenrir reached level 2!", World.Printed().ToString());
            Assert.True(World.Exists("vfx_create_tamed_animal(Clone)"));
        }
        [Fact]
        public void WalkingGivesXpPerTwentyFiveMetresOnlyWhileFollowingAPlayer()
        {
            WolfbornCompanion wolf = World.Tamed(new Vector3(0f, 0f, -3f));
            World.Walk(20f);
            // Twenty metres, walked 2 m a frame, earn nothing yet, while at 30 m the first small
            // portion has come in.
            Assert.Equal(0f, wolf.currentXP);
            World.Walk(10f);
            Assert.InRange(wolf.currentXP, 0.2f, 0.22f);

            var bait = new GameObject("bait");
            bait.transform.position = wolf.transform.position + new Vector3(0f, 0f, 40f);
            // The bait is a plain object, not a player, so the wolf walks the 40 m to it without
            // earning anything.
            wolf.GetComponent<MonsterAI>().SetFollowTarget(bait);
            float before = wolf.currentXP;
            World.Frames(6f);
            Assert.True(Vector3.Distance(wolf.transform.position, bait.transform.position) < 4f);
            Assert.Equal(before, wolf.currentXP);
        }

        [Fact]
        public void NoXpWhileUnconsciousOrAtLevelTen()
        {
            WolfbornCompanion wolf = World.Tamed(new Vector3(0f, 0f, -3f));
            Character body = wolf.GetComponent<Character>();
            World.NextBirth(false);
            World.Hit(body, World.Spawn("Wolf", new Vector3(2f, 0f, -3f)), 5000f);
            Assert.True(wolf.isUnconscious);
            // The teleport moves the unconscious body 30 m, beyond the walking distance that
            // earned XP above, yet it gains nothing.
            body.TeleportTo(body.transform.position + new Vector3(0f, 0f, 30f), Quaternion.identity, false);
            World.Frames(1f);
            Assert.Equal(0f, wolf.currentXP);

            WolfbornCompanion master = World.Stored("Wolfborn1", 10, new Vector3(0f, 0f, -3f));
            master.GetComponent<Tameable>().Tame();
            master.GetComponent<MonsterAI>().SetFollowTarget(World.Player.gameObject);
            // Neither a kill nor a 30 m walk moves a level-10 companion's XP off zero.
            World.Kill(master.GetComponent<Character>());
            World.Walk(30f);
            Assert.Equal(10, master.wolfLevel);
            Assert.Equal(0f, master.currentXP);
        }

        [Fact]
        public void TheLevelUpMessageReachesOnlyPlayersWithinFiftyMetres()
        {
            WolfbornCompanion wolf = World.Tamed(new Vector3(0f, 0f, 5f));
            // With no follow target, the wolf stays behind when the player moves off later.
            wolf.GetComponent<MonsterAI>().SetFollowTarget(null);
            World.NextBirth(true);
            World.Spawn("Wolf", new Vector3(60f, 0f, 0f));
            for (int i = 0; i < 10; i++) World.Kill(wolf.GetComponent<Character>());
            Assert.Contains("reached level 2!", World.Printed().ToString());

            // The player ends up about 65 m from the wolf, past the 50 m reach of the message but
            // inside the 100 m load range, so the wolf stays loaded.
            World.Far(-60f);
            for (int i = 0; i < 15; i++) World.Kill(wolf.GetComponent<Character>());
            // Ten kills left level 2 with 0 XP, and fifteen more give 225, past the 218 needed for
            // level 3.
            Assert.Equal(3, wolf.wolfLevel);
            Assert.DoesNotContain("reached level 3", World.Printed().ToString());
        }
    }
}
