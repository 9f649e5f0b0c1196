/*
 * Tracks which profile ids have the Stage Mode modifier on. The set is loaded from a
 * comma-separated config string and written back to that string whenever it changes. Every read
 * and write of the set happens under one lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using YARG.Player;

namespace YargStageMode;

public sealed class StageModeModifierState
{
    private readonly ConfigEntry<string> _configEntry;
    private readonly object _lock = new();
    private readonly HashSet<Guid> _enabledProfiles = new();

    public const string ModifierDisplayName = "Stage Mode";

    public StageModeModifierState(ConfigEntry<string> configEntry)
    {
        _configEntry = configEntry ?? throw new ArgumentNullException(nameof(configEntry));
        LoadFromConfig();
    }

    public bool IsEnabledForProfile(Guid profileId)
    {
        lock (_lock)
            return _enabledProfiles.Contains(profileId);
    }

    public void SetEnabledForProfile(Guid profileId, bool enabled)
    {
        lock (_lock)
        {
            // Add and Remove report whether the set changed, so toggling to the current value
            // leaves the config string untouched.
            bool changed = enabled ? _enabledProfiles.Add(profileId) : _enabledProfiles.Remove(profileId);
            if (changed)
                SaveToConfigLocked();
        }
    }

    public bool IsEnabledForAnyPlayer(IReadOnlyList<YargPlayer> players)
    {
        if (players == null || players.Count == 0)
            return false;

        lock (_lock)
        {
            for (int i = 0; i < players.Count; i++)
            {
                var player = players[i];
                // Null players, players sitting out and players without a profile are skipped; one
                // remaining player with an enabled profile is enough.
                if (player != null && !player.SittingOut && player.Profile != null &&
                    _enabledProfiles.Contains(player.Profile.Id))
                {
                    return true;
                }
            }
        }

        return false;
    }

    private void LoadFromConfig()
    {
        lock (_lock)
        {
            _enabledProfiles.Clear();
            string value = _configEntry.Value;
            if (string.IsNullOrWhiteSpace(value))
                return;

            // Empty pieces are dropped, and pieces that do not parse as a Guid are skipped, so
            // only valid ids enter the set.
            foreach (string part in value.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                if (Guid.TryParse(part.Trim(), out var id))
                    _enabledProfiles.Add(id);
            }
        }
    }

    private void SaveToConfigLocked()
    {
        // The "D" format writes hyphenated ids, which LoadFromConfig parses back. The Locked
        // suffix means the caller must already hold the lock.
        _configEntry.Value = string.Join(",", _enabledProfiles.Select(g => g.ToString("D")));
    }
}
