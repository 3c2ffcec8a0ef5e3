using UnityEngine;
using Jotunn.Managers;
using Jotunn.Entities;
using Jotunn.Configs;
using Wolfborn.Utils;

namespace Wolfborn
{
    /// <summary>
    /// Builds the buildable totem once from a clone of the vanilla guard_stone and registers it on
    /// the Hammer under a custom category.
    /// </summary>
    public static class WolfbornPieceManager
    {
        /// <summary>
        /// Uniform multiplier applied to the clone's root transform; 1.0 keeps the guard_stone
        /// size, 1.5 makes every axis half again as large.
        /// </summary>
        public static float TotemScale = 1.0f; // <--- AJUSTE NA ESCALA DO TOTEM AQUI

        public static void RegisterPieces()
        {
            // Registra o evento para ser acionado de forma limpa no cliente e no servidor
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabsAvailable;
        }

        /// <summary>
        /// Runs when vanilla prefabs exist, because the clone source guard_stone cannot be resolved
        /// before that.
        /// </summary>
        private static void OnVanillaPrefabsAvailable()
        {
            // Remove o evento para evitar que seja rodado duas vezes em sessões
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabsAvailable;

            // Garante o carregamento do ícone na construção
            WolfbornAssetManager.EnsureLoaded();
            // May be null if the icon failed to load; the piece then keeps the guard_stone icon,
            // since every assignment below is skipped on null.
            Sprite totemIcon = WolfbornAssetManager.TotemIconSprite;

            // 1. Clona o prefab nativo da Loreta (guard_stone)
            GameObject totemPiece = PrefabManager.Instance.CreateClonedPrefab("Wolfborn_Totem", "guard_stone");
            // Without the source prefab there is nothing to modify or register, so the totem is
            // simply absent this session.
            if (totemPiece == null)
            {
                Jotunn.Logger.LogError("[Wolfborn] Falha ao clonar o prefab 'guard_stone'.");
                return;
            }

            // Clona os materiais e aplica o brilho ciano nos materiais de emissão
            Renderer[] renderers = totemPiece.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer rend in renderers)
            {
                if (rend != null && rend.sharedMaterials != null)
                {
                    // Built per renderer so each slot maps one to one; a null source slot stays
                    // null in the new array.
                    Material[] newMats = new Material[rend.sharedMaterials.Length];
                    for (int i = 0; i < rend.sharedMaterials.Length; i++)
                    {
                        if (rend.sharedMaterials[i] != null)
                        {
                            // Instantiating the material keeps the recolour off the shared vanilla
                            // material, so real guard stones keep their own glow.
                            newMats[i] = Object.Instantiate(rend.sharedMaterials[i]);

                            string matName = newMats[i].name.ToLower();
                            // Name matching is loose: any material whose lowercased name contains
                            // "_e" anywhere also counts as glow.
                            bool isGlowMaterial = matName.Contains("glow") || matName.Contains("emission") || matName.Contains("lines") || matName.Contains("_e");

                            if (isGlowMaterial)
                            {
                                // Materials without an emission property are copied but left
                                // uncoloured.
                                if (newMats[i].HasProperty("_EmissionColor"))
                                {
                                    Color wolfColor = new Color(124f / 255f, 1f, 251f / 255f);
                                    // A multiplier of 1.0 leaves the colour unchanged; raising it
                                    // brightens the emission beyond the base cyan.
                                    Color glowColor = wolfColor * 1.0f; // 1.0f represents 1 star (Intensity multiplier)
                                    newMats[i].SetColor("_EmissionColor", glowColor);
                                    newMats[i].EnableKeyword("_EMISSION");
                                }
                            }
                        }
                    }
                    // Assigns the whole array at once, because editing elements of the returned
                    // materials array would not update the renderer.
                    rend.materials = newMats;
                }
            }

            // Set custom GameObject scale
            totemPiece.transform.localScale = Vector3.one * TotemScale;

            // 1.1 Desativa totalmente a Zona Demarcatória de Defesa da Loreta (PrivateArea e Círculos projetores)
            var privateArea = totemPiece.GetComponent<PrivateArea>();
            if (privateArea != null)
            {
                // DestroyImmediate is used because this is a prefab edited before it is ever
                // instantiated, where deferred Destroy would leave the components in place.
                Object.DestroyImmediate(privateArea);
            }

            // The ward's radius circles come from these projectors; removing them keeps the totem
            // from drawing a protection area.
            var projectors = totemPiece.GetComponentsInChildren<CircleProjector>(true);
            foreach (var proj in projectors)
            {
                Object.DestroyImmediate(proj);
            }

            // Remove extra visual children named related to area markers
            var childrenTransforms = totemPiece.GetComponentsInChildren<Transform>(true);
            // The transform list is captured before destroying, so an already destroyed child
            // later in the list fails the null check and is skipped.
            foreach (var child in childrenTransforms)
            {
                if (child != null && child != totemPiece.transform)
                {
                    string lowerName = child.name.ToLower();
                    // Any child whose name contains area, marker or projector is removed,
                    // including its whole subtree.
                    if (lowerName.Contains("area") || lowerName.Contains("marker") || lowerName.Contains("projector"))
                    {
                        Object.DestroyImmediate(child.gameObject);
                    }
                }
            }

            // 1.2 Paleta Oficial de Cores e Partículas da Loreta (Cyan Clara - Lobo)
            Light[] lights = totemPiece.GetComponentsInChildren<Light>(true);
            foreach (var l in lights)
            {
                if (l != null)
                {
                    // Tom ciano claro para as luzes
                    l.color = new Color(0.6f, 1f, 251f / 255f, 0.6f);
                }
            }

            ParticleSystem[] particleSystems = totemPiece.GetComponentsInChildren<ParticleSystem>(true);
            foreach (var ps in particleSystems)
            {
                if (ps != null)
                {
                    var main = ps.main;
                    // Only the alpha of the old start colour is kept; a zero alpha is replaced by
                    // 0.6 so particles do not turn invisible.
                    Color oldColor = main.startColor.color;
                    // Converte as partículas para o tom de Cyan Clara
                    main.startColor = new Color(124f / 255f, 1f, 251f / 255f, oldColor.a > 0 ? oldColor.a : 0.6f);
                }
            }

            // 2. Adiciona o componente customizado do Wolfborn
            totemPiece.AddComponent<WolfbornTotem>();

            // 3. Adiciona a categoria customizada "Wolfborn"
            PieceManager.Instance.AddPieceCategory("Wolfborn");

            // 4. Modifica o componente Piece nativo do prefab para se alinhar à categoria customizada
            Piece pieceComponent = totemPiece.GetComponent<Piece>();
            // The same name, category and icon are also given in PieceConfig below; both are set
            // so the prefab component and the registered piece agree.
            if (pieceComponent != null)
            {
                pieceComponent.m_name = "$wb_totem_name";
                pieceComponent.m_description = "$wb_totem_description";
                pieceComponent.m_enabled = true;
                pieceComponent.m_craftingStation = null;
                pieceComponent.m_allowedInDungeons = true;
                // The category must be added first, or there would be no id to cast here.
                pieceComponent.m_category = (Piece.PieceCategory)PieceManager.Instance.GetPieceCategory("Wolfborn");
                if (totemIcon != null)
                {
                    pieceComponent.m_icon = totemIcon;
                }
            }

            // 5. Registra a peça configurando manualmente o piece table Hammer
            var pieceConfig = new PieceConfig
            {
                Name = "$wb_totem_name",
                Description = "$wb_totem_description",
                PieceTable = "Hammer",
                Category = "Wolfborn",
                CraftingStation = "",
                Icon = totemIcon,
                Requirements = new []
                {
                    new RequirementConfig("Wood", 3, 0, true),
                    new RequirementConfig("FreezeGland", 1, 0, true)
                }
            };

            // The second argument is false because the prefab is a Jotunn clone rather than a
            // bundle asset.
            var customPiece = new CustomPiece(totemPiece, false, pieceConfig);
            if (totemIcon != null)
            {
                // Reapplied after construction so the icon is kept on the wrapped Piece whatever
                // the config step did with it.
                customPiece.Piece.m_icon = totemIcon;
            }
            PieceManager.Instance.AddPiece(customPiece);

            Jotunn.Logger.LogInfo("[Wolfborn] 'Wolfborn Totem' configurado com sucesso!");
        }
    }
}
