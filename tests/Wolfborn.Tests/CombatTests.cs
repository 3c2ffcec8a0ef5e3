/*
 * Checks what hits do to Wolfborn companions: the level bonus on their bites, a tamed companion
 * knocked out for a minute instead of dying, what a knocked-out wolf can and cannot do, and the
 * butcher knife that kills one outright. KnockedOut builds the usual scene: a tamed companion at z
 * 5 and a wild biter 2 m away that lands a 5000 hit.
 */
using UnityEngine;
using Xunit;

namespace Wolfborn.Tests
{
    [Collection("World")]
    public class CombatTests
    {
        public CombatTests(Host host)
        {
            World.Reset();
        }

        private static Character Wild(Vector3 position)
        {
            World.NextBirth(false);
            return World.Spawn("Wolf", position);
        }

        private static Character KnockedOut(out Character biter)
        {
            Character body = World.Tamed(new Vector3(0f, 0f, 5f)).GetComponent<Character>();
            biter = Wild(new Vector3(2f, 0f, 5f));
            World.Hit(body, biter, 5000f);
            return body;
        }

        [Fact]
        public void TheLevelBonusMultipliesACompanionsBite()
        {
            Character wolf = World.Stored("Wolfborn1", 10, new Vector3(0f, 0f, 5f)).GetComponent<Character>();
            Character prey = Wild(new Vector3(2f, 0f, 5f));
            World.Hit(prey, wolf, 10f);
            // At level 10 the multiplier is 1.5, so the 10 bite deals 15 and the 80-health prey
            // keeps 65.
            Assert.Equal(65f, prey.GetHealth(), 3);
        }

        [Fact]
        public void ALethalHitKnocksATamedCompanionOutForAMinute()
        {
            Character body = KnockedOut(out Character biter);
            WolfbornCompanion wolf = body.GetComponent<WolfbornCompanion>();
            Assert.True(wolf.isUnconscious);
            Assert.Equal(1f, body.GetHealth());
            Assert.False(body.GetComponent<MonsterAI>().enabled);
            Assert.NotNull(body.transform.Find("raios_wolfborn(Clone)"));
            // The wolf that downed the body no longer sees it as a target.
            Assert.False(biter.GetComponent<MonsterAI>().CanSeeTarget(body));
            Assert.Contains("[ Unconscious ] (60s)", body.GetComponent<Tameable>().GetHoverText());

            // Another client owns it for 20 s of the minute, then hands it back.
            ZNetView view = body.GetComponent<ZNetView>();
            // Ownership passes away after 10 s and comes back after 30. Waking after 30 s more
            // shows that the 20 s under another owner still count toward the minute.
            World.Frames(10f);
            view.GetZDO().SetOwner(-1L);
            World.Frames(20f);
            view.ClaimOwnership();
            World.Frames(30f);
            Assert.False(wolf.isUnconscious);
            // The companion wakes at 30% of its maximum health, up from the 1 it was left with.
            Assert.Equal(body.GetMaxHealth() * 0.3f, body.GetHealth(), 3);
            Assert.True(body.GetComponent<MonsterAI>().enabled);
            Assert.Same(World.Player.gameObject, body.GetComponent<MonsterAI>().GetFollowTarget());
            Assert.Null(body.transform.Find("raios_wolfborn(Clone)"));
        }

        [Fact]
        public void KnockedOutBitesNothingWildCompanionsBleedAndWakingGivesFiveSafeSeconds()
        {
            World.NextBirth(true);
            Character wildCompanion = World.Spawn("Wolf", new Vector3(-2f, 0f, 5f));
            World.Frames(0.25f);
            World.Hit(wildCompanion, World.Player, 1000f);
            // An untamed companion is not knocked out: 1000 damage kills it and its object is
            // gone.
            Assert.True(wildCompanion == null);

            Character body = KnockedOut(out Character biter);
            World.Hit(biter, body, 50f);
            // The biter keeps its full 80, because a knocked-out wolf's bite does nothing.
            Assert.Equal(80f, biter.GetHealth());

            World.Frames(60f);
            Assert.True(biter.GetComponent<MonsterAI>().CanSeeTarget(body));
            float awake = body.GetHealth();
            World.Hit(body, biter, 10f);
            // A strike right after waking is ignored, while the same 10 damage lands five seconds
            // later.
            Assert.Equal(awake, body.GetHealth());
            World.Frames(5f);
            World.Hit(body, biter, 10f);
            Assert.Equal(awake - 10f, body.GetHealth(), 3);
        }

        [Fact]
        public void TheButcherKnifeEndsATamedCompanion()
        {
            Character body = World.Tamed(new Vector3(0f, 0f, 5f)).GetComponent<Character>();
            ZDO zdo = body.GetComponent<ZNetView>().GetZDO();
            World.Hit(body, World.Player, 1000f, "KnifeButcher");
            Assert.True(body == null);
            // The kill also destroys the ZDO, so the companion can't come back when its area is
            // reloaded.
            Assert.False(zdo.IsValid());
        }

        [Fact]
        public void OnlyAButcherKnifeSacrificesAndItEndsAKnockedOutCompanion()
        {
            Character body = World.Tamed(new Vector3(0f, 0f, 5f)).GetComponent<Character>();
            var flint = new ItemDrop.ItemData();
            flint.m_shared.m_name = "$item_knife_flint";
            World.Player.EquipItem(flint);
            // Damage is called directly because World.Hit looks the weapon up in ObjectDB, which
            // holds no flint knife, so the frame that Hit would run is run by hand.
            body.Damage(new HitData { m_damage = new DamageTypes { m_damage = 1000f }, m_attacker = World.Player.GetZDOID() });
            World.Frames(0.25f);
            Assert.True(body.GetComponent<WolfbornCompanion>().isUnconscious);

            // Only 1 damage is dealt, yet the butcher knife still ends the unconscious companion.
            World.Hit(body, World.Player, 1f, "KnifeButcher");
            Assert.True(body == null);
        }
    }
}
