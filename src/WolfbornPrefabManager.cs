/*
 * Waits until Jotunn reports that vanilla prefabs are available, then loads two prefabs from asset
 * bundles embedded in this assembly and clones the vanilla "Wolf" prefab once for each definition
 * returned by WolfRegistry.GetAllWolves. Each clone gets a WolfbornCompanion that carries its
 * definition's ID, and it is registered with Jotunn under the definition's PrefabName. The two
 * bundle prefabs are exposed through static properties for other code, such as
 * WolfbornSpheresEffect. RegisterPrefabs only subscribes the handler, so nothing is loaded until
 * the event fires.
 */
using System.IO;
using System.Reflection;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Entities;

namespace Wolfborn
{
    public static class WolfbornPrefabManager
    {
        /// <summary>
        /// Set only by LoadRaiosPrefab. It stays null until the event fires, and also stays null if
        /// the resource, the bundle or any GameObject inside it is missing, so readers must check
        /// for null.
        /// </summary>
        public static GameObject RaiosWolfbornPrefab { get; private set; }
        /// <summary>
        /// Filled the same way by LoadOrbitShieldPrefab and has the same null cases.
        /// </summary>
        public static GameObject OrbitShieldPrefab { get; private set; }

        public static void RegisterPrefabs()
        {
            // Registra o evento para ser acionado de forma limpa no cliente e no servidor
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
        }

        /// <summary>
        /// The bundle prefabs are loaded before the wolves are cloned, but the clones do not depend
        /// on them, so a failed bundle load does not stop the wolf variants from being registered.
        /// </summary>
        private static void OnVanillaPrefabsAvailable()
        {
            // Remove o evento para evitar que seja rodado duas vezes em sessões
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;

            // Carrega o asset principal de efeito (Raios)
            LoadRaiosPrefab();

            // Carrega a esfera customizada da escudo
            LoadOrbitShieldPrefab();

            // Lista de todas as variações de lobos
            var lobos = WolfRegistry.GetAllWolves();

            // Each definition yields one clone named by its PrefabName. A null clone is skipped
            // without logging, so that variant silently has no prefab.
            foreach (var lobo in lobos)
            {
                // Clona o prefab vanilla selvagem (Wolf)
                GameObject wolfPrefab = PrefabManager.Instance.CreateClonedPrefab(lobo.PrefabName, "Wolf");

                if (wolfPrefab != null)
                {
                    // Injeta o componente customizado diretamente no prefab
                    WolfbornCompanion companion = wolfPrefab.GetComponent<WolfbornCompanion>();
                    // The check keeps a second WolfbornCompanion from being added if the cloned
                    // prefab already carries one.
                    if (companion == null)
                    {
                        companion = wolfPrefab.AddComponent<WolfbornCompanion>();
                    }
                    // This links the prefab to its definition. For example, the definition with ID
                    // 3 produces a prefab whose companion reports variantID 3.
                    companion.variantID = lobo.ID;

                    // Registra o novo prefab no Jotunn
                    CustomPrefab customPrefab = new CustomPrefab(wolfPrefab, false);
                    // Passing false to CustomPrefab skips Jotunn's mock-reference fixing, so the
                    // clone keeps the vanilla references it was copied with.
                    PrefabManager.Instance.AddPrefab(customPrefab);
                }
            }
        }

        /// <summary>
        /// Finds the first manifest resource whose name ends with "raios_wolfborn", ignoring case.
        /// This matches whatever namespace or folder prefix the build added to the embedded
        /// resource name.
        /// </summary>
        private static void LoadRaiosPrefab()
        {
            Assembly asm = Assembly.GetExecutingAssembly();

            string resourceName = null;
            foreach (string name in asm.GetManifestResourceNames())
            {
                if (name.EndsWith("raios_wolfborn", System.StringComparison.OrdinalIgnoreCase))
                {
                    resourceName = name;
                    break;
                }
            }

            if (string.IsNullOrEmpty(resourceName))
            {
                Jotunn.Logger.LogError("[Wolfborn] O recurso embutido 'raios_wolfborn' não foi encontrado na DLL!");
                return;
            }

            using (Stream stream = asm.GetManifestResourceStream(resourceName))
            {
                // A null stream returns without logging, unlike the missing-name case above.
                if (stream == null) return;

                // The bundle is read straight from the embedded stream, so no file on disk is
                // needed.
                AssetBundle bundle = AssetBundle.LoadFromStream(stream);
                if (bundle != null)
                {
                    // Carrega o prefab de raios
                    GameObject raiosPrefab = bundle.LoadAsset<GameObject>("raios_wolfborn");
                    // If no asset is named "raios_wolfborn", the first GameObject in the bundle is
                    // used instead. When the bundle holds several GameObjects, which one comes
                    // first depends on the bundle's order.
                    if (raiosPrefab == null)
                    {
                        GameObject[] assets = bundle.LoadAllAssets<GameObject>();
                        if (assets.Length > 0)
                        {
                            raiosPrefab = assets[0];
                        }
                    }

                    if (raiosPrefab != null)
                    {
                        RaiosWolfbornPrefab = raiosPrefab;

                        // The prefab is stored in the static property and also registered with
                        // Jotunn's prefab manager.
                        CustomPrefab custom = new CustomPrefab(raiosPrefab, false);
                        PrefabManager.Instance.AddPrefab(custom);

                        Jotunn.Logger.LogInfo("[Wolfborn] Prefab 'raios_wolfborn' registrado com sucesso!");
                    }
                    else
                    {
                        Jotunn.Logger.LogError("[Wolfborn] Não foi possível extrair o GameObject do AssetBundle 'raios_wolfborn'.");
                    }

                    // Unload(false) releases the bundle's file data but keeps the objects already
                    // loaded, so RaiosWolfbornPrefab stays valid.
                    bundle.Unload(false);
                }
                else
                {
                    Jotunn.Logger.LogError("[Wolfborn] Falha ao carregar o AssetBundle 'raios_wolfborn'.");
                }
            }
        }

        /// <summary>
        /// Follows the same steps as LoadRaiosPrefab for the "sphere_wolfborntotem" resource: a
        /// suffix match, loading from the stream, the named asset with a first-GameObject fallback,
        /// registration, and Unload(false). The result goes into OrbitShieldPrefab.
        /// </summary>
        private static void LoadOrbitShieldPrefab()
        {
            Assembly asm = Assembly.GetExecutingAssembly();

            string resourceName = null;
            foreach (string name in asm.GetManifestResourceNames())
            {
                if (name.EndsWith("sphere_wolfborntotem", System.StringComparison.OrdinalIgnoreCase))
                {
                    resourceName = name;
                    break;
                }
            }

            if (string.IsNullOrEmpty(resourceName))
            {
                Jotunn.Logger.LogError("[Wolfborn] O recurso embutido da esfera orbital não foi encontrado na DLL!");
                return;
            }

            using (Stream stream = asm.GetManifestResourceStream(resourceName))
            {
                if (stream == null) return;

                AssetBundle bundle = AssetBundle.LoadFromStream(stream);
                if (bundle != null)
                {
                    GameObject spherePrefab = bundle.LoadAsset<GameObject>("sphere_wolfborntotem");
                    if (spherePrefab == null)
                    {
                        GameObject[] assets = bundle.LoadAllAssets<GameObject>();
                        if (assets.Length > 0)
                        {
                            spherePrefab = assets[0];
                        }
                    }

                    if (spherePrefab != null)
                    {
                        OrbitShieldPrefab = spherePrefab;

                        CustomPrefab custom = new CustomPrefab(spherePrefab, false);
                        PrefabManager.Instance.AddPrefab(custom);

                        Jotunn.Logger.LogInfo("[Wolfborn] Prefab da esfera orbital customizada registrado com sucesso!");
                    }
                    else
                    {
                        Jotunn.Logger.LogError("[Wolfborn] Não foi possível extrair o GameObject do AssetBundle da esfera orbital.");
                    }

                    bundle.Unload(false);
                }
                else
                {
                    Jotunn.Logger.LogError("[Wolfborn] Falha ao carregar o AssetBundle da esfera orbital.");
                }
            }
        }
    }
}
