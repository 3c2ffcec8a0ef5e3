/*
 * Harmony patches on Character, Tameable, EnemyHud and BaseAI that change behavior for objects
 * carrying a WolfbornCompanion and leave all other characters on vanilla paths. Initialized
 * companions get a custom hover name, an icon above their enemy HUD bar, level, XP, HP and damage
 * info in the tame hover text, extra max health, and their visuals reapplied after SetLevel. A
 * lethal hit on a tamed companion, or its death, is turned into an unconscious state, except after
 * a butcher-knife hit, which sets isBeingSacrificed so that the real death goes through.
 * Companions that attack have their damage scaled by damageMultiplier and earn XP on hits that
 * reach the target's current health. While unconscious they deal no damage and AI target checks
 * treat them as unseen.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using Jotunn.Utils;
using Wolfborn.Utils;

namespace Wolfborn
{
    /// <summary>
    /// With no target on the class attribute, Harmony uses the attributes on each method to decide
    /// what gets patched.
    /// </summary>
    [HarmonyPatch]
    public static class WolfbornProtectionPatches
    {
        // FRIENDLY UI HOVER TEXT MODIFICATION (Keeps custom Wolfborn colors and bilingual formatting)
        [HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
        [HarmonyPostfix]
        private static void ModifyHoverName(Character __instance, ref string __result)
        {
            if (__instance == null) return;

            WolfbornCompanion wolfborn = __instance.GetComponent<WolfbornCompanion>();
            // Non-companions keep the vanilla hover name. A companion with a name from
            // Tameable.GetText shows that name; otherwise it shows the localized default name in
            // gold.
            if (wolfborn != null && wolfborn.m_initialized)
            {
                Tameable tameable = __instance.GetComponent<Tameable>();
                string customName = (tameable != null) ? tameable.GetText() : string.Empty;

                if (!string.IsNullOrEmpty(customName))
                {
                    __result = customName;
                }
                else
                {
                    // Localize replaces the $wb_default_name token and leaves the surrounding
                    // color tags in place.
                    __result = Localization.instance.Localize("<color=#FFD700>$wb_default_name</color>");
                }
            }
        }

        // SAFE VISUAL MARKER COMPONENT ON PLAYER HUD (Wrapped in Vulkan check)
        private static readonly AccessTools.FieldRef<EnemyHud, IDictionary> m_hudsRef = AccessTools.FieldRefAccess<EnemyHud, IDictionary>("m_huds");

        /// <summary>
        /// HudData is a nested type of EnemyHud, so it is looked up by reflection, including
        /// non-public members. The field accessors are built once when the class is initialized.
        /// </summary>
        private static readonly Type hudDataType = typeof(EnemyHud).GetNestedType("HudData", BindingFlags.Public | BindingFlags.NonPublic);
        /// <summary>
        /// The accessors take object because the HudData type cannot be named at compile time. Each
        /// entry's value is passed to them as it is.
        /// </summary>
        private static readonly AccessTools.FieldRef<object, GameObject> m_guiRef = AccessTools.FieldRefAccess<object, GameObject>(AccessTools.Field(hudDataType, "m_gui"));
        private static readonly AccessTools.FieldRef<object, GuiBar> m_healthFastRef = AccessTools.FieldRefAccess<object, GuiBar>(AccessTools.Field(hudDataType, "m_healthFast"));

        /// <summary>
        /// As a postfix, this runs after the vanilla code has updated its HUDs, so the health bar
        /// positions read below are current for this update.
        /// </summary>
        [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
        [HarmonyPostfix]
        private static void UpdateWolfbornHudIcons(EnemyHud __instance)
        {
            // * PROTEÇÃO: Desativa a injeção do HUD no Vulkan.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Vulkan) return;

            if (__instance == null) return;

            WolfbornAssetManager.EnsureLoaded();

            // The icon is 20x20 and sits 14 units left of the computed bar edge and 34 units above
            // the bar.
            float sizeSquare = 20f;
            float extraLeftOffset = -14f;
            float extraUpOffset = 34f;

            // m_huds is read as a non-generic IDictionary, so each entry is a DictionaryEntry
            // whose key is the Character and whose value is its HudData.
            IDictionary hudsDict = m_hudsRef(__instance);
            if (hudsDict == null) return;

            foreach (DictionaryEntry entry in hudsDict)
            {
                Character c = entry.Key as Character;
                object hudData = entry.Value;

                if (c == null || hudData == null) continue;

                GameObject hudGUI = m_guiRef(hudData);
                GuiBar fastBar = m_healthFastRef(hudData);

                if (hudGUI == null) continue;

                // The icon is created once per HUD and found by this exact name on later updates.
                // Renaming it in one place without the other would create a new icon on every
                // update.
                Transform existingIcon = hudGUI.transform.Find("WolfbornHUDIcon");
                WolfbornCompanion wolfborn = c.GetComponent<WolfbornCompanion>();

                if (wolfborn != null && wolfborn.m_initialized)
                {
                    Image iconImage = null;

                    if (existingIcon == null)
                    {
                        // Passing false to SetParent keeps the new object's local values, so the
                        // size and local position set below are relative to the HUD.
                        GameObject go = new GameObject("WolfbornHUDIcon", typeof(RectTransform), typeof(Image));
                        go.transform.SetParent(hudGUI.transform, false);

                        iconImage = go.GetComponent<Image>();
                        iconImage.preserveAspect = true;
                        existingIcon = go.transform;
                    }
                    else
                    {
                        iconImage = existingIcon.GetComponent<Image>();
                    }

                    RectTransform iconRT = existingIcon.GetComponent<RectTransform>();
                    iconRT.sizeDelta = new Vector2(sizeSquare, sizeSquare);

                    if (iconImage != null && WolfbornAssetManager.WolfIconSprite != null)
                    {
                        iconImage.sprite = WolfbornAssetManager.WolfIconSprite;
                        iconImage.color = Color.white;
                    }

                    Vector3 originalBarPos = Vector3.zero;
                    // This half-width of 40 is used when there is no fast health bar or when its
                    // rect width is zero or less.
                    float barMarginForCenterCalc = 40f;

                    if (fastBar != null)
                    {
                        originalBarPos = fastBar.transform.localPosition;
                        RectTransform barRT = fastBar.GetComponent<RectTransform>();
                        if (barRT != null)
                        {
                            float currentWidth = barRT.rect.width;
                            if (currentWidth > 0)
                            {
                                barMarginForCenterCalc = currentWidth / 2f;
                            }
                        }
                    }

                    // For example, a bar at x=0 with width 100 gives a margin of 50, so x = 0 - 50
                    // - 14 = -64 and y = bar y + 34.
                    float targetXLocal = originalBarPos.x - barMarginForCenterCalc + extraLeftOffset;
                    float targetYLocal = originalBarPos.y + extraUpOffset;

                    iconRT.localPosition = new Vector3(targetXLocal, targetYLocal, originalBarPos.z);
                    existingIcon.gameObject.SetActive(true);
                }
                else
                {
                    // For characters without an initialized companion, an existing icon is hidden
                    // rather than destroyed, so the same object can be shown again later.
                    if (existingIcon != null)
                    {
                        existingIcon.gameObject.SetActive(false);
                    }
                }
            }
        }

        // TOOLTIP CUSTOM INFO HOOK (Shows Level, XP, HP, Damage Multipliers)
        [HarmonyPatch(typeof(Tameable), "GetHoverText")]
        [HarmonyPostfix]
        private static void RenderHoverUI(Tameable __instance, ref string __result)
        {
            // Text is only appended to the vanilla hover text, never replaced.
            if (__instance == null) return;

            WolfbornCompanion wolfborn = __instance.GetComponent<WolfbornCompanion>();
            if (wolfborn != null && wolfborn.m_initialized)
            {
                // An unconscious wolf shows only the countdown, rounded up (4.2 seconds shows as
                // 5s), and returns before the stats are added.
                if (wolfborn.isUnconscious)
                {
                    int remainingSeconds = Mathf.CeilToInt(wolfborn.unconsciousTimer);
                    string stateText = Localization.instance.Localize("$wb_status_unconscious");
                    __result += $"\n<color=red><b>[ {stateText} ] ({remainingSeconds}s)</b></color>";
                    return;
                }

                if (__instance.IsTamed())
                {
                    var character = __instance.GetComponent<Character>();
                    float hp = Mathf.Ceil(character.GetHealth());
                    float maxHp = Mathf.Ceil(character.GetMaxHealth());

                    // The multiplier becomes a percentage bonus. For example, 1.25 gives 25, shown
                    // as "+25%", while 1.0 or below shows the localized base text.
                    int damageBonusPercent = Mathf.RoundToInt((wolfborn.damageMultiplier - 1.0f) * 100f);
                    string localizedBase = Localization.instance.Localize("$wb_damage_base");
                    string damageBonusText = damageBonusPercent > 0 ? $"+{damageBonusPercent}%" : localizedBase;

                    // Level 10 or higher counts as max level. It uses the gold max-level text and
                    // leaves out the XP line.
                    bool isMaxLevel = wolfborn.wolfLevel >= 10;
                    string levelText = isMaxLevel
                        ? string.Format(Localization.instance.Localize("$wb_level_max"), wolfborn.wolfLevel)
                        : string.Format(Localization.instance.Localize("$wb_level"), wolfborn.wolfLevel);

                    string levelColor = isMaxLevel ? "<color=#FFD700><b>" + levelText + "</b></color>" : "<color=yellow><b>" + levelText + "</b></color>";

                    // F0 prints XP with no decimals, for example 37/100.
                    string xpText = isMaxLevel ? "" : string.Format("\n<color=orange>XP:</color> {0:F0}/{1:F0}", wolfborn.currentXP, wolfborn.xpToNextLevel);
                    string localizedBonusDamage = Localization.instance.Localize("$wb_label_bonus_damage");

                    __result += "\n" + levelColor + xpText + string.Format("\n<color=green>HP:</color> {0}/{1}", hp, maxHp)
                        + "\n<color=red>" + localizedBonusDamage + ":</color> " + damageBonusText;
                }
            }
        }

        // STAT SCALING AND STATS APPLICATION Hook (Scales size as he levels up)
        [HarmonyPatch(typeof(Character), "SetLevel")]
        [HarmonyPostfix]
        private static void UpdateCompanionScale(Character __instance)
        {
            // Because of the ?. operator, a null instance gives a null companion and nothing
            // happens.
            WolfbornCompanion wolfborn = __instance?.GetComponent<WolfbornCompanion>();
            if (wolfborn != null && wolfborn.m_initialized)
            {
                wolfborn.ApplyVisuals();
            }
        }

        // KNOCKOUT CAPTURE Hook: Prevents total destruction
        [HarmonyPatch(typeof(Character), "OnDeath")]
        [HarmonyPrefix]
        private static bool PreventDeath(Character __instance)
        {
            // Returning false skips the vanilla OnDeath. Null, untamed and non-companion
            // characters always die normally.
            if (__instance == null) return true;
            if (!__instance.IsTamed()) return true;

            WolfbornCompanion wolfborn = __instance.GetComponent<WolfbornCompanion>();
            if (wolfborn != null && wolfborn.m_initialized)
            {
                // isBeingSacrificed is set by HandleDamage on a butcher-knife hit, and it is the
                // only way a tamed, initialized companion reaches the real OnDeath.
                if (wolfborn.isBeingSacrificed)
                {
                    return true; // Allow real death
                }

                // The check avoids calling SetUnconscious again when the wolf is already down, but
                // vanilla death is blocked either way.
                if (!wolfborn.isUnconscious)
                {
                    wolfborn.SetUnconscious();
                }
                return false; // Prevent destruction entirely
            }

            return true;
        }

        // COMBAT INVINCIBILITY AND BUTCHER KNIFE CAPTURE Hook
        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPrefix]
        private static bool HandleDamage(Character __instance, HitData hit)
        {
            // Returning false cancels the vanilla Damage call entirely, so no part of the hit is
            // applied.
            if (__instance == null || hit == null) return true;

            // 1. If an attacker is a companion (damageMultiplier), unconscious ones cannot attack!
            Character attacker = hit.GetAttacker();
            if (attacker != null)
            {
                WolfbornCompanion companion = attacker.GetComponent<WolfbornCompanion>();
                if (companion != null && companion.m_initialized)
                {
                    // An unconscious companion's attack is dropped before any scaling happens.
                    if (companion.isUnconscious) return false;
                    // Modify scales every damage type by the multiplier. For example, 20 damage
                    // with a multiplier of 1.5 becomes 30.
                    hit.m_damage.Modify(companion.damageMultiplier);

                    // XP GOVERNING
                    if (hit.GetTotalDamage() >= __instance.GetHealth())
                    {
                        // The already-scaled total is compared with the target's current health.
                        // Each hit that passes adds 15 XP, whatever the target is.
                        companion.AddXP(15f);
                    }
                }
            }

            // 2. If the target is a companion Wolfborn being targeted
            WolfbornCompanion wolfborn = __instance.GetComponent<WolfbornCompanion>();

            if (wolfborn != null && wolfborn.m_initialized)
            {
                // A wolf that carries the component but is not tamed takes damage the vanilla way,
                // including death.
                if (!__instance.IsTamed()) return true;

                // Intercepts and flags the Butcher Knife strike for an actual, permanent sacrifice
                if (IsButcherKnife(hit))
                {
                    wolfborn.isBeingSacrificed = true;
                    // The flag is set before vanilla Damage runs, so that when OnDeath follows,
                    // PreventDeath lets it through.
                    return true; // Lets death proceed to permanent destruction
                }

                // If currently unconscious or still invincible after waking up, negate damage
                if (wolfborn.isUnconscious || wolfborn.postWakeInvincibleTimer > 0f)
                {
                    // This covers both the knockout itself and the grace period after waking,
                    // while postWakeInvincibleTimer is above zero.
                    return false;
                }

                // KNOCKOUT: If a normal attack or animal strike kills the wolf, FLATTEN THE DAMAGE (return false)
                if (hit.GetTotalDamage() >= __instance.GetHealth())
                {
                    // The raw total is compared with health. For example, 30 damage against 25 HP
                    // knocks the wolf out and none of the damage is applied.
                    wolfborn.SetUnconscious();
                    return false; // Intercepts the health drop, preventing network destruction
                }
            }

            return true;
        }

        /// <summary>
        /// A hit counts as a butcher knife only when a player's current weapon has a shared name
        /// that, lowercased, contains one of the listed substrings.
        /// </summary>
        private static bool IsButcherKnife(HitData hit)
        {
            if (hit == null) return false;
            Character attacker = hit.GetAttacker();
            if (attacker != null && attacker.IsPlayer())
            {
                // If the attacker is not a Player instance, the cast gives null and the method
                // returns false.
                ItemDrop.ItemData weapon = (attacker as Player)?.GetCurrentWeapon();
                if (weapon != null && weapon.m_shared != null)
                {
                    string wpName = weapon.m_shared.m_name.ToLower();
                    if (wpName.Contains("butcher") || wpName.Contains("açougueiro") || wpName.Contains("knife_butcher"))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // APPLY BONUS MAX HEALTH HOOK
        [HarmonyPatch(typeof(Character), nameof(Character.GetMaxHealth))]
        [HarmonyPostfix]
        private static void ApplyBonusMaxHealth(Character __instance, ref float __result)
        {
            WolfbornCompanion wolfborn = __instance?.GetComponent<WolfbornCompanion>();
            if (wolfborn != null && wolfborn.m_initialized)
            {
                // The bonus is added on every GetMaxHealth call and is never stored, so changing
                // extraMaxHp takes effect immediately.
                __result += wolfborn.extraMaxHp;
            }
        }

        // AI AGGRO hostile detection: ignores unconscious wolfborn
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.CanSeeTarget), new Type[] { typeof(Character) })]
        [HarmonyPostfix]
        private static void IgnoreUnconsciousTarget(BaseAI __instance, Character target, ref bool __result)
        {
            // Unlike the other patches, this one does not check m_initialized. Any
            // WolfbornCompanion with isUnconscious set is reported as not visible.
            WolfbornCompanion wolfborn = target?.GetComponent<WolfbornCompanion>();
            if (wolfborn != null && wolfborn.isUnconscious)
            {
                __result = false;
            }
        }
    }
}
