using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Configs;
using Jotunn.Entities;

namespace Wolfborn
{
    /// <summary>
    /// Totem que chama os lobos companheiros do jogador para junto de si.
    /// </summary>
    public class WolfbornTotem : MonoBehaviour, Hoverable, Interactable
    {
        private ZNetView m_nview;
        private Camera cachedCamera;
        /// <summary>
        /// Distance is checked only every 0.25 s instead of every frame.
        /// </summary>
        private float distanceCheckTimer = 0f;
        private const float DISTANCE_CHECK_INTERVAL = 0.25f; // Segundos
        private bool isVisibleByDistance = true;

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            RegisterRPCs();
        }

        private GameObject activeOrbitShieldVFX;
        private float shieldOrbitAngle = 0f;

        private void Start()
        {
            EnsureAlwaysActiveVisuals();
            SpawnVerticalOrbitShield();
            
        }

        private void RegisterRPCs()
        {
            if (m_nview != null && m_nview.IsValid())
            {
                // Sincroniza o estado do totem (se precisarmos de estados visuais de ativo/inativo)
                m_nview.Register<bool>("RPC_WolfbornTotemToggle", RPC_WolfbornTotemToggle);
            }
        }

        private void Update()
        {
            if (cachedCamera == null)
            {
                cachedCamera = Camera.main;
                if (cachedCamera == null) return;
            }

            distanceCheckTimer += Time.deltaTime;
            if (distanceCheckTimer >= DISTANCE_CHECK_INTERVAL)
            {
                distanceCheckTimer = 0f;
                float distSqr = (transform.position - cachedCamera.transform.position).sqrMagnitude;
                // 1225 is 35 squared, so the squared distance is compared without a square root.
                isVisibleByDistance = distSqr <= 1225f; // Visível até 35m
                
                if (activeOrbitShieldVFX != null && activeOrbitShieldVFX.activeSelf != isVisibleByDistance)
                {
                    activeOrbitShieldVFX.SetActive(isVisibleByDistance);
                }
            }

            // Beyond 35 m the orbit position stops updating and the angle freezes until the camera
            // is near again.
            if (!isVisibleByDistance) return;

            UpdateVerticalOrbitAnimation();
        }

        private void OnDestroy()
        {
            if (activeOrbitShieldVFX != null)
            {
                Destroy(activeOrbitShieldVFX);
            }
        }

        public string GetHoverName()
        {
            return Localization.instance.Localize("$wb_totem_name");
        }

        public string GetHoverText()
        {
            string text = Localization.instance.Localize("$wb_totem_hover_text");
            // The use key is always shown as "E", whatever binding the player has.
            return text.Replace("$KEY_Use", "E");
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold) return false;
            // Only the local player's own interaction is handled, so each client sends at most its
            // own request.
            if (!(user is Player p) || p != Player.m_localPlayer) return false;

            if (m_nview == null || !m_nview.IsValid()) return false;

            // Como os lobos agora são NPCs e podem estar em outra zona ou montarias alheias,
            // requisitamos via RPC global que todos os lobos pessoais sigam este totem.
            ZDOID playerId = p.GetZDOID();
            Vector3 totemPos = transform.position;

            if (ZRoutedRpc.instance != null)
            {
                // Sent to everybody, the server included, along with the player's ZDOID, so
                // wolves in other zones can be moved too.
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "Wolfborn_RequestTotemTeleport", playerId, totemPos);

                if (m_nview != null && m_nview.IsValid())
                {
                    // Notifica todos os clientes do acionamento do totem
                    m_nview.InvokeRPC(ZNetView.Everybody, "RPC_WolfbornTotemToggle", true);
                }
                // True only when the routed RPC was sent; the Harmony postfix uses this result to
                // spawn the effect.
                return true;
            }
            return false;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        /// <summary>
        /// Intentionally empty; the visuals stay active whatever this flag says.
        /// </summary>
        private void RPC_WolfbornTotemToggle(long sender, bool active)
        {
            // VFX visível desde a building permanece ativo sempre.
        }

        private void EnsureAlwaysActiveVisuals()
        {
            ParticleSystem[] particleSystems = GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem ps in particleSystems)
            {
                if (!ps.isPlaying)
                {
                    ps.Play();
                }
            }
        }

        /// <summary>
        /// Cria a esfera orbital a partir do prefab customizado,
        /// que orbita em pé junto ao totem.
        /// </summary>
        private void SpawnVerticalOrbitShield()
        {
            // Skips the visual on a headless server, which has no graphics device.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;

            // Se já foi criado, não cria novamente para evitar duplicação visual
            if (activeOrbitShieldVFX == null)
            {
                // Utiliza o prefab customizado da esfera orbital
                GameObject customOrbitSphere = WolfbornPrefabManager.OrbitShieldPrefab;
                if (customOrbitSphere != null)
                {
                    // The sphere is created unparented, so OnDestroy has to remove it along with
                    // the totem.
                    activeOrbitShieldVFX = Object.Instantiate(customOrbitSphere);
                    
                    // Remove quaisquer Colliders dentro da esfera importada, deixando-a intocável, sem bugs de foco ou remoção pelo F
                    Collider[] colliders = activeOrbitShieldVFX.GetComponentsInChildren<Collider>(true);
                    foreach (Collider col in colliders)
                    {
                        // Colliders are removed so the sphere cannot block hover or interaction
                        // with the totem.
                        Object.Destroy(col);
                    }
                }
                else
                {
                    Jotunn.Logger.LogWarning("[WolfbornTotem] Prefab customizado da esfera orbital não foi encontrado no ZNetScene.");
                }
            }
        }

        /// <summary>
        /// Conduz o movimento orbital (em pé no plano X/Y) em torno do totem
        /// </summary>
        private void UpdateVerticalOrbitAnimation()
        {
            if (activeOrbitShieldVFX == null) return;

            // Parâmetros da órbita
            float rotationSpeed = 50f; // graus por segundo
            float orbitRadius = 0.7f; // raio de 70 centímetros
            float offsetRight = 0f; // Alinhamento lateral perfeitamente centralizado

            // Atualiza o angulo de rotação orbital
            shieldOrbitAngle += rotationSpeed * Time.deltaTime;
            // Wraps at 360 so the angle does not grow without bound over a long session.
            if (shieldOrbitAngle >= 360f) shieldOrbitAngle -= 360f;

            float radians = shieldOrbitAngle * Mathf.Deg2Rad;

            // Ponto central da órbita acima do totem
            Vector3 centerPos = transform.position + (Vector3.up * 1.1f) + (transform.right * offsetRight);

            // Órbita circular no plano vertical (X/Y) do totem
            Vector3 offsetVector = (transform.right * Mathf.Cos(radians) * orbitRadius) + (transform.up * Mathf.Sin(radians) * orbitRadius);

            // Inclina o plano da órbita em 45 graus
            float tilt = 45.0f;
            if (tilt != 0f)
            {
                // Rotates the circle 45 degrees about the totem's right axis, tipping the vertical
                // ring toward the forward axis.
                offsetVector = Quaternion.AngleAxis(tilt, transform.right) * offsetVector;
            }

            // Realiza a atualização de posição do prefab customizado
            activeOrbitShieldVFX.transform.position = centerPos + offsetVector;
        }
    }
}
