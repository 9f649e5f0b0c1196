/*
 * Harmony hooks on the gameplay manager switch the stage mix on or off once the players are
 * created, and put normal volumes back before the manager is destroyed. While the mix is active,
 * they also replace each stem's volume setting with its stage volume. The hooks reach shared state
 * only through the plugin's static ModifierState and Mix properties.
 */
using System;
using HarmonyLib;
using YARG.Core.Audio;
using YARG.Gameplay;

namespace YargStageMode.Patches;

[HarmonyPatch(typeof(GameManager))]
internal static class GameplayPatches
{
    [HarmonyPatch("CreatePlayers")]
    [HarmonyPostfix]
    private static void CreatePlayers_Postfix(GameManager __instance)
    {
        try
        {
            var state = Plugin.ModifierState;
            // A null state means the plugin's Awake has not run yet, so nothing is changed.
            if (state == null) return;

            bool enabled = state.IsEnabledForAnyPlayer(__instance.YargPlayers);
            // Deactivating here keeps an earlier song's stage mix from carrying over when no
            // current player has the modifier on.
            if (enabled)
                Plugin.ActivateStageMode();
            else
                Plugin.DeactivateStageMode();
        }
        catch (Exception e)
        {
            Plugin.Log?.LogError($"Error applying Stage Mode in CreatePlayers_Postfix: {e}");
        }
    }

    [HarmonyPatch("OnDestroy")]
    [HarmonyPrefix]
    private static void OnDestroy_Prefix()
    {
        try
        {
            Plugin.DeactivateStageMode();
        }
        catch (Exception e)
        {
            Plugin.Log?.LogError($"Error restoring volumes on GameManager destroy: {e}");
        }
    }
}

[HarmonyPatch(typeof(GameManager.StemState))]
internal static class StemStatePatches
{
    private static readonly System.Reflection.FieldInfo? StemField =
        AccessTools.Field(typeof(GameManager.StemState), "_stem");

    [HarmonyPatch("GetVolumeSetting")]
    [HarmonyPostfix]
    private static void GetVolumeSetting_Postfix(GameManager.StemState __instance, ref double __result)
    {
        try
        {
            var mix = Plugin.Mix;
            if (mix == null || !mix.IsActive || StemField == null)
                return;

            // The private stem field is read by reflection to learn which stem this state belongs
            // to; a stem the mix does not hold leaves the game's own result in place.
            var stem = (SongStem)StemField.GetValue(__instance);
            if (mix.TryGetVolume(stem, out var volume))
                __result = volume;
        }
        catch (Exception e)
        {
            Plugin.Log?.LogError($"Error overriding StemState.GetVolumeSetting for Stage Mode: {e}");
        }
    }
}
