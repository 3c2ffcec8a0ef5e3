using UnityEngine;

namespace Wolfborn
{
    public static class WolfbornZDOManager
    {
        public static readonly int Hash_IsCompanion = "WB_IsCompanion".GetStableHashCode();
        public static readonly int Hash_VariantID = "WB_VariantID".GetStableHashCode();
        public static readonly int Hash_WolfLevel = "WB_WolfLevel".GetStableHashCode();
        public static readonly int Hash_CurrentXP = "WB_CurrentXP".GetStableHashCode();
        public static readonly int Hash_IsUnconscious = "WB_IsUnconscious".GetStableHashCode();
        /// <summary>
        /// Alias of Hash_IsUnconscious, so both names read and write the same ZDO key.
        /// </summary>
        public static readonly int Hash_Unconscious = Hash_IsUnconscious;
        public static readonly int Hash_WakeTime = "WB_WakeTime".GetStableHashCode();
        public static readonly int Hash_Evaluated = "WB_Evaluated".GetStableHashCode();
        public static readonly int Hash_FollowTarget = "WB_FollowTarget".GetStableHashCode();
        public static readonly int Hash_TotemActive = "WB_TotemActive".GetStableHashCode();
        public static readonly int Hash_TotemMode = "WB_TotemMode".GetStableHashCode();

        /// <summary>
        /// Lê os dados do ZDO e atualiza as variáveis do companion (Replicação Local).
        /// </summary>
        public static void LoadCompanionData(WolfbornCompanion companion, ZNetView nview)
        {
            if (nview == null || !nview.IsValid() || nview.GetZDO() == null) return;

            ZDO zdo = nview.GetZDO();

            // Each read falls back to the current field value, so a fresh ZDO without these keys
            // keeps the component defaults.
            companion.variantID = zdo.GetInt(Hash_VariantID, companion.variantID);
            // Level is clamped to 1..10 so a stored 0 or 15 loads as 1 or 10, keeping the stat and
            // scale formulas in range.
            companion.wolfLevel = Mathf.Clamp(zdo.GetInt(Hash_WolfLevel, companion.wolfLevel), 1, 10);
            companion.currentXP = zdo.GetFloat(Hash_CurrentXP, companion.currentXP);
            companion.isUnconscious = zdo.GetBool(Hash_IsUnconscious, companion.isUnconscious);

            // Replicação: se for o dono, grava a variante e o nível carregados no ZDO
            if (nview.IsOwner())
            {
                zdo.Set(Hash_VariantID, companion.variantID);
                zdo.Set(Hash_WolfLevel, companion.wolfLevel);
            }

            // Stats must be recalculated before visuals; both depend on variantID and wolfLevel
            // just loaded.
            companion.RecalculateStats();
            companion.ApplyVisuals();
            // Set last, so Update keeps retrying the load every frame while the view or ZDO is not
            // yet valid.
            companion.m_initialized = true;
        }

        /// <summary>
        /// Lê os dados de sincronização atuais do ZDO (usado no RPC de carregamento)
        /// </summary>
        public static void SyncFromZDO(WolfbornCompanion companion, ZNetView nview)
        {
            if (companion == null || nview == null || !nview.IsValid() || nview.GetZDO() == null) return;

            ZDO zdo = nview.GetZDO();
            companion.variantID = zdo.GetInt(Hash_VariantID, companion.variantID);
            companion.wolfLevel = Mathf.Clamp(zdo.GetInt(Hash_WolfLevel, companion.wolfLevel), 1, 10);
            companion.currentXP = zdo.GetFloat(Hash_CurrentXP, companion.currentXP);
            companion.isUnconscious = zdo.GetBool(Hash_IsUnconscious, companion.isUnconscious);

            companion.RecalculateStats();
            companion.ApplyVisuals();
        }

        /// <summary>
        /// Salva os dados do companion no ZDO persistindo o XP (apenas no dono).
        /// </summary>
        public static void SaveCompanionData(WolfbornCompanion companion, ZNetView nview)
        {
            // XP is written only here and only by the owner; non-owners keep their local copy
            // until the next sync.
            if (nview == null || !nview.IsValid()) return;

            // Persistência: Apenas o Owner escreve no ZDO (evita problemas de replicação)
            if (nview.IsOwner())
            {
                ZDO zdo = nview.GetZDO();
                // Variant is not saved here; it is written only during LoadCompanionData.
                if (zdo == null) return;

                zdo.Set(Hash_WolfLevel, companion.wolfLevel);
                zdo.Set(Hash_CurrentXP, companion.currentXP);
                zdo.Set(Hash_IsUnconscious, companion.isUnconscious);
            }
        }
    }
}
