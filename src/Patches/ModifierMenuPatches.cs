/*
 * Adds a Stage Mode toggle to a player's modifier list in the difficulty select menu. When the
 * modifier is on for that player's profile, it also adds the modifier's name to the Modifiers
 * summary card on the main menu. Both postfixes read the menu's private fields by reflection and
 * find the player through the menu's player index. A missing field or player makes them return
 * without changing anything. The toggle's callback writes straight into the shared modifier state,
 * which the gameplay patches read later when players are created.
 */
using System;
using HarmonyLib;
using UnityEngine;
using YARG.Core.Game;
using YARG.Localization;
using YARG.Menu.DifficultySelect;
using YARG.Menu.Navigation;
using YARG.Player;
using TMPro;

namespace YargStageMode.Patches;

[HarmonyPatch(typeof(DifficultySelectMenu))]
internal static class ModifierMenuPatches
{
    /// <summary>
    /// These fields are looked up once when the type loads; a null FieldInfo means the field was
    /// not found, and it turns off the patch that needs it.
    /// </summary>
    private static readonly System.Reflection.FieldInfo? ContainerField =
        AccessTools.Field(typeof(DifficultySelectMenu), "_container");

    private static readonly System.Reflection.FieldInfo? NavGroupField =
        AccessTools.Field(typeof(DifficultySelectMenu), "_navGroup");

    private static readonly System.Reflection.FieldInfo? ModifierItemPrefabField =
        AccessTools.Field(typeof(DifficultySelectMenu), "_modifierItemPrefab");

    private static readonly System.Reflection.FieldInfo? PlayerIndexField =
        AccessTools.Field(typeof(DifficultySelectMenu), "_playerIndex");

    private static readonly System.Reflection.FieldInfo? NavGroupItemsField =
        AccessTools.Field(typeof(NavigationGroup), "_navigatables");

    private static readonly System.Reflection.FieldInfo? DifficultyItemHeaderField =
        AccessTools.Field(typeof(DifficultyItem), "_header");

    private static readonly System.Reflection.FieldInfo? DifficultyItemBodyField =
        AccessTools.Field(typeof(DifficultyItem), "_body");

    /// <summary>
    /// Returns null when the index field is missing, the player list is null, or the stored index
    /// is out of range, for example index 2 with two players.
    /// </summary>
    private static YargPlayer? GetCurrentPlayer(DifficultySelectMenu menu)
    {
        if (PlayerIndexField == null) return null;
        int index = (int)PlayerIndexField.GetValue(menu);
        var players = PlayerContainer.Players;
        return players != null && index >= 0 && index < players.Count ? players[index] : null;
    }

    [HarmonyPatch("CreateModifierMenu")]
    [HarmonyPostfix]
    private static void CreateModifierMenu_Postfix(DifficultySelectMenu __instance)
    {
        try
        {
            var state = Plugin.ModifierState;
            if (state == null) return;

            var profile = GetCurrentPlayer(__instance)?.Profile;
            if (profile == null) return;

            var container = ContainerField?.GetValue(__instance) as Transform;
            var navGroup = NavGroupField?.GetValue(__instance) as NavigationGroup;
            var prefab = ModifierItemPrefabField?.GetValue(__instance) as ModifierItem;
            if (container == null || navGroup == null || prefab == null)
                return;

            // The new item goes just before the container's last child. With 5 children it lands
            // at index 4 and the old last entry stays at the end; with no children the index is 0.
            int insertIndex = Math.Max(0, container.childCount - 1);
            NavigatableBehaviour? lastNavigatable = null;
            // The last navigatable is captured before the new item is added, so that it can be
            // moved behind the new item.
            if (NavGroupItemsField?.GetValue(navGroup) is System.Collections.Generic.List<NavigatableBehaviour> items &&
                items.Count > 0)
            {
                lastNavigatable = items[^1];
            }

            var newItem = UnityEngine.Object.Instantiate(prefab, container);
            var profileId = profile.Id;
            bool isActive = state.IsEnabledForProfile(profileId);

            // The callback captures the profile id rather than the player, so each toggle updates
            // that profile's entry in the state, which writes the config value only when the set
            // changes.
            newItem.Initialize(
                StageModeModifierState.ModifierDisplayName,
                isActive,
                active => state.SetEnabledForProfile(profileId, active));

            newItem.transform.SetSiblingIndex(insertIndex);

            // Removing and re-adding the last entry keeps navigation order in step with the visual
            // order, with the new toggle second to last.
            if (lastNavigatable != null)
            {
                navGroup.RemoveNavigatable(lastNavigatable);
                navGroup.AddNavigatable(newItem);
                navGroup.AddNavigatable(lastNavigatable);
            }
            else
            {
                navGroup.AddNavigatable(newItem);
            }

            // The selection is reset to the first item after the group's contents changed.
            navGroup.SelectFirst();
        }
        catch (Exception e)
        {
            Plugin.Log?.LogError($"Failed to inject Stage Mode into Modifiers menu: {e}");
        }
    }

    [HarmonyPatch("CreateMainMenu")]
    [HarmonyPostfix]
    private static void CreateMainMenu_Postfix(DifficultySelectMenu __instance)
    {
        try
        {
            var state = Plugin.ModifierState;
            if (state == null) return;

            var profile = GetCurrentPlayer(__instance)?.Profile;
            if (profile == null || !state.IsEnabledForProfile(profile.Id))
                return;

            var container = ContainerField?.GetValue(__instance) as Transform;
            if (container == null || DifficultyItemHeaderField == null || DifficultyItemBodyField == null)
                return;

            // The summary card is found by matching its header text against this localized header,
            // so both must come from the same localized string.
            string modifiersHeader = Localize.Key("Menu.DifficultySelect", "Modifiers");
            string defaultNone = Localize.ToLocalizedName(Modifier.None);

            for (int i = 0; i < container.childCount; i++)
            {
                var difficultyItem = container.GetChild(i).GetComponent<DifficultyItem>();
                if (difficultyItem == null) continue;

                var header = DifficultyItemHeaderField.GetValue(difficultyItem) as TextMeshProUGUI;
                var body = DifficultyItemBodyField.GetValue(difficultyItem) as TextMeshProUGUI;
                if (header == null || body == null) continue;
                if (!string.Equals(header.text, modifiersHeader, StringComparison.Ordinal))
                    continue;

                string current = body.text?.Trim() ?? string.Empty;
                // An empty body, or one showing the localized name for no modifier, is replaced
                // outright. Otherwise the name is added on a new line unless it is already there,
                // so repeated calls do not duplicate it.
                if (string.IsNullOrEmpty(current) || string.Equals(current, defaultNone, StringComparison.Ordinal))
                {
                    body.text = StageModeModifierState.ModifierDisplayName;
                }
                else if (!current.Contains(StageModeModifierState.ModifierDisplayName, StringComparison.Ordinal))
                {
                    body.text = current + "\n" + StageModeModifierState.ModifierDisplayName;
                }

                // Only the first card with the Modifiers header is updated.
                break;
            }
        }
        catch (Exception e)
        {
            Plugin.Log?.LogError($"Failed to update Modifiers summary card for Stage Mode: {e}");
        }
    }
}
