/*
 * Loads two icon sprites from PNG files embedded in the mod assembly and releases them again.
 * EnsureLoaded fills only the sprites that are still null, so a repeated call retries just the one
 * that failed. Each loader finds its resource by a suffix of its name and reads it whole. It
 * decodes the bytes through ImageConversion.LoadImage, found by reflection, and wraps the texture
 * in a centred sprite. Unload destroys both textures and sprites and clears the properties, so a
 * later EnsureLoaded rebuilds them.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace Wolfborn.Utils
{
    public static class WolfbornAssetManager
    {
        public static Sprite WolfIconSprite { get; private set; }
        public static Sprite TotemIconSprite { get; private set; }

        public static void EnsureLoaded()
        {
            // When Unity runs without a graphics device, no texture can be built, so loading is
            // skipped and both sprites stay null.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) return;

            if (WolfIconSprite == null)
            {
                LoadCustomIcon();
            }
            if (TotemIconSprite == null)
            {
                LoadTotemIcon();
            }
        }

        /// <summary>
        /// This only delegates to EnsureLoaded and reads no asset bundle.
        /// </summary>
        public static void LoadAssetBundle()
        {
            EnsureLoaded();
        }

        private static void LoadCustomIcon()
        {
            Assembly currentAssembly = Assembly.GetExecutingAssembly();
            string[] resourceNames = currentAssembly.GetManifestResourceNames();
            string foundResource = null;
            foreach (string name in resourceNames)
            {
                // The first resource whose name ends with the file name wins, ignoring case.
                // Manifest names carry the namespace and folder as a dotted prefix.
                if (name.EndsWith("wolf_icon.png", StringComparison.OrdinalIgnoreCase))
                {
                    foundResource = name;
                    break;
                }
            }

            if (string.IsNullOrEmpty(foundResource))
            {
                Jotunn.Logger.LogError("[Wolfborn] O ficheiro 'wolf_icon.png' não foi encontrado nos Recursos Embutidos (Embedded Resources).");
                return;
            }

            using (Stream stream = currentAssembly.GetManifestResourceStream(foundResource))
            {
                if (stream == null) return;
                // The buffer is sized from the stream length and filled by a single Read call.
                byte[] buffer = new byte[stream.Length];
                stream.Read(buffer, 0, buffer.Length);

            // The 2x2 size is only a starting size, because LoadImage resizes the texture to the
            // PNG's own dimensions.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            
            if (LoadImageToTexture(texture, buffer))
            {
                    texture.name = "wolf_icon_texture";
                    texture.filterMode = FilterMode.Bilinear;
                    texture.wrapMode = TextureWrapMode.Clamp;

                    // The rect covers the whole decoded image, with the pivot at the centre and
                    // 100 pixels per world unit.
                    WolfIconSprite = Sprite.Create(
                        texture, 
                        new Rect(0, 0, texture.width, texture.height), 
                        new Vector2(0.5f, 0.5f), 
                        100f);

                    Jotunn.Logger.LogInfo("[Wolfborn] Ícone 'wolf_icon.png' carregado com sucesso!");
                }
                else
                {
                    Jotunn.Logger.LogError("[Wolfborn] Falha ao converter os bytes de 'wolf_icon.png' em Texture2D.");
                }
            }
        }

        /// <summary>
        /// Follows the same steps as LoadCustomIcon, but for the totem PNG, and fills
        /// TotemIconSprite.
        /// </summary>
        private static void LoadTotemIcon()
        {
            Assembly currentAssembly = Assembly.GetExecutingAssembly();
            string[] resourceNames = currentAssembly.GetManifestResourceNames();
            string foundResource = null;
            foreach (string name in resourceNames)
            {
                if (name.EndsWith("WolfbornTotemIcon.png", StringComparison.OrdinalIgnoreCase))
                {
                    foundResource = name;
                    break;
                }
            }

            if (string.IsNullOrEmpty(foundResource))
            {
                Jotunn.Logger.LogError("[Wolfborn] O ficheiro 'WolfbornTotemIcon.png' não foi encontrado nos Recursos Embutidos (Embedded Resources).");
                return;
            }

            using (Stream stream = currentAssembly.GetManifestResourceStream(foundResource))
            {
                if (stream == null) return;
                byte[] buffer = new byte[stream.Length];
                stream.Read(buffer, 0, buffer.Length);

                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                
                if (LoadImageToTexture(texture, buffer))
                {
                    texture.name = "totem_icon_texture";
                    texture.filterMode = FilterMode.Bilinear;
                    texture.wrapMode = TextureWrapMode.Clamp;

                    TotemIconSprite = Sprite.Create(
                        texture, 
                        new Rect(0, 0, texture.width, texture.height), 
                        new Vector2(0.5f, 0.5f), 
                        100f);

                    Jotunn.Logger.LogInfo("[Wolfborn] Ícone 'WolfbornTotemIcon.png' carregado com sucesso!");
                }
                else
                {
                    Jotunn.Logger.LogError("[Wolfborn] Falha ao converter os bytes de 'WolfbornTotemIcon.png' em Texture2D.");
                }
            }
        }

        /// <summary>
        /// Looks for ImageConversion in the split module assembly first and then in UnityEngine, so
        /// either layout works. It returns false when the type or method is absent or the call
        /// throws, and logs only in the throwing case.
        /// </summary>
        private static bool LoadImageToTexture(Texture2D texture, byte[] buffer)
        {
            try
            {
                Type imageConversionType = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
                                        ?? Type.GetType("UnityEngine.ImageConversion, UnityEngine");
                if (imageConversionType != null)
                {
                    MethodInfo loadImageMethod = imageConversionType.GetMethod("LoadImage", new Type[] { typeof(Texture2D), typeof(byte[]) });
                    if (loadImageMethod != null)
                    {
                        return (bool)loadImageMethod.Invoke(null, new object[] { texture, buffer });
                    }
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogError($"[Wolfborn] Erro na conversão da imagem: {ex.Message}");
            }
            return false;
        }

        /// <summary>
        /// Each texture is destroyed on its own, because destroying a sprite leaves its texture in
        /// place.
        /// </summary>
        public static void Unload()
        {
            if (WolfIconSprite != null)
            {
                if (WolfIconSprite.texture != null)
                    UnityEngine.Object.Destroy(WolfIconSprite.texture);
                UnityEngine.Object.Destroy(WolfIconSprite);
                WolfIconSprite = null;
            }

            if (TotemIconSprite != null)
            {
                if (TotemIconSprite.texture != null)
                    UnityEngine.Object.Destroy(TotemIconSprite.texture);
                UnityEngine.Object.Destroy(TotemIconSprite);
                TotemIconSprite = null;
            }
        }
    }
}
