/*
 * Plugin entry point: builds the stage mix, binds one config entry per stem plus the list of
 * enabled profiles, creates the modifier state, registers the settings and applies the Harmony
 * patches. Volume changes from the config file and from the in-game sliders both go into the mix,
 * and they reach live audio only while Stage Mode is active. Activation sends the stored stage
 * volumes to the audio handler; deactivation sends the game's normal stem settings back.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using YARG.Core.Audio;
using YARG.Settings;
using YargStageMode.Patches;

namespace YargStageMode;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "com.yarg.stagemode";
    public const string PluginName = "YARG Stage Mode";
    public const string PluginVersion = "1.0.0";

    private static Plugin _instance = null!;

    internal static ManualLogSource Log { get; private set; } = null!;
    internal static StageModeModifierState ModifierState { get; private set; } = null!;
    internal static StageModeMix Mix { get; private set; } = null!;

    private Harmony? _harmony;
    private readonly Dictionary<SongStem, ConfigEntry<float>> _stemConfigs = new();
    private ConfigEntry<string>? _enabledProfilesConfig;

    private void Awake()
    {
        _instance = this;
        Log = Logger;
        // The mix must exist before binding, because each config value is written into it as its
        // entry is bound.
        Mix = new StageModeMix();

        BindConfiguration();

        // BindConfiguration creates the enabled-profiles entry, so it has to run before this line;
        // the state reads the saved profiles straight away.
        ModifierState = new StageModeModifierState(_enabledProfilesConfig!);
        SettingsIntegration.Initialize(Mix, OnStageVolumeChanged);

        _harmony = new Harmony(PluginGuid);
        _harmony.PatchAll(typeof(Plugin).Assembly);

        Logger.LogInfo($"{PluginName} v{PluginVersion} loaded.");
    }

    private void BindConfiguration()
    {
        for (int i = 0; i < StageModeMix.Stems.Length; i++)
        {
            var definition = StageModeMix.Stems[i];
            var entry = Config.Bind(
                "StageMix",
                definition.ConfigKey,
                definition.DefaultVolume,
                new ConfigDescription(
                    definition.Description + " Also controlled in YARG Settings -> Sound -> Stage Mode and Pause Quick Settings while Stage Mode is active.",
                    new AcceptableValueRange<float>(0f, 1f)));

            _stemConfigs[definition.Stem] = entry;
            // The saved config value replaces the stem's default. No live callback is passed, so
            // audio is not touched during load.
            Mix?.SetVolume(definition.Stem, entry.Value);

            // Changes to the config entry at runtime reach live audio only while the mix is
            // active.
            entry.SettingChanged += (_, _) =>
            {
                Mix?.SetVolume(definition.Stem, entry.Value, ApplyLiveStemVolume);
            };
        }

        _enabledProfilesConfig = Config.Bind(
            "State",
            "EnabledProfileIds",
            string.Empty,
            "Comma-separated YARG profile GUIDs that currently have the Stage Mode modifier toggled on.");
    }

    private void OnStageVolumeChanged(SongStem stem, float volume)
    {
        Mix?.SetVolume(stem, volume, ApplyLiveStemVolume);

        // The tolerance keeps the config entry from being rewritten when the slider value is
        // within 0.0001 of it. This also stops the entry's SettingChanged handler from firing for
        // an unchanged value.
        if (_stemConfigs.TryGetValue(stem, out var entry) && Math.Abs(entry.Value - volume) > 0.0001f)
            entry.Value = volume;
    }

    internal static void ActivateStageMode()
    {
        var mix = Mix;
        if (mix == null) return;

        mix.Activate(ApplyLiveStemVolume);
        Log?.LogInfo("Stage Mode active: switched instrument stems to IEM stage mix.");
    }

    internal static void DeactivateStageMode()
    {
        var mix = Mix;
        // Returning early when inactive means repeated calls, such as the destroy prefix followed
        // by this plugin's OnDestroy, do not reset the volumes twice.
        if (mix == null || !mix.IsActive) return;

        mix.Deactivate(GetNormalStemVolume, ApplyLiveStemVolume);
        Log?.LogInfo("Stage Mode deactivated: restored normal stem volumes.");
    }

    private static void ApplyLiveStemVolume(SongStem stem, double volume)
    {
        try
        {
            // A failure is logged as a warning and swallowed, so one stem's failure does not stop
            // the other stems in Activate or Deactivate.
            GlobalAudioHandler.SetVolumeSetting(stem, volume);
        }
        catch (Exception e)
        {
            Log?.LogWarning($"Failed to set {stem} volume to {volume:F2}: {e.Message}");
        }
    }

    internal static double GetNormalStemVolume(SongStem stem)
    {
        var settings = SettingsManager.Settings;
        // If settings are not loaded, every stem falls back to full volume, as does any stem not
        // listed below.
        if (settings == null)
            return 1.0;

        return stem switch
        {
            SongStem.Drums => settings.DrumsVolume.Value,
            SongStem.Bass => settings.BassVolume.Value,
            SongStem.Guitar => settings.GuitarVolume.Value,
            SongStem.Rhythm => settings.RhythmVolume.Value,
            SongStem.Keys => settings.KeysVolume.Value,
            SongStem.Vocals => settings.VocalsVolume.Value,
            SongStem.Song => settings.SongVolume.Value,
            SongStem.Crowd => settings.CrowdVolume.Value,
            _ => 1.0,
        };
    }

    internal static void SavePluginConfig()
    {
        try
        {
            _instance?.Config.Save();
        }
        catch (Exception e)
        {
            Log?.LogWarning($"Failed to save Stage Mode config: {e.Message}");
        }
    }

    private void OnDestroy()
    {
        DeactivateStageMode();
        _harmony?.UnpatchSelf();
    }
}
