using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using Wolfborn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Wolfborn.Tests
{
    /// <summary>Does the host's part once for all tests: the chainloader loads the built plug-ins, then the world starts.</summary>
    public sealed class Host
    {
        public static readonly StringWriter Printed = new StringWriter();
        public static string LoadLog { get; private set; }
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "wolfborn-tests-" + Environment.ProcessId);

        public Host()
        {
            Console.SetOut(Printed);
            LoadPlugins();
            Game.StartWorld();
            LoadLog = Printed.ToString();
        }

        public static void LoadPlugins() => Chainloader.Start(Root, Path.Combine(AppContext.BaseDirectory, "Jotunn.dll"), Path.Combine(AppContext.BaseDirectory, "Wolfborn.dll"));
    }

    [CollectionDefinition("World")]
    public class WorldCollection : ICollectionFixture<Host>
    {
    }

    /// <summary>The player's part: spawning, taming, striking and the passing of time.</summary>
    public static class World
    {
        public static Player Player => Player.m_localPlayer;

        /// <summary>Empties the world but for the player, and forgets what was printed.</summary>
        public static void Reset()
        {
            foreach (GameObject effect in EngineLoop.Objects.Where(go => go.transform.parent == null && go.name.EndsWith("(Clone)") && go.GetComponent<ZNetView>() == null))
            {
                UnityEngine.Object.DestroyImmediate(effect);
            }
            foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs().Where(z => z.m_uid != Player.GetZDOID()))
            {
                GameObject go = ZNetScene.instance.FindInstance(zdo.m_uid);
                if (go != null) ZNetScene.instance.Destroy(go);
                else ZDOMan.instance.DestroyZDO(zdo);
            }
            Player.transform.position = Vector3.zero;
            SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Direct3D11;
            Frames(1f);
            Printed().GetStringBuilder().Clear();
        }

        public static StringWriter Printed() => Host.Printed;

        public static void Frames(float seconds, float deltaTime = 0.25f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += deltaTime) EngineLoop.Step(deltaTime);
        }

        /// <summary>Spawns a creature as the game does, its star level set before its first frame.</summary>
        public static Character Spawn(string prefab, Vector3 position, int stars = 0)
        {
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);
            go.GetComponent<Character>().SetLevel(stars + 1);
            Frames(0.25f);
            return go.GetComponent<Character>();
        }

        /// <summary>Fixes the random roll just inside (a companion) or just outside (a plain wolf) the one-in-five chance.</summary>
        public static void NextBirth(bool companion)
        {
            for (int seed = 0; ; seed++)
            {
                UnityEngine.Random.InitState(seed);
                float roll = UnityEngine.Random.value;
                if (System.Math.Abs(roll - 0.2f) < 0.01f && roll <= 0.2f == companion)
                {
                    UnityEngine.Random.InitState(seed);
                    return;
                }
            }
        }

        /// <summary>A wild wolf born a companion, tamed and following the player.</summary>
        public static WolfbornCompanion Tamed(Vector3 position, int stars = 0)
        {
            NextBirth(true);
            Character wolf = Spawn("Wolf", position, stars);
            wolf.GetComponent<Tameable>().Tame();
            wolf.GetComponent<MonsterAI>().SetFollowTarget(Player.gameObject);
            Frames(0.25f);
            return wolf.GetComponent<WolfbornCompanion>();
        }

        /// <summary>A companion from its own prefab, with a level already stored in its ZDO.</summary>
        public static WolfbornCompanion Stored(string prefab, int level, Vector3 position)
        {
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity);
            go.GetComponent<ZNetView>().GetZDO().Set(WolfbornZDOManager.Hash_WolfLevel, level);
            Frames(0.5f);
            return go.GetComponent<WolfbornCompanion>();
        }

        /// <summary>Moves the player at once, as a teleport does, and lets a frame pass.</summary>
        public static void Far(float metres)
        {
            Player.transform.position += new Vector3(0f, 0f, metres);
            Frames(0.25f);
        }

        /// <summary>The player walks forward 2 m a frame.</summary>
        public static void Walk(float metres)
        {
            for (float walked = 0f; walked < metres; walked += 2f)
            {
                Player.transform.position += new Vector3(0f, 0f, 2f);
                Frames(0.25f);
            }
        }

        /// <summary>The hunter kills a wild wolf with one bite.</summary>
        public static void Kill(Character hunter)
        {
            NextBirth(false);
            Hit(Spawn("Wolf", hunter.transform.position + new Vector3(2f, 0f, 0f)), hunter, 1000f);
        }

        public static bool Exists(string name) => EngineLoop.Objects.Any(go => go.name == name);

        public static void Hit(Character target, Character attacker, float damage, string weapon = null)
        {
            (attacker as Humanoid)?.EquipItem(weapon == null ? null : ObjectDB.instance.GetItemPrefab(weapon).GetComponent<ItemDrop>().m_itemData);
            target.Damage(new HitData { m_damage = new DamageTypes { m_damage = damage }, m_attacker = attacker.GetZDOID() });
            Frames(0.25f);
        }
    }
}
