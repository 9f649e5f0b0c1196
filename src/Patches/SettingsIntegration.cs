/*
 * Builds one in-game volume setting per stage stem, inserts them as a Stage Mode section in the
 * Sound settings tab, and adds their display text to the localization map. Initialize must run
 * first: it fills the name-keyed dictionary that TryGetSetting reads, then does the tab insertion
 * and adds the localization keys. Both insertions reach private fields by reflection, and on
 * failure they log instead of throwing.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using YARG.Core.Audio;
using YARG.Localization;
using YARG.Settings;
using YARG.Settings.Metadata;
using YARG.Settings.Types;

namespace YargStageMode.Patches;

internal static class SettingsIntegration
{
    private static readonly System.Reflection.FieldInfo? MetadataTabSettingsField =
        AccessTools.Field(typeof(MetadataTab), "_settings");

    private static readonly System.Reflection.FieldInfo? LocalizationMapField =
        AccessTools.Field(typeof(LocalizationManager), "_localizationMap");

    /// <summary>
    /// Keyed by each stem's stage setting name with ordinal comparison. These are the same names
    /// the inserted FieldMetadata entries use.
    /// </summary>
    private static readonly Dictionary<string, VolumeSetting> VolumeSettings =
        new(StringComparer.Ordinal);

    public const string StageModeHeaderName = "StageMode";

    /// <summary>
    /// Set once the section exists in the tab, so later calls return without scanning the list
    /// again.
    /// </summary>
    private static bool _soundSectionInjected;

    public static void Initialize(StageModeMix mix, Action<SongStem, float> onVolumeChanged)
    {
        // Clearing first means a second Initialize replaces every setting instead of mixing new
        // and old entries.
        VolumeSettings.Clear();

        for (int i = 0; i < StageModeMix.Stems.Length; i++)
        {
            var definition = StageModeMix.Stems[i];
            float volume = mix.GetVolume(definition.Stem);

            // Each setting starts from the mix's current volume and passes changes on with its
            // stem. The definition is declared inside the loop, so each callback keeps its own
            // stem.
            VolumeSettings[definition.SettingName] = new VolumeSetting(
                volume,
                v => onVolumeChanged(definition.Stem, v));
        }

        EnsureInjectedIntoSoundTab();
        InjectLocalizationKeys();
    }

    public static bool TryGetSetting(string name, out VolumeSetting setting)
    {
        return VolumeSettings.TryGetValue(name, out setting!);
    }

    /// <summary>
    /// Registers the IEM volume sliders as their own section in Settings -> Sound, after the Volume section (no new top-level tab).
    /// </summary>
    public static void EnsureInjectedIntoSoundTab()
    {
        if (_soundSectionInjected)
            return;

        try
        {
            var tab = SettingsManager.GetTabByName("Sound") as MetadataTab;
            // When the tab or the field is not found, _soundSectionInjected stays false so a later call
            // can retry.
            if (tab == null || MetadataTabSettingsField == null)
                return;

            if (MetadataTabSettingsField.GetValue(tab) is not List<AbstractMetadata> settingsList)
                return;

            for (int i = 0; i < settingsList.Count; i++)
            {
                // A header already named StageMode means the section exists, so the flag is set
                // and nothing is inserted a second time.
                if (settingsList[i] is HeaderMetadata hm && hm.HeaderName == StageModeHeaderName)
                {
                    _soundSectionInjected = true;
                    return;
                }
            }

            // The insert position defaults to the end of the list and becomes the index of the
            // first header after the Volume header. For example, Volume at 0 and the next header
            // at 6 gives 6, which puts the block between them; with no Volume header the block is
            // appended.
            int insertIndex = settingsList.Count;
            bool sawVolumeHeader = false;
            for (int i = 0; i < settingsList.Count; i++)
            {
                if (settingsList[i] is not HeaderMetadata header)
                    continue;

                if (header.HeaderName == "Volume")
                {
                    sawVolumeHeader = true;
                    continue;
                }

                if (sawVolumeHeader)
                {
                    insertIndex = i;
                    break;
                }
            }

            // The block is one header followed by one field per stem, in the order of the Stems
            // table.
            var block = new List<AbstractMetadata> { new HeaderMetadata(StageModeHeaderName, false) };
            for (int i = 0; i < StageModeMix.Stems.Length; i++)
                block.Add(new FieldMetadata(StageModeMix.Stems[i].SettingName, true, false));

            settingsList.InsertRange(insertIndex, block);
            _soundSectionInjected = true;
            Plugin.Log?.LogInfo("Registered 'Stage Mode' IEM volume sliders in Settings -> Sound.");
        }
        catch (Exception e)
        {
            Plugin.Log?.LogError($"Failed to inject Stage Mode section into Sound settings tab: {e}");
        }
    }

    public static void InjectLocalizationKeys()
    {
        try
        {
            // The map is a static field, hence GetValue(null). Entries are set through the
            // indexer, so repeated calls overwrite existing keys instead of failing on duplicates.
            if (LocalizationMapField?.GetValue(null) is not Dictionary<string, string> localizationMap)
                return;

            localizationMap["Settings.Header.StageMode"] = "Stage Mode (IEM Mix)";
            localizationMap["Enum.Modifier.StageMode"] = StageModeModifierState.ModifierDisplayName;

            for (int i = 0; i < StageModeMix.Stems.Length; i++)
            {
                var definition = StageModeMix.Stems[i];
                // Keys follow the pattern Settings.Setting.<name>.Name, .PauseName and
                // .Description, where <name> is the stage setting name.
                localizationMap[$"Settings.Setting.{definition.SettingName}.Name"] = definition.DisplayName;
                localizationMap[$"Settings.Setting.{definition.SettingName}.PauseName"] = definition.PauseName;
                localizationMap[$"Settings.Setting.{definition.SettingName}.Description"] = definition.Description;
            }
        }
        catch (Exception e)
        {
            Plugin.Log?.LogError($"Failed to inject Stage Mode localization keys: {e}");
        }
    }
}
