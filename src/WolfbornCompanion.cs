using UnityEngine;
using System.Collections.Generic;
using Wolfborn;

namespace Wolfborn
{
    /// <summary>
    /// Componente core do lobo companheiro. Gerencia o XP, nível, stats, crescimento de escala e as cores de pelagem.
    /// </summary>
    public class WolfbornCompanion : MonoBehaviour
    {
        private Character m_character;
        private ZNetView m_nview;
        private WolfbornSpheresEffect m_spheresEffect;

        // Variáveis de estado local sincronizadas no ZDO
        public int variantID = 1;
        public int wolfLevel = 1;
        public float currentXP = 0f;
        public float xpToNextLevel = 150f;
        public float damageMultiplier = 1f;
        public float extraMaxHp = 0f;
        public bool m_initialized = false;

        // Sistema de Desfalecimento
        public bool isUnconscious
        {
            // Reads the ZDO directly rather than a field, so every client sees the owner's current
            // state; false when no ZDO exists.
            get => m_nview != null && m_nview.GetZDO() != null && 
                   m_nview.GetZDO().GetBool(WolfbornZDOManager.Hash_IsUnconscious, false);
            set
            {
                if (m_nview != null && m_nview.IsValid())
                {
                    // Writing takes ownership first, so the client that sets it becomes the owner
                    // that runs the timer and WakeUp.
                    if (!m_nview.IsOwner())
                        m_nview.ClaimOwnership();
                    m_nview.GetZDO().Set(WolfbornZDOManager.Hash_IsUnconscious, value);
                }
            }
        }
        /// <summary>
        /// Updated only on the owner, from the wake time in the ZDO; other clients keep it at whatever
        /// value they last set.
        /// </summary>
        public float unconsciousTimer = 0f;
        private const float UNCONSCIOUS_DURATION = 60f;
        public float postWakeInvincibleTimer = 0f;
        public bool isBeingSacrificed = false;

        // Lista de rastreamento global dos lobos ativos no jogo
        public static readonly List<WolfbornCompanion> m_instances = new List<WolfbornCompanion>();

        private Vector3 lastPosition;
        private GameObject savedFollowTarget;
        private static readonly MaterialPropertyBlock mpb = new MaterialPropertyBlock();

        private void Awake()
        {
            m_spheresEffect = gameObject.GetComponent<WolfbornSpheresEffect>();
            if (m_spheresEffect == null)
            {
                m_spheresEffect = gameObject.AddComponent<WolfbornSpheresEffect>();
            }
            // Contains check keeps a single entry per component even if Awake runs again.
            if (!m_instances.Contains(this))
            {
                m_instances.Add(this);
            }
            m_nview = GetComponent<ZNetView>();
            m_character = GetComponent<Character>();
            RegisterRPCs();
            
            // Done in Awake so the game's per-level size scaling never applies before this
            // component sets its own scale.
            DisableValheimNativeScaling();
        }

        private void Start()
        {
            lastPosition = transform.position;
        }

        /// <summary>
        /// Variants 3–4 map to 1 star and 5–6 to 2; any other ID, including unknown ones, maps to
        /// 0.
        /// </summary>
        private int GetCorrectStarLevel()
        {
            switch (variantID)
            {
                case 3:
                case 4:
                    return 1;
                case 5:
                case 6:
                    return 2;
                default:
                    return 0;
            }
        }

        private float GetNativeValheimScale()
        {
            return 1f;
        }

        private void DisableValheimNativeScaling()
        {
            if (m_character == null) m_character = GetComponent<Character>();
            if (m_character != null)
            {
                // Set by reflection because the field may be non-public; if it is not found,
                // scaling is left unchanged.
                System.Reflection.FieldInfo field = typeof(Character).GetField("m_scaleByLevel", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.FlattenHierarchy);
                if (field != null)
                {
                    field.SetValue(m_character, false);
                }
            }
        }

        private void RegisterRPCs()
        {
            if (m_nview != null && m_nview.IsValid())
            {
                // Registra o RPC de notificação de Level Up sincronizado no Valheim Nativamente
                m_nview.Register<string, int>("RPC_WolfbornLevelUp", RPC_WolfbornLevelUp);
            }
        }

        /// <summary>
        /// Gatilho manual para notificar a todos de que o lobo alcançou um nível maior.
        /// </summary>
        public void TriggerLevelUpNotification()
        {
            if (m_nview != null && m_nview.IsValid())
            {
                // Formatação segura e padrão Valheim do nome do lobo para o ZRpc
                Character character = GetComponent<Character>();
                // Falls back to a localisation key when no Character or no name, so the RPC never
                // sends an empty name.
                string wName = character != null ? character.GetHoverName() : "$wb_default_wolf_name";
                if (string.IsNullOrEmpty(wName)) wName = "$wb_default_wolf_name";

                // Sent to every peer; each receiver shows the message only if its local player is
                // within 50 m.
                m_nview.InvokeRPC(ZNetView.Everybody, "RPC_WolfbornLevelUp", wName, wolfLevel);
            }
        }

        private void Update()
        {
            // Retries the load every frame until the ZDO is valid; no other per-frame work runs
            // here.
            if (!m_initialized)
            {
                WolfbornZDOManager.LoadCompanionData(this, m_nview);
                return;
            }
        }

        private void LateUpdate()
        {
            if (!m_initialized) return;

            if (postWakeInvincibleTimer > 0f)
            {
                postWakeInvincibleTimer -= Time.deltaTime;
            }

            // Sincroniza o follow alvo para que outros clientes renderizem o lobo de forma correta e estável.
            UpdateFollowTargetZDO();

            // Processar estado de desfalecimento em todos os clientes (sincronizado)
            if (isUnconscious)
            {
                // Returns before AI or health handling so nothing overrides an in-progress
                // sacrifice animation.
                if (isBeingSacrificed)
                {
                    // Pular processamento de desfalecimento para não sobrescrever as posições animadas pelo PetManager
                    return;
                }

                MonsterAI ai = GetComponent<MonsterAI>();
                // Saves the follow target only once, on the frame the AI is still enabled, so the
                // saved target is not overwritten with null.
                if (ai != null && ai.enabled)
                {
                    savedFollowTarget = ai.GetFollowTarget();
                    ai.StopMoving();
                    ai.enabled = false;
                }

                // O dono conta o tempo de hibernação pela hora de despertar gravada no ZDO
                if (m_nview != null && m_nview.IsOwner())
                {
                    unconsciousTimer = m_nview.GetZDO().GetFloat(WolfbornZDOManager.Hash_WakeTime) - (float)ZNet.instance.GetTimeSeconds();
                }

                // Manter HP em 1 e removendo efeitos de cura alheios para os dois lados
                Character c = GetComponent<Character>();
                if (c != null)
                {
                    // Health is pinned to 1 on every client each frame, so the fainted wolf cannot
                    // be healed or killed while the flag is set.
                    c.SetHealth(1f);
                    c.GetSEMan()?.RemoveAllStatusEffects(false);
                }

                // Disparar o despertar real apenas pelo dono para definir o ZDO globalmente que ele acordou
                if (unconsciousTimer <= 0f && m_nview != null && m_nview.IsOwner())
                {
                    WakeUp();
                }
                return; // Impede o processamento de evolução e XP enquanto está desfalecido
            }
            else
            {
                // Covers non-owner clients, whose AI was disabled locally but never passed through
                // WakeUp.
                MonsterAI ai = GetComponent<MonsterAI>();
                if (ai != null && !ai.enabled)
                {
                    ai.enabled = true;
                    if (savedFollowTarget != null)
                    {
                        ai.SetFollowTarget(savedFollowTarget);
                    }
                }
            }

            // Se já for Nível Máximo, não tem mais XP
            if (wolfLevel >= 10) return;

            // Apenas o cliente dono do ZDO calcula o ganho de XP e evolução
            if (m_nview != null && m_nview.IsOwner())
            {
                Character character = GetComponent<Character>();
                if (character == null || character.IsDead() || !character.IsTamed()) return;

                float distanceMoved = Vector3.Distance(transform.position, lastPosition);
                // XP only counts in steps of at least 25 m from the last checkpoint; smaller moves
                // accumulate until that distance is reached.
                if (distanceMoved >= 25f)
                {
                    MonsterAI ai = GetComponent<MonsterAI>();
                    if (ai != null && ai.GetFollowTarget() != null && ai.GetFollowTarget().GetComponent<Player>() != null)
                    {
                        // 0.2 XP per 25 m, scaled by the actual distance; 50 m moved gives 0.4 XP.
                        AddXP(0.2f * (distanceMoved / 25f));
                    }
                    // The checkpoint moves even if no XP is given, so distance covered without
                    // following a player is discarded.
                    lastPosition = transform.position;
                }
            }
        }

        private void UpdateFollowTargetZDO()
        {
            if (m_nview == null || !m_nview.IsValid()) return;
            MonsterAI ai = GetComponent<MonsterAI>();
            if (ai == null) return;

            GameObject followTarget = ai.GetFollowTarget();
            ZDOID followID = ZDOID.None;
            
            if (followTarget != null)
            {
                Player p = followTarget.GetComponent<Player>();
                if (p != null && p.GetZDOID() != ZDOID.None)
                {
                    followID = p.GetZDOID();
                }
            }

            ZDO zdo = m_nview.GetZDO();
            if (zdo != null)
            {
                // Written by every client each frame, whether or not it owns the ZDO.
                zdo.Set(WolfbornZDOManager.Hash_IsCompanion, true);

                // The key is written by name string rather than Hash_FollowTarget; readers must
                // use the same form. Only the owner, whose AI holds the real target, writes it.
                if (m_nview.IsOwner() && zdo.GetZDOID("WB_FollowTarget") != followID)
                {
                    zdo.Set("WB_FollowTarget", followID);
                }
            }
        }

        public void TeleportTo(Vector3 position)
        {
            // Prefere usar TeleportTo do componente Character se disponível
            Character charComp = GetComponent<Character>();
            if (charComp != null)
            {
                charComp.TeleportTo(position, transform.rotation, true);
            }
            else
            {
                transform.position = position;
            }

            if (m_nview != null && m_nview.IsValid())
            {
                // Position is also written to the ZDO so other clients and zone loading see the
                // new spot right away.
                m_nview.GetZDO().SetPosition(position);
            }
        }

        public string GetLevelText()
        {
            string locKey = wolfLevel >= 10 ? "$wb_level_max" : "$wb_level";
            // The localized string must hold a {0} placeholder for the level.
            return string.Format(Localization.instance.Localize(locKey), wolfLevel);
        }

        /// <summary>
        /// Recalcula o limite de vida extra, bônus de dano e o custo de XP no dispatcher de registros.
        /// </summary>
        public void RecalculateStats()
        {
            // 1. Cálculo do Limite de Vida Dinâmico (Extra HP):
            // Teto de 1000 (comum), 2000 (raro) ou 3000 (lendário), interpolado do Nível 1 ao Nível 10
            WolfDefinition def = WolfRegistry.GetDefinition(variantID);
            int tierStars = def != null ? def.StarLevel : 0;
            // Base HP is 80 per star tier plus one: 80, 160 or 240.
            float baseHp = 80f * (tierStars + 1);
            float maxCap = 1000f;
            if (tierStars == 1) maxCap = 2000f;
            else if (tierStars >= 2) maxCap = 3000f;

            float delta = maxCap - baseHp;
            // Linear from 0 at level 1 to the full gap at level 10; a 0-star wolf at level 5 gets
            // round(920*4/9)=409.
            extraMaxHp = Mathf.Round(delta * ((wolfLevel - 1) / 9f));

            // 2. Bônus de Dano: De +0% a +50% de dano base
            damageMultiplier = 1f + (wolfLevel - 1) * 0.05556f;

            // 3. Custo de XP para o próximo level:
            // Progressão de 1.4542x e custo inicial de 150 XP
            xpToNextLevel = Mathf.Round(150f * Mathf.Pow(1.4542f, wolfLevel - 1));
        }

        private void RPC_WolfbornLevelUp(long sender, string wolfName, int level)
        {
            if (Player.m_localPlayer == null) return;

            // Proximidade de 50m
            float dist = Vector3.Distance(transform.position, Player.m_localPlayer.transform.position);
            if (dist <= 50f)
            {
                if (MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, 
                        Localization.instance.Localize("$wb_msg_levelup", wolfName, level.ToString()));
                }
            }
        }

        /// <summary>
        /// Aplica a escala dinâmica ("efeito cascata") ao lobo conforme seu nível para Lvl 10, e as cores de pelame.
        /// </summary>
        public void ApplyVisuals()
        {
            WolfDefinition def = WolfRegistry.GetDefinition(variantID);
            if (def == null) return;

            if (m_character == null) m_character = GetComponent<Character>();

            // Called again because SetLevel below may re-enable native scaling; repeated after
            // SetLevel for the same reason.
            DisableValheimNativeScaling();

            if (m_character != null)
            {
                // Character levels start at 1, so zero stars maps to level 1.
                int correctStarLevel = GetCorrectStarLevel() + 1;
                if (m_character.GetLevel() != correctStarLevel)
                {
                    m_character.SetLevel(correctStarLevel);
                    DisableValheimNativeScaling();
                }
            }

            // A raça aplica sua escala de raridade no setup (transform.localScale)
            float nativeScale = GetNativeValheimScale();

            // Curva suave progressiva (Lvl 1 a Lvl 10):
            // scaleFactor: de 1.0x (no Lvl 1) até 1.20x (no Lvl 10)
            float normLevel = Mathf.Clamp01((wolfLevel - 1) / 9f);
            
            // O teto de tamanho é de 1.20x (+20%).
            float scaleFactor = Mathf.Lerp(1.0f, 1.20f, normLevel);

            // O modificador de Wolfborn apenas aplica um leve incremento visual por cima da escala nativa.
            float finalScale = nativeScale * scaleFactor;
            // Overwrites localScale completely, so any earlier scale on the transform is lost;
            // level 10 gives 1.2.
            transform.localScale = new Vector3(finalScale, finalScale, finalScale);

            // Aplicação da cor de pelagem via MaterialPropertyBlock (100% multiplayer-safe)
            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            if (renderers != null)
            {
                foreach (Renderer rend in renderers)
                {
                    if (rend == null) continue;
                    // The shared block is read first so other properties on each renderer are kept
                    // while the fur colours are set.
                    rend.GetPropertyBlock(mpb);
                    mpb.SetColor("_Color", def.FurColor);
                    mpb.SetColor("_TintColor", def.FurColor);
                    rend.SetPropertyBlock(mpb);
                }
            }
        }

        /// <summary>
        /// Soma XP e faz o lobo evoluir automaticamente, sincronizando o ZDO.
        /// </summary>
        public void AddXP(float amount)
        {
            // Only the owner gains XP, so the ZDO has a single writer for level and XP.
            if (m_nview == null || !m_nview.IsOwner()) return;

            Character character = GetComponent<Character>();
            if (character == null || !character.IsTamed()) return;

            if (wolfLevel >= 10) return;

            currentXP += amount;

            bool leveledUp = false;
            // The loop allows several level-ups from one large gain, keeping the remainder each
            // time.
            while (wolfLevel < 10)
            {
                float xpNeeded = GetRequiredXPForLevel(wolfLevel);
                if (currentXP >= xpNeeded)
                {
                    currentXP -= xpNeeded;
                    wolfLevel++;
                    leveledUp = true;
                }
                else
                {
                    break;
                }
            }

            if (wolfLevel >= 10)
            {
                // At level 10 XP is reset to 0, since no further level exists to spend it on.
                currentXP = 0f;
            }

            RecalculateStats();
            ApplyVisuals();
            // Saved before the broadcast so clients that read the ZDO see the new level.
            WolfbornZDOManager.SaveCompanionData(this, m_nview);
            Network.WolfbornRPCManager.BroadcastStatsUpdate(this);

            // Se upou de level, mostrar o efeito visual de Level Up
            if (leveledUp)
            {
                OnLevelUpEffect();
                TriggerLevelUpNotification();
            }
        }

        private float GetRequiredXPForLevel(int level)
        {
            return Mathf.Round(150f * Mathf.Pow(1.4542f, level - 1));
        }

        /// <summary>
        /// Efeito visual vibrante de Level Up.
        /// </summary>
        private void OnLevelUpEffect()
        {
            if (ZNetScene.instance == null) return;
            GameObject vfxPrefab = ZNetScene.instance.GetPrefab("vfx_create_tamed_animal");
            if (vfxPrefab != null)
            {
                Instantiate(vfxPrefab, transform.position + Vector3.up * 0.5f, Quaternion.identity);
            }
        }

        public void SetUnconscious()
        {
            isUnconscious = true;
            // Starts a 60-second timer; the wake time goes to the ZDO, so whichever client owns the
            // wolf counts it down in LateUpdate.
            unconsciousTimer = UNCONSCIOUS_DURATION;
            m_nview?.GetZDO()?.Set(WolfbornZDOManager.Hash_WakeTime, (float)ZNet.instance.GetTimeSeconds() + UNCONSCIOUS_DURATION);

            Character c = GetComponent<Character>();
            if (c != null)
            {
                c.SetHealth(1f);
                c.GetSEMan()?.RemoveAllStatusEffects(false);
            }

            MonsterAI ai = GetComponent<MonsterAI>();
            if (ai != null)
            {
                // Kept locally so AI can resume following the same target after waking.
                savedFollowTarget = ai.GetFollowTarget();
                ai.StopMoving();
                ai.enabled = false;
            }

            if (m_spheresEffect != null)
            {
                m_spheresEffect.SpawnEffect(transform);
            }
        }

        public void WakeUp()
        {
            isUnconscious = false;
            // Grants 5 seconds of post-wake protection, counted down in LateUpdate.
            postWakeInvincibleTimer = 5f;

            Character c = GetComponent<Character>();
            if (c != null)
            {
                // Wakes with 30% of max health rather than full health.
                c.SetHealth(c.GetMaxHealth() * 0.30f);
                c.GetSEMan()?.RemoveAllStatusEffects(false);
            }

            MonsterAI ai = GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.enabled = true;
                if (savedFollowTarget != null)
                {
                    ai.SetFollowTarget(savedFollowTarget);
                }
            }

            if (m_spheresEffect != null)
            {
                m_spheresEffect.RemoveEffect();
            }
        }

        private void OnDestroy()
        {
            m_instances.Remove(this);
        }

        public bool IsFollowingPlayer(Player player)
        {
            if (player == null) return false;

            MonsterAI ai = GetComponent<MonsterAI>();
            if (ai != null)
            {
                GameObject followTarget = ai.GetFollowTarget();
                // Compares by component reference, so a wolf following a player's other object
                // does not count.
                if (followTarget != null && followTarget.GetComponent<Player>() == player)
                {
                    return true;
                }
            }
            return false;
        }

    }
}
