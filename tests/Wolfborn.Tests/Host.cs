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

        /// <summary>Fixes the random roll so the next birth is (or is not) a companion.</summary>
        public static void NextBirth(bool companion)
        {
            for (int seed = 0; ; seed++)
            {
                UnityEngine.Random.InitState(seed);
                if (UnityEngine.Random.value <= 0.2f == companion)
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

        public static void Hit(Character target, Character attacker, float damage, string weapon = null)
        {
            (attacker as Humanoid)?.EquipItem(weapon == null ? null : ObjectDB.instance.GetItemPrefab(weapon).GetComponent<ItemDrop>().m_itemData);
            target.Damage(new HitData { m_damage = new DamageTypes { m_damage = damage }, m_attacker = attacker.GetZDOID() });
            Frames(0.25f);
        }
    }
}
