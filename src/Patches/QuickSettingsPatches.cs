using System;
using HarmonyLib;
using YARG.Menu.Pause;

namespace YargStageMode.Patches;

[HarmonyPatch(typeof(QuickSettingsMenu))]
internal static class QuickSettingsPatches
{
    /// <summary>
    /// While Stage Mode is active, each per-stem setting the pause menu asks for becomes its stage
    /// setting, so both the label and the slider are the stage ones.
    /// </summary>
    [HarmonyPatch("AddSetting")]
    [HarmonyPrefix]
    private static void AddSetting_Prefix(ref string settingName)
    {
        try
        {
            settingName = StageModeMix.MapQuickSettingName(settingName, Plugin.Mix?.IsActive == true);
        }
        catch (Exception e)
        {
            Plugin.Log?.LogError($"Error mapping quick setting '{settingName}' for Stage Mode: {e}");
        }
    }
}
