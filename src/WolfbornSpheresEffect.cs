/*
 * Places one instance of the "raios_wolfborn" prefab under a given transform and, each frame,
 * moves its "sphere_orbit" child around a horizontal circle. The prefab comes from
 * WolfbornPrefabManager, or from ZNetScene by name if that is null. RemoveEffect destroys the
 * instance and clears the references, and OnDestroy calls it so the instance does not outlive this
 * component.
 */
using UnityEngine;

namespace Wolfborn
{
    public class WolfbornSpheresEffect : MonoBehaviour
    {
        private GameObject m_activeRaiosInstance;
        private Transform m_orbitSphereTransform;
        private Vector3 m_initialOrbitLocalPos;
        private float m_orbitAngle = 0f;
        private const float OrbitSpeed = 90f;
        private const float OrbitRadius = 1.5f;
        private const float OrbitCenterZ = -1f;

        public void SpawnEffect(Transform parentTransform)
        {
            // While an instance exists, further calls do nothing, so there is at most one effect
            // per component.
            if (m_activeRaiosInstance != null) return;

            GameObject raiosPrefab = WolfbornPrefabManager.RaiosWolfbornPrefab;
            if (raiosPrefab == null && ZNetScene.instance != null)
            {
                raiosPrefab = ZNetScene.instance.GetPrefab("raios_wolfborn");
            }

            if (raiosPrefab != null)
            {
                m_activeRaiosInstance = Object.Instantiate(raiosPrefab, parentTransform);
                // The instance is offset 0.55 up and 1.0 forward in the parent's local space.
                m_activeRaiosInstance.transform.localPosition = new Vector3(0f, 0.55f, 1.0f);
                m_activeRaiosInstance.transform.localRotation = Quaternion.identity;

                Transform orbitSphere = m_activeRaiosInstance.transform.Find("sphere_orbit");
                if (orbitSphere != null)
                {
                    m_orbitSphereTransform = orbitSphere;
                    // Only the Y value of this saved position is used later; Update overwrites X
                    // and Z on every frame.
                    m_initialOrbitLocalPos = m_orbitSphereTransform.localPosition;
                }
                else
                {
                    Jotunn.Logger.LogWarning("[Wolfborn] O GameObject 'sphere_orbit' não foi encontrado no prefab 'raios_wolfborn'!");
                }
            }
            else
            {
                Jotunn.Logger.LogWarning("[Wolfborn] Prefab 'raios_wolfborn' não foi encontrado no ZNetScene!");
            }
        }

        private void Update()
        {
            if (m_activeRaiosInstance != null && m_orbitSphereTransform != null)
            {
                // At 90 degrees per second, a full turn takes 4 seconds. Subtracting 360 keeps the
                // angle between 0 and 360.
                m_orbitAngle += OrbitSpeed * Time.deltaTime;
                if (m_orbitAngle >= 360f)
                {
                    m_orbitAngle -= 360f;
                }

                float rad = m_orbitAngle * Mathf.Deg2Rad;
                float x = Mathf.Cos(rad) * OrbitRadius;
                float y = m_initialOrbitLocalPos.y;
                // The circle has radius 1.5 around x=0, z=-1. At 0 degrees the sphere sits at
                // (1.5, y, -1), and at 90 degrees at (0, y, 0.5).
                float z = OrbitCenterZ + (Mathf.Sin(rad) * OrbitRadius);

                m_orbitSphereTransform.localPosition = new Vector3(x, y, z);
            }
        }

        public void RemoveEffect()
        {
            if (m_activeRaiosInstance != null)
            {
                // Destroy is deferred, but the references are cleared at once so Update stops
                // moving the sphere straight away.
                GameObject.Destroy(m_activeRaiosInstance);
                m_activeRaiosInstance = null;
                m_orbitSphereTransform = null;
            }
        }

        private void OnDestroy()
        {
            RemoveEffect();
        }
    }
}
