/*
 * Holds a stage volume for each stem and switches live audio between these volumes and the game's
 * normal ones. A static table defines each stem's names, text and default volume, and two static
 * dictionaries index that table by normal and by stage setting name. Instance state (the per-stem
 * volumes and the active flag) is guarded by one lock, and audio callbacks always run after the
 * lock is released. The caller passes in the audio setter, so the mix itself never calls the audio
 * system.
 */
using System;
using System.Collections.Generic;
using YARG.Core.Audio;

namespace YargStageMode;

/// <summary>
/// One immutable row of the stem table: the stem, its config key, its stage and normal setting
/// names, its display and pause text, its description and its default volume.
/// </summary>
public sealed class StageStemDefinition
{
    public SongStem Stem { get; }
    public string ConfigKey { get; }
    public string SettingName { get; }
    public string NormalSettingName { get; }
    public string DisplayName { get; }
    public string PauseName { get; }
    public string Description { get; }
    public float DefaultVolume { get; }

    public StageStemDefinition(
        SongStem stem,
        string configKey,
        string settingName,
        string normalSettingName,
        string displayName,
        string pauseName,
        string description,
        float defaultVolume)
    {
        Stem = stem;
        ConfigKey = configKey;
        SettingName = settingName;
        NormalSettingName = normalSettingName;
        DisplayName = displayName;
        PauseName = pauseName;
        Description = description;
        DefaultVolume = defaultVolume;
    }
}

public sealed class StageModeMix
{
    /// <summary>
    /// Eight rows, one per stem. This order sets the order of the config entries, the settings
    /// sliders and the volume pushes.
    /// </summary>
    public static readonly StageStemDefinition[] Stems =
    {
        new StageStemDefinition(SongStem.Drums, "DrumsVolume", "StageModeDrumsVolume", "DrumsVolume", "Stage Drums Volume", "Stage Drums", "Drums volume while the Stage Mode modifier is active (drummer IEM default: 100%).", 1.00f),
        new StageStemDefinition(SongStem.Bass, "BassVolume", "StageModeBassVolume", "BassVolume", "Stage Bass Volume", "Stage Bass", "Bass volume while the Stage Mode modifier is active (drummer IEM default: 75%).", 0.75f),
        new StageStemDefinition(SongStem.Guitar, "GuitarVolume", "StageModeGuitarVolume", "GuitarVolume", "Stage Guitar Volume", "Stage Guitar", "Guitar volume while the Stage Mode modifier is active (drummer IEM default: 35%).", 0.35f),
        new StageStemDefinition(SongStem.Rhythm, "RhythmVolume", "StageModeRhythmVolume", "RhythmVolume", "Stage Rhythm Volume", "Stage Rhythm", "Rhythm guitar volume while the Stage Mode modifier is active (drummer IEM default: 35%).", 0.35f),
        new StageStemDefinition(SongStem.Keys, "KeysVolume", "StageModeKeysVolume", "KeysVolume", "Stage Keys Volume", "Stage Keys", "Keys volume while the Stage Mode modifier is active (drummer IEM default: 35%).", 0.35f),
        new StageStemDefinition(SongStem.Vocals, "VocalsVolume", "StageModeVocalsVolume", "VocalsVolume", "Stage Vocals Volume", "Stage Vocals", "Vocals volume while the Stage Mode modifier is active (drummer IEM default: 30%).", 0.30f),
        new StageStemDefinition(SongStem.Song, "SongVolume", "StageModeSongVolume", "SongVolume", "Stage Song Volume", "Stage Song", "Backing track / song stem volume while the Stage Mode modifier is active (default: 50%).", 0.50f),
        new StageStemDefinition(SongStem.Crowd, "CrowdVolume", "StageModeCrowdVolume", "CrowdVolume", "Stage Crowd Volume", "Stage Crowd", "Crowd ambience volume while the Stage Mode modifier is active (default: 15%).", 0.15f),
    };

    private static readonly Dictionary<string, StageStemDefinition> ByNormalSettingName =
        new(StringComparer.Ordinal);

    private static readonly Dictionary<string, StageStemDefinition> ByStageSettingName =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Both indexes are built once from the table with the indexer, so if a name repeated, the
    /// later row would win.
    /// </summary>
    static StageModeMix()
    {
        for (int i = 0; i < Stems.Length; i++)
        {
            var stem = Stems[i];
            ByNormalSettingName[stem.NormalSettingName] = stem;
            ByStageSettingName[stem.SettingName] = stem;
        }
    }

    private readonly object _lock = new();
    private readonly Dictionary<SongStem, float> _volumes = new();
    private bool _isActive;

    /// <summary>
    /// Every listed stem starts at its table default, so TryGetVolume succeeds for each of them
    /// before any config is applied.
    /// </summary>
    public StageModeMix()
    {
        for (int i = 0; i < Stems.Length; i++)
            _volumes[Stems[i].Stem] = Stems[i].DefaultVolume;
    }

    public bool IsActive
    {
        get
        {
            lock (_lock) return _isActive;
        }
    }

    public bool TryGetVolume(SongStem stem, out float volume)
    {
        lock (_lock)
            return _volumes.TryGetValue(stem, out volume);
    }

    public float GetVolume(SongStem stem)
    {
        // An unknown stem reports full volume, 1.
        lock (_lock)
            return _volumes.TryGetValue(stem, out var volume) ? volume : 1f;
    }

    public void SetVolume(SongStem stem, float volume, Action<SongStem, double>? applyLiveStemVolume = null)
    {
        // Out-of-range values are clamped before they are stored; for example, 1.3 is stored as 1
        // and -0.2 as 0.
        float clamped = Clamp01(volume);
        bool active;
        lock (_lock)
        {
            _volumes[stem] = clamped;
            // The active flag is read in the same locked step as the store, and the callback below
            // runs outside the lock.
            active = _isActive;
        }

        // While inactive, or when no callback is given, only the stored value changes.
        if (active && applyLiveStemVolume != null)
            applyLiveStemVolume(stem, clamped);
    }

    public void Activate(Action<SongStem, double> applyStemVolume)
    {
        if (applyStemVolume == null) throw new ArgumentNullException(nameof(applyStemVolume));

        // Volumes are copied under the lock and applied after it, so the lock is not held while
        // the audio callbacks run.
        var snapshot = new List<(SongStem stem, float volume)>(Stems.Length);
        lock (_lock)
        {
            _isActive = true;
            for (int i = 0; i < Stems.Length; i++)
            {
                var stem = Stems[i].Stem;
                snapshot.Add((stem, _volumes[stem]));
            }
        }

        for (int i = 0; i < snapshot.Count; i++)
            applyStemVolume(snapshot[i].stem, snapshot[i].volume);
    }

    public void Deactivate(Func<SongStem, double> getNormalVolume, Action<SongStem, double> applyStemVolume)
    {
        if (getNormalVolume == null) throw new ArgumentNullException(nameof(getNormalVolume));
        if (applyStemVolume == null) throw new ArgumentNullException(nameof(applyStemVolume));

        bool wasActive;
        lock (_lock)
        {
            // Reading and clearing the flag in one locked step means only one of two concurrent
            // callers sees it was active and goes on to restore volumes.
            wasActive = _isActive;
            _isActive = false;
        }

        if (!wasActive)
            return;

        for (int i = 0; i < Stems.Length; i++)
        {
            var stem = Stems[i].Stem;
            double normal = getNormalVolume(stem);
            // Normal volumes are clamped too, so a setting outside 0 to 1 is sent as the nearest
            // bound.
            applyStemVolume(stem, Clamp01((float)normal));
        }
    }

    /// <summary>
    /// Maps a normal YARG per-stem setting name to the Stage Mode shadow setting when active.
    /// Returns the original name when Stage Mode is off or the name is not a stage-managed stem.
    /// </summary>
    public static string MapQuickSettingName(string settingName, bool stageModeActive)
    {
        // For example, DrumsVolume becomes StageModeDrumsVolume when the mode is active.
        if (stageModeActive && ByNormalSettingName.TryGetValue(settingName, out var def))
            return def.SettingName;
        return settingName;
    }

    public static bool TryGetByStageSettingName(string settingName, out StageStemDefinition def)
    {
        // For example, StageModeBassVolume gives the bass row; on a miss, def is null.
        return ByStageSettingName.TryGetValue(settingName, out def!);
    }

    private static float Clamp01(float value)
    {
        if (value < 0f) return 0f;
        if (value > 1f) return 1f;
        return value;
    }
}
