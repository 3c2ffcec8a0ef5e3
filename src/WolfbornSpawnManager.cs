using HarmonyLib;
using UnityEngine;
using Wolfborn.Configuration;



namespace Wolfborn
{
    /// <summary>
    /// Decides, once per wolf, whether a spawned vanilla wolf becomes a companion, and restores the
    /// component on every client.
    /// </summary>
    [HarmonyPatch]
    public static class WolfbornSpawnManager
    {
        // Patch o MonsterAI Start para garantir que todas as entidades vanilla reais de lobos possuam o componente customizado injetado
        [HarmonyPatch(typeof(MonsterAI), "Start")]
        [HarmonyPostfix]
        private static void InterceptWolfSpawn(MonsterAI __instance)
        {
            if (__instance == null) return;

            Character character = __instance.GetComponent<Character>();
            if (character == null) return;

            ZNetView nView = __instance.GetComponent<ZNetView>();
            if (nView == null || !nView.IsValid()) return;

            // Filtro rápido pelo nome vanilla exato "Wolf"
            if (character.gameObject.name.Replace("(Clone)", "").Trim() != "Wolf") return;

            ZDO zdo = nView.GetZDO();
            if (zdo == null) return;

            // Lógica de Sincronização Network-Safe (Evita Ghosting e Desync no Multiplayer/Servidor)
            if (zdo.GetBool(WolfbornZDOManager.Hash_IsCompanion, false))
            {
                // Nascendo agora ou reconectando: Instancia o componente lógico para o cliente
                WolfbornCompanion wolfComp = character.GetComponent<WolfbornCompanion>();
                if (wolfComp == null)
                {
                    wolfComp = character.gameObject.AddComponent<WolfbornCompanion>();
                }

                // Missing keys fall back to variant 1 and level 1.
                wolfComp.variantID = zdo.GetInt(WolfbornZDOManager.Hash_VariantID, 1);
                wolfComp.wolfLevel = zdo.GetInt(WolfbornZDOManager.Hash_WolfLevel, 1);
                wolfComp.ApplyVisuals();
                return;
            }

            // Já avaliado pelo servidor anteriormente (foi um lobo normal comum): Ignora de imediato
            if (zdo.GetBool(WolfbornZDOManager.Hash_Evaluated, false)) return;

            // Processo de geração exclusivo do Dono (Servidor) para diminuir Requisições de Memória de Rede
            if (!nView.IsOwner()) return;

            // Trava a Avaliação no Banco de Dados do Servidor para todos os clientes conectados
            zdo.Set(WolfbornZDOManager.Hash_Evaluated, true);

            // Chance de 20% de gerar um Wolfborn
            if (UnityEngine.Random.value <= 0.2f)
            {
                // Reads the star level from the ZDO first, falling back to the live character's
                // level.
                int vanillaLevel = zdo.GetInt("level".GetStableHashCode(), character.GetLevel());
                int sortedVariantId = SorteiaVariante(vanillaLevel);

                // Atribui o estado de companheiro persistente diretamente no banco de dados ZDO do servidor
                zdo.Set(WolfbornZDOManager.Hash_IsCompanion, true);
                zdo.Set(WolfbornZDOManager.Hash_VariantID, sortedVariantId, false);
                zdo.Set(WolfbornZDOManager.Hash_WolfLevel, 1, false);

                WolfbornCompanion wolfComp = character.GetComponent<WolfbornCompanion>();
                if (wolfComp == null)
                {
                    wolfComp = character.gameObject.AddComponent<WolfbornCompanion>();
                }

                wolfComp.variantID = sortedVariantId;
                wolfComp.wolfLevel = 1;
                wolfComp.ApplyVisuals();

                if (WolfbornConfig.IsDebugMode)
                {
                    Jotunn.Logger.LogInfo($"[Wolfborn] Novo Wolfborn (Variante {sortedVariantId}, Nível Nativo {vanillaLevel}) gerado com sucesso!");
                }
            }
        }

        /// <summary>
        /// Maps the vanilla level to a pair of variants picked at even odds: level 2 gives 3 or 4,
        /// level 3 gives 5 or 6, anything else gives 1 or 2.
        /// </summary>
        private static int SorteiaVariante(int nativeLevel)
        {
            switch (nativeLevel)
            {
                case 2: return UnityEngine.Random.value > 0.5f ? 3 : 4;
                case 3: return UnityEngine.Random.value > 0.5f ? 5 : 6;
                default: return UnityEngine.Random.value > 0.5f ? 1 : 2;
            }
        }
    }
}
