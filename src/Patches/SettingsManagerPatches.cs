using System;
using HarmonyLib;
using YARG.Settings;
using YARG.Settings.Types;

namespace YargStageMode.Patches;

[HarmonyPatch(typeof(SettingsManager))]
internal static class SettingsManagerPatches
{
    /// <summary>
    /// The settings screen finds each field's setting by its name, and the stage sliders are no
    /// setting of the game's: their names are answered here, every other name is left to the game.
    /// </summary>
    [HarmonyPatch("GetSettingByName")]
    [HarmonyPrefix]
    private static bool GetSettingByName_Prefix(string name, ref VolumeSetting? __result)
    {
        try
        {
            if (!SettingsIntegration.TryGetSetting(name, out var setting))
                return true;

            __result = setting;
            return false;
        }
        catch (Exception e)
        {
            Plugin.Log?.LogError($"Error looking up Stage Mode setting '{name}': {e}");
            return true;
        }
    }

    /// <summary>The plug-in's config is saved whenever the game saves its settings.</summary>
    [HarmonyPatch("SaveSettings")]
    [HarmonyPostfix]
    private static void SaveSettings_Postfix()
    {
        Plugin.SavePluginConfig();
    }
}
