/*
 * Registers three routed RPCs after Game.Start and handles them. One asks to teleport a player's
 * followers to a totem, one plays an effect on every peer, and one pushes a companion's level, XP
 * and unconscious flag to all peers. The teleport handler first moves the loaded companion
 * instances that follow the requesting player and records their ZDO ids. It then walks every ZDO
 * the manager holds and moves unloaded companions whose stored follow target matches, skipping the
 * ones already moved. Both passes share one counter, so positions around the totem keep stepping
 * from one pass to the next.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;
using HarmonyLib;

namespace Wolfborn.Network
{
    [HarmonyPatch]
    public static class WolfbornRPCManager
    {
        /// <summary>
        /// Regista os métodos RPC customizados na rede após o jogo arrancar para sincronizar o mod.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")]
        [HarmonyPostfix]
        private static void RegisterRPCs()
        {
            // If the routed RPC instance is null here, this call registers none of the three
            // handlers.
            if (ZRoutedRpc.instance == null) return;

            // 1. Registar Teleporte (Chamada da Totem)
            ZRoutedRpc.instance.Register<ZDOID, Vector3>("Wolfborn_RequestTotemTeleport", RPC_RequestTotemTeleport);

            // 2. Registar Efeito Visual no Teleporte (Multiplayer Sync)
            ZRoutedRpc.instance.Register<Vector3>("Wolfborn_TotemTeleportVFX", RPC_TotemTeleportVFX);

            // 3. Registar Sincronização de Estado e Level dos Lobos
            ZRoutedRpc.instance.Register<ZDOID, int, float, bool>("Wolfborn_SyncCompanionStats", RPC_SyncCompanionStats);

            Jotunn.Logger.LogInfo("[Wolfborn] RPCs customizados registrados com sucesso.");
        }

        /// <summary>
        /// Does nothing when the companion, its view or the RPC instance is missing or invalid. The
        /// argument order must match the ZDOID, int, float, bool signature registered for this RPC.
        /// </summary>
        public static void BroadcastStatsUpdate(WolfbornCompanion companion)
        {
            if (companion == null) return;
            ZNetView netView = companion.GetComponent<ZNetView>();
            if (netView != null && netView.IsValid() && ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "Wolfborn_SyncCompanionStats", new object[]
                {
                    netView.GetZDO().m_uid,
                    companion.wolfLevel,
                    companion.currentXP,
                    companion.isUnconscious
                });
            }
        }

        /// <summary>
        /// A peer applies the broadcast only if the companion's object is loaded there. It
        /// overwrites the three fields and then recomputes stats and visuals from them.
        /// </summary>
        private static void RPC_SyncCompanionStats(long sender, ZDOID companionID, int level, float xp, bool isUnconscious)
        {
            if (ZNetScene.instance == null) return;
            GameObject wolfGO = ZNetScene.instance.FindInstance(companionID);
            if (wolfGO != null)
            {
                WolfbornCompanion companion = wolfGO.GetComponent<WolfbornCompanion>();
                if (companion != null)
                {
                    companion.wolfLevel = level;
                    companion.currentXP = xp;
                    companion.isUnconscious = isUnconscious;
                    companion.RecalculateStats();
                    companion.ApplyVisuals();
                }
            }
        }

        private static void RPC_RequestTotemTeleport(long sender, ZDOID playerID, Vector3 totemPos)
        {
            if (ZDOMan.instance == null) return;

            // The player can be null when it isn't loaded on this peer. The first pass then moves
            // nothing and no message is shown, but the ZDO pass still matches by id.
            Player requestingPlayer = GetPlayerByZDOID(playerID);
            int teleportedCount = 0;
            float teleportRadius = 2.5f;
            var processedZDOs = new System.Collections.Generic.HashSet<ZDOID>();

            // 1. Teleportar lobos de retorno rápido (Active Loaded Instances)
            foreach (var wolf in WolfbornCompanion.m_instances)
            {
                if (wolf == null) continue;

                bool belongsToPlayer = false;
                if (requestingPlayer != null)
                {
                    belongsToPlayer = wolf.IsFollowingPlayer(requestingPlayer);
                }

                if (belongsToPlayer)
                {
                    teleportedCount++;
                    // Each moved wolf takes the next 45-degree step on a 2.5 m circle, half a
                    // metre up. The first lands at 45°, about 1.77 m along both x and z, and a
                    // ninth wraps to 405°, the same spot.
                    float angle = (teleportedCount * 45f) * Mathf.Deg2Rad;
                    Vector3 offset = new Vector3(Mathf.Sin(angle) * teleportRadius, 0.5f, Mathf.Cos(angle) * teleportRadius);
                    Vector3 targetPos = totemPos + offset;

                    wolf.TeleportTo(targetPos);

                    ZNetView nv = wolf.GetComponent<ZNetView>();
                    if (nv != null && nv.GetZDO() != null)
                    {
                        processedZDOs.Add(nv.GetZDO().m_uid);
                    }
                }
            }

            // 2. Teleportar lobos inativos/descarregados diretamente nas ZDOs do mapa (Inactive/Unloaded ZDOs)
            IEnumerable<ZDO> allZDOs = GetAllZDOs();
            foreach (ZDO zdo in allZDOs)
            {
                // Skipping ids moved in the first pass keeps a loaded wolf from being moved and
                // counted twice.
                if (zdo == null || !zdo.IsValid() || processedZDOs.Contains(zdo.m_uid)) continue;

                bool isCompanion = zdo.GetBool("WB_IsCompanion", false) || zdo.GetBool(WolfbornZDOManager.Hash_IsCompanion, false);
                if (isCompanion)
                {
                    ZDOID followTargetID = zdo.GetZDOID("WB_FollowTarget");
                    // The None check stops a None player id from matching companions that have no
                    // follow target.
                    if (followTargetID != ZDOID.None && followTargetID == playerID)
                    {
                        teleportedCount++;
                        float angle = (teleportedCount * 45f) * Mathf.Deg2Rad;
                        Vector3 offset = new Vector3(Mathf.Sin(angle) * teleportRadius, 0.5f, Mathf.Cos(angle) * teleportRadius);
                        Vector3 targetPos = totemPos + offset;

                        // Unloaded wolves are moved by writing the position straight into their
                        // ZDO.
                        zdo.SetPosition(targetPos);
                        processedZDOs.Add(zdo.m_uid);
                    }
                }
            }

            // The message and the effect broadcast happen only when the requester was found on
            // this peer.
            if (requestingPlayer != null)
            {
                if (teleportedCount > 0)
                {
                    requestingPlayer.Message(MessageHud.MessageType.Center, "$wb_msg_teleport_success");
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "Wolfborn_TotemTeleportVFX", totemPos);
                }
                else
                {
                    requestingPlayer.Message(MessageHud.MessageType.Center, "$wb_msg_no_followers");
                }
            }
        }

        /// <summary>
        /// Returns null for None or for a player that isn't loaded on this peer.
        /// </summary>
        private static Player GetPlayerByZDOID(ZDOID id)
        {
            if (id == ZDOID.None) return null;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p != null && p.GetZDOID() == id)
                {
                    return p;
                }
            }
            return null;
        }

        private static IEnumerable<ZDO> GetAllZDOs()
        {
            if (ZDOMan.instance == null) yield break;
            // Reads ZDOMan's m_objectsByID field by reflection. If the field is missing or isn't
            // an IDictionary, the sequence is empty.
            System.Collections.IDictionary objectsByID = typeof(ZDOMan).GetField("m_objectsByID", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)?.GetValue(ZDOMan.instance) as System.Collections.IDictionary;
            if (objectsByID != null)
            {
                foreach (System.Collections.DictionaryEntry entry in objectsByID)
                {
                    ZDO zdo = entry.Value as ZDO;
                    if (zdo != null)
                    {
                        yield return zdo;
                    }
                }
            }
        }

        /// <summary>
        /// Runs on every peer and spawns the tamed-animal effect at the totem position when that
        /// prefab exists.
        /// </summary>
        private static void RPC_TotemTeleportVFX(long sender, Vector3 position)
        {
            GameObject vfxPrefab = ZNetScene.instance.GetPrefab("vfx_create_tamed_animal");
            if (vfxPrefab != null)
            {
                UnityEngine.Object.Instantiate(vfxPrefab, position, Quaternion.identity);
            }
        }
    }
}
