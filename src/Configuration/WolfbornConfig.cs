/*
 * Binds the mod's two admin-only BepInEx settings and exposes them as boolean reads: an enable
 * switch that defaults to true and a debug switch that defaults to false.
 */
using BepInEx.Configuration;

namespace Wolfborn.Configuration
{
    public static class WolfbornConfig
    {
        public static ConfigEntry<bool> ModEnabled { get; private set; }

        public static ConfigEntry<bool> DebugMode { get; private set; }

        /// <summary>
        /// Both flags read false until Init has bound their entries, so a caller that checks early
        /// sees the mod as disabled instead of getting a null.
        /// </summary>
        public static bool IsModEnabled => ModEnabled != null && ModEnabled.Value;
        public static bool IsDebugMode => DebugMode != null && DebugMode.Value;

        public static void Init(ConfigFile config)
        {
            // Bind all configuration entries to our properties
            ModEnabled = config.Bind("1 - General", "EnableMod", true, new ConfigDescription("$wb_config_mod_enabled_desc", null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));

            DebugMode = config.Bind("1 - General", "EnableDebug", false, new ConfigDescription("$wb_config_debug_mode_desc", null,
                new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }
    }
}
