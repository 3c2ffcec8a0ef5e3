/*
 * Adds every embedded .json resource to Jotunn's localization as a translation. The language is
 * named after the last dot-separated part of the resource name, with the extension removed.
 */
using System;
using System.IO;
using System.Reflection;
using Jotunn.Managers;

namespace Wolfborn.Utils
{
    public static class WolfbornLocalizationManager
    {
        public static void LoadEmbeddedLocalizations()
        {
            Assembly currentAssembly = Assembly.GetExecutingAssembly();
            string[] resourceNames = currentAssembly.GetManifestResourceNames();

            foreach (string resourceName in resourceNames)
            {
                if (resourceName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                {
                    using (Stream stream = currentAssembly.GetManifestResourceStream(resourceName))
                    {
                        // A resource stream that can't be opened is skipped, and the loop moves on
                        // to the next resource.
                        if (stream == null) continue;
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            string jsonContent = reader.ReadToEnd();
                            string cleanedFileName = Path.GetFileNameWithoutExtension(resourceName);
                            
                            // For example, "Wolfborn.Translations.English.json" becomes
                            // "Wolfborn.Translations.English" and then "English". A name with no
                            // dot is used whole, and any .json resource is treated this way.
                            string languageName = cleanedFileName.Contains(".") 
                                ? cleanedFileName.Substring(cleanedFileName.LastIndexOf('.') + 1) 
                                : cleanedFileName;
                            
                            LocalizationManager.Instance.GetLocalization().AddJsonFile(languageName, jsonContent);

                            Jotunn.Logger.LogInfo($"[Wolfborn] Embedded translation '{languageName}' loaded successfully!");
                        }
                    }
                }
            }
        }
    }
}
