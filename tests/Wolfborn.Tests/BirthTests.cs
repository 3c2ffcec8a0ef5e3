/*
 * Checks how a spawned wolf is judged, only once, into a Wolfborn companion or left plain. It
 * covers the one-in-five roll set up by World.NextBirth, the flags and variant kept in its ZDO,
 * the variant pair chosen by star count, and the health, damage and scale each level brings. Every
 * test starts from World.Reset in its constructor.
 */
using UnityEngine;
using Wolfborn.Configuration;
using Xunit;

namespace Wolfborn.Tests
{
    [Collection("World")]
    public class BirthTests
    {
        public BirthTests(Host host)
        {
            World.Reset();
        }

        [Fact]
        public void OneWildWolfInFiveIsBornACompanion()
        {
            World.NextBirth(true);
            Character wolf = World.Spawn("Wolf", new Vector3(0f, 0f, 5f));
            World.Frames(0.25f);
            WolfbornCompanion companion = wolf.GetComponent<WolfbornCompanion>();
            Assert.True(companion.m_initialized);
            // With zero stars the variant comes from the first pair, 1 or 2, and the ZDO must hold
            // the same number.
            Assert.InRange(companion.variantID, 1, 2);
            ZDO zdo = wolf.GetComponent<ZNetView>().GetZDO();
            Assert.True(zdo.GetBool(WolfbornZDOManager.Hash_Evaluated));
            Assert.True(zdo.GetBool(WolfbornZDOManager.Hash_IsCompanion));
            Assert.Equal(companion.variantID, zdo.GetInt(WolfbornZDOManager.Hash_VariantID));
        }

        [Fact]
        public void AWolfIsJudgedOnceByItsNameAndACompanionComesBackFromItsZdo()
        {
            World.NextBirth(false);
            Character wild = World.Spawn("Wolf", new Vector3(0f, 0f, 5f));
            World.NextBirth(true);
            Character born = World.Spawn("Wolf", new Vector3(0f, 0f, 6f));
            int variant = born.GetComponent<WolfbornCompanion>().variantID;
            Assert.Null(wild.GetComponent<WolfbornCompanion>());
            ZDOID wildId = wild.GetZDOID(), bornId = born.GetZDOID();

            // A 150 m move takes both wolves past ZNetScene's 100 m load range, so its LateUpdate
            // destroys their objects and Unity's == reports them as null, while their ZDOs stay.
            World.Far(150f);
            Assert.True(wild == null && born == null);
            // The next roll would now make a companion, so if the wild wolf comes back plain, it
            // shows the wolf is not rolled again on reload.
            World.NextBirth(true);
            World.Far(-150f);
            // Back in range, LateUpdate recreates both wolves from their ZDOs, and the extra
            // frames give the companion time to restore itself.
            World.Frames(0.5f);
            Assert.Null(ZNetScene.instance.FindInstance(wildId).GetComponent<WolfbornCompanion>());
            WolfbornCompanion back = ZNetScene.instance.FindInstance(bornId).GetComponent<WolfbornCompanion>();
            Assert.True(back.m_initialized);
            Assert.Equal(variant, back.variantID);

            World.NextBirth(true);
            // A wolf spawned straight from a Wolfborn prefab is not put through the roll, even
            // when the roll would succeed, so its ZDO never gets the evaluated flag.
            Character other = World.Spawn("Wolfborn1", new Vector3(0f, 0f, 5f));
            Assert.False(other.GetComponent<ZNetView>().GetZDO().GetBool(WolfbornZDOManager.Hash_Evaluated));
        }

        [Fact]
        public void StarsPickTheVariantPairAndTheDebugLineNeedsEnableDebug()
        {
            for (int stars = 0; stars <= 2; stars++)
            {
                World.NextBirth(true);
                Character wolf = World.Spawn("Wolf", new Vector3(0f, 0f, 5f), stars);
                // A wolf with s stars gets a variant from the pair 2s+1 and 2s+2, so zero stars
                // gives 1 or 2 and two stars gives 5 or 6.
                Assert.InRange(wolf.GetComponent<WolfbornCompanion>().variantID, 2 * stars + 1, 2 * stars + 2);
            }
            Assert.DoesNotContain("Novo Wolfborn", World.Printed().ToString());

            WolfbornConfig.DebugMode.Value = true;
            try
            {
                World.NextBirth(true);
                World.Spawn("Wolf", new Vector3(0f, 0f, 5f), 1);
                Assert.Contains("[Info] [Wolfborn] Novo Wolfborn (Variante", World.Printed().ToString());
            }
            finally
            {
                // The setting is reset in finally, so a failed assertion can't leave debug output
                // on for the tests that follow in the shared world.
                WolfbornConfig.DebugMode.Value = false;
            }
        }

        [Fact]
        public void AVariantKeepsItsStarsAndFurColour()
        {
            Character wolf = World.Spawn("Wolfborn6", new Vector3(0f, 0f, 5f));
            World.Frames(0.25f);
            var block = new MaterialPropertyBlock();
            wolf.GetComponentsInChildren<Renderer>()[0].GetPropertyBlock(block);
            Assert.Equal(new Color(0.55f, 0.55f, 0.52f, 1f), block.GetColor("_Color"));
            // Wolfborn6 is the second variant of the two-star pair, so its level is three.
            Assert.Equal(3, wolf.GetLevel());
        }

        [Fact]
        public void HealthDamageAndScaleGrowWithLevelTowardTheStarCap()
        {
            // The level-5 rows sit four ninths of the way from level 1 to the level-10 cap. For
            // Wolfborn1 that is health 80 + (1000 − 80) × 4/9 ≈ 489, damage 1 + 0.5 × 4/9 ≈ 1.2222
            // and scale 1 + 0.2 × 4/9 ≈ 1.0889. Wolfborn3 and Wolfborn5 start at 160 and 240 and
            // cap at 2000 and 3000.
            var cases = new (string prefab, int level, float maxHealth, float multiplier, float scale)[]
            {
                ("Wolfborn1", 1, 80f, 1f, 1f), ("Wolfborn1", 5, 489f, 1.22224f, 1.08889f), ("Wolfborn1", 10, 1000f, 1.50004f, 1.2f),
                ("Wolfborn3", 1, 160f, 1f, 1f), ("Wolfborn3", 5, 978f, 1.22224f, 1.08889f), ("Wolfborn3", 10, 2000f, 1.50004f, 1.2f),
                ("Wolfborn5", 1, 240f, 1f, 1f), ("Wolfborn5", 5, 1467f, 1.22224f, 1.08889f), ("Wolfborn5", 10, 3000f, 1.50004f, 1.2f),
            };
            foreach (var c in cases)
            {
                WolfbornCompanion wolf = World.Stored(c.prefab, c.level, new Vector3(0f, 0f, 5f));
                Assert.Equal(c.maxHealth, wolf.GetComponent<Character>().GetMaxHealth());
                Assert.Equal(c.multiplier, wolf.damageMultiplier, 4);
                Assert.Equal(c.scale, wolf.transform.localScale.x, 4);
            }
            // Stored levels outside 1 to 10 come out clamped, so 0 reads as 1 and 15 as 10.
            Assert.Equal(1, World.Stored("Wolfborn1", 0, Vector3.zero).wolfLevel);
            Assert.Equal(10, World.Stored("Wolfborn1", 15, Vector3.zero).wolfLevel);
        }
    }
}
