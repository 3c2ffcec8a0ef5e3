/*
 * Tests the totem built from the Hammer's piece table: its hover name and text, playing particles,
 * a sphere that orbits above it and freezes and hides when the player is far away, and Interact
 * calling tamed followers to it. A call reaches even a follower that was unloaded, and it spawns
 * an effect that lasts between 8.5 and 9.5 seconds. Only a plain press by the local player calls;
 * a held press or another player's press returns false and prints nothing. Build instantiates the
 * piece and runs frames so its start logic and sphere spawn before any test looks at them.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace Wolfborn.Tests
{
    [Collection("World")]
    public class TotemTests
    {
        public TotemTests(Host host)
        {
            World.Reset();
        }

        /// <summary>Places the totem from the Hammer's table in front of the player.</summary>
        private static WolfbornTotem Build()
        {
            GameObject piece = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Single(p => p.name == "Wolfborn_Totem");
            // Placed 3 m along z from the player.
            GameObject totem = Object.Instantiate(piece, World.Player.transform.position + new Vector3(0f, 0f, 3f), Quaternion.identity);
            World.Frames(0.25f);
            return totem.GetComponent<WolfbornTotem>();
        }

        /// <summary>
        /// Single throws unless exactly one sphere clone exists, so each test expects one totem.
        /// </summary>
        private static Transform Sphere() => EngineLoop.Objects.Single(go => go.name == "sphere_wolfborntotem(Clone)").transform;

        [Fact]
        public void TheTotemIsNamedAndItsSphereOrbitsWithParticlesPlaying()
        {
            WolfbornTotem totem = Build();
            Assert.Equal("Wolfborn Totem", totem.GetHoverName());
            Assert.Equal("[<color=yellow><b>E</b></color>] Call your wolves", totem.GetHoverText());
            Assert.Equal("$wb_totem_description", totem.GetComponent<Piece>().m_description);
            Assert.All(totem.GetComponentsInChildren<ParticleSystem>(true), ps => Assert.True(ps.isPlaying));
            Vector3 before = Sphere().position;
            World.Frames(0.5f);
            Assert.NotEqual(before, Sphere().position);
            // The sphere orbits 0.7 m from a point 1.1 m above the totem's origin, checked to
            // three decimals.
            Assert.Equal(0.7f, Vector3.Distance(Sphere().position, totem.transform.position + Vector3.up * 1.1f), 3);
        }

        [Fact]
        public void TheOrbitStopsBeyondThirtyFiveMetresAndResumes()
        {
            Build();
            // Far moves the world -40 here and +40 later, so the player goes past the 35 m limit
            // named by the test and comes back.
            World.Far(-40f);
            World.Frames(0.5f);
            Vector3 frozen = Sphere().position;
            World.Frames(1f);
            // A full second with no movement shows the orbit is paused, not just slow.
            Assert.Equal(frozen, Sphere().position);
            Assert.False(Sphere().gameObject.activeSelf);
            World.Far(40f);
            World.Frames(0.5f);
            Assert.True(Sphere().gameObject.activeSelf);
            Assert.NotEqual(frozen, Sphere().position);
        }

        [Fact]
        public void UseCallsEveryFollowerLoadedOrNotToTheTotem()
        {
            Character left = World.Tamed(new Vector3(0f, 0f, -3f)).GetComponent<Character>();
            ZDOID leftId = left.GetZDOID();
            // Another client owns it, and this client's AI follows nothing: the stored target stays.
            left.GetComponent<ZNetView>().GetZDO().SetOwner(-1L);
            left.GetComponent<MonsterAI>().SetFollowTarget(null);
            World.Frames(0.25f);
            Assert.False(left.GetComponent<ZNetView>().IsOwner());
            World.Far(150f);
            // At 150 m the wolf is unloaded, and Unity's == reports the destroyed object as null.
            Assert.True(left == null);
            Character near = World.Tamed(World.Player.transform.position + new Vector3(0f, 0f, -3f)).GetComponent<Character>();
            WolfbornTotem totem = Build();

            // The far wolf is unloaded, so only its stored ZDOID links it to the player.
            Assert.True(totem.Interact(World.Player, false, false));
            World.Frames(1f);
            // The unloaded wolf comes back as a new instance under the same ZDOID, initialized and
            // placed 2–3 m from the totem.
            GameObject back = ZNetScene.instance.FindInstance(leftId);
            Assert.True(back.GetComponent<WolfbornCompanion>().m_initialized);
            Assert.InRange(Vector3.Distance(back.transform.position, totem.transform.position), 2f, 3f);
            Assert.InRange(Vector3.Distance(near.transform.position, totem.transform.position), 0f, 3f);
            Assert.Contains("[Message Center] Your wolves answer the totem's call!", World.Printed().ToString());
            Assert.True(World.Exists("vfx_create_tamed_animal(Clone)"));
            // After 8.5 s the effect still exists; by 9.5 s it has gone.
            World.Frames(8.5f);
            Assert.True(World.Exists("raios_wolfborntotem(Clone)"));
            World.Frames(1f);
            Assert.False(World.Exists("raios_wolfborntotem(Clone)"));
        }

        [Fact]
        public void OnlyTheLocalPlayersPressCallsAndNoFollowersIsSaid()
        {
            WolfbornTotem totem = Build();
            Player stranger = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Vector3.zero, Quaternion.identity).GetComponent<Player>();
            Assert.False(totem.Interact(stranger, false, false));
            // The second argument true is a held press, which is refused like another player's
            // press.
            Assert.False(totem.Interact(World.Player, true, false));
            World.Frames(0.25f);
            Assert.False(World.Exists("raios_wolfborntotem(Clone)"));
            // Neither refused press printed a message.
            Assert.Equal("", World.Printed().ToString());

            Assert.True(totem.Interact(World.Player, false, false));
            // With no followers the press still returns true and says so.
            Assert.Contains("[Message Center] No wolves are following you.", World.Printed().ToString());
        }
    }
}
