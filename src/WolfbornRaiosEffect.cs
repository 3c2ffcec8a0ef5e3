using HarmonyLib;
using Jotunn.Utils;
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using Wolfborn;

namespace Wolfborn
{
    [HarmonyPatch]
    public static class WolfbornRaiosEffect
    {
        /// <summary>
        /// Offsets are in metres along the totem's own axes, so the effect follows the totem's
        /// rotation.
        /// </summary>
        private static float forwardOffset = 0.50f; // 50cm na frente
        private static float rightOffset = 0.00f;   // 0cm para os lados
        private static float heightOffset = 0.50f; // Metade de um metro para cima

        private static AssetBundle raiosBundle;
        private static GameObject raiosPrefab;

        public static void Initialize()
        {
            // Guard against loading the bundle twice if the event fires more than once; the bundle
            // itself is unloaded below, so the prefab it left is checked.
            if (raiosPrefab != null) return;

            Assembly assembly = Assembly.GetExecutingAssembly();
            string resourceName = null;
            foreach (string name in assembly.GetManifestResourceNames())
            {
                // Matched by suffix because manifest resource names carry the namespace and folder
                // prefix.
                if (name.EndsWith("raios_wolfborntotem", StringComparison.OrdinalIgnoreCase))
                {
                    resourceName = name;
                    break;
                }
            }

            if (string.IsNullOrEmpty(resourceName))
            {
                Jotunn.Logger.LogError("[WolfbornRaios] O AssetBundle 'raios_wolfborntotem' não foi encontrado como Recurso Inserido!");
                return;
            }

            using (Stream s = assembly.GetManifestResourceStream(resourceName))
            {
                if (s != null)
                {
                    byte[] bundleBytes = new byte[s.Length];
                    // A single Read is assumed to fill the whole buffer of the stream length.
                    s.Read(bundleBytes, 0, bundleBytes.Length);
                    raiosBundle = AssetBundle.LoadFromMemory(bundleBytes);

                    if (raiosBundle != null)
                    {
                        raiosPrefab = raiosBundle.LoadAsset<GameObject>("raios_wolfborntotem");
                        if (raiosPrefab != null)
                        {
                            // Registrar prefab no Jotunn
                            Jotunn.Managers.PrefabManager.Instance.AddPrefab(raiosPrefab);
                            Jotunn.Logger.LogInfo("[WolfbornRaios] Prefab de raios registrado com sucesso!");
                        }
                        else
                        {
                            Jotunn.Logger.LogError("[WolfbornRaios] Prefab 'raios_wolfborntotem' não encontrado no AssetBundle!");
                        }
                        
                        // Descarregar o metadado do bundle, mantendo o prefab em memória
                        raiosBundle.Unload(false);
                    }
                }
            }
        }

        public static void InitJotunnEvents()
        {
            Jotunn.Managers.PrefabManager.OnVanillaPrefabsAvailable += Initialize;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Wolfborn.WolfbornTotem), "Interact")]
        private static void OnTotemInteract(Wolfborn.WolfbornTotem __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            // Fires only when Interact succeeded on a press, not on hold, so refused or repeated
            // uses spawn no effect.
            if (__result && !hold && __instance != null)
            {
                // Posição desejada: 50cm na frente do totem, 0cm para os lados e metade de um metro para cima
                Vector3 spawnPos = __instance.transform.position 
                                 + (__instance.transform.forward * forwardOffset) 
                                 + (__instance.transform.right * rightOffset) 
                                 + (Vector3.up * heightOffset);
                
                Quaternion spawnRot = __instance.transform.rotation;

                if (raiosPrefab != null)
                {
                    GameObject instance = UnityEngine.Object.Instantiate(raiosPrefab, spawnPos, spawnRot);
                    if (instance != null)
                    {
                        // Destruir o objeto de partículas após 10 segundos
                        UnityEngine.Object.Destroy(instance, 10f);
                    }
                }
            }
        }
    }
}
