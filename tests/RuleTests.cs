/*
 * Unit tests that pin down the behaviour of the stage mode's stem mix, its per-profile saved
 * state, its settings header and its difficulty-menu entries. Each test builds its own mix or a
 * disposable Game harness, which the state, settings and menu tests reach through the static
 * Plugin.ModifierState and Patches entry points. The mix tests record every volume the code would
 * push to the game through a callback, so they can count and check the applied values.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Xunit;
using YARG.Core.Audio;
using YARG.Core.Game;
using YARG.Menu.DifficultySelect;
using YARG.Player;
using YARG.Settings;
using YARG.Settings.Metadata;

namespace YargStageMode.Tests;

/// <summary>The rules that the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void Mix_ClampsVolumes_KeepsThemWhileInactive_AndReappliesOnActivate()
    {
        var mix = new StageModeMix();
        var applied = new List<(SongStem, double)>();
        // Out-of-range volumes are clamped on store, so 1.3 becomes 1 and -0.2 becomes 0, and
        // nothing is pushed while the mix is inactive.
        mix.SetVolume(SongStem.Drums, 1.3f, (s, v) => applied.Add((s, v)));
        mix.SetVolume(SongStem.Bass, -0.2f, (s, v) => applied.Add((s, v)));
        Assert.Empty(applied);
        Assert.Equal(1f, mix.GetVolume(SongStem.Drums));
        Assert.Equal(0f, mix.GetVolume(SongStem.Bass));

        mix.Activate((s, v) => applied.Add((s, v)));
        mix.Activate((s, v) => applied.Add((s, v)));
        // Each Activate pushes all 8 stems even when the mix is already active, so two calls give
        // 16.
        Assert.Equal(16, applied.Count);
        Assert.Contains((SongStem.Bass, 0.0), applied);
    }

    [Fact]
    public void Mix_DeactivateRestoresTheGamesValuesClamped_OnlyOnce()
    {
        var mix = new StageModeMix();
        var applied = new Dictionary<SongStem, double>();
        // Deactivating a mix that was never activated pushes nothing.
        mix.Deactivate(_ => 0.5, (s, v) => applied[s] = v);
        Assert.Empty(applied);

        mix.Activate((_, _) => { });
        // The game's own values are clamped on restore, so 1.2 gives 1.0 and -1 gives 0.0, across
        // all 8 stems.
        mix.Deactivate(s => s == SongStem.Drums ? 1.2 : -1, (s, v) => applied[s] = v);
        Assert.Equal(1.0, applied[SongStem.Drums]);
        Assert.Equal(0.0, applied[SongStem.Crowd]);
        Assert.Equal(8, applied.Count);

        applied.Clear();
        // A second Deactivate is a no-op because the mix is already inactive.
        mix.Deactivate(_ => 0.5, (s, v) => applied[s] = v);
        Assert.Empty(applied);
        Assert.False(mix.IsActive);
    }

    [Fact]
    public void SavedProfiles_SkipBlanksAndBadGuids_AndCollapseRepeats()
    {
        var a = Guid.NewGuid();
        var b = Guid.NewGuid();
        // The saved list holds a blank entry, a non-GUID entry and a repeat of a with spaces
        // around it.
        using var game = new Game($"[State]\nEnabledProfileIds = , nonsense,{a}, {a} ,{b}\n");
        Assert.True(Plugin.ModifierState.IsEnabledForProfile(a));
        Assert.True(Plugin.ModifierState.IsEnabledForProfile(b));

        Plugin.ModifierState.SetEnabledForProfile(b, false);
        // Rewriting after disabling b leaves only one copy of a, with the blank and bad entries
        // dropped.
        Assert.Equal(a.ToString(), game.Plugin.Config.Bind("State", "EnabledProfileIds", "").Value);
    }

    [Fact]
    public void Players_SittingOutOrWithoutProfile_DoNotCount()
    {
        using var game = new Game();
        Plugin.ModifierState.SetEnabledForProfile(game.Profile.Id, true);
        var sittingOut = new YargPlayer(game.Profile) { SittingOut = true };
        var noProfile = new YargPlayer(null);
        Assert.False(Plugin.ModifierState.IsEnabledForAnyPlayer(new[] { sittingOut, noProfile }));
        Assert.True(Plugin.ModifierState.IsEnabledForAnyPlayer(new[] { noProfile, new YargPlayer(game.Profile) }));
        Assert.False(Plugin.ModifierState.IsEnabledForAnyPlayer(Array.Empty<YargPlayer>()));
    }

    [Fact]
    public void StageSection_IsNeverInsertedTwice()
    {
        using var game = new Game();
        // The private guard flag is cleared through reflection, so the single-header check below
        // must hold even when that flag no longer blocks the call.
        typeof(Patches.SettingsIntegration).GetField("_soundSectionInjected", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        Patches.SettingsIntegration.EnsureInjectedIntoSoundTab();
        Assert.Single(SettingsManager.GetTabByName("Sound")!.Settings, m => m is HeaderMetadata { HeaderName: "StageMode" });
    }

    [Fact]
    public void StageModeItem_InAnEmptyMenu_IsTheOnlyItem()
    {
        using var game = new Game();
        // The postfix runs on a menu with no other items.
        Game.Postfix("CreateModifierMenu_Postfix", game.Menu);
        Assert.Equal(new[] { "[ ] Stage Mode" }, game.Shown());
        Assert.Single(game.Menu.NavGroup.Navigatables);
    }

    [Fact]
    public void ModifiersCard_ReplacesNone_FollowsOtherModifiers_AndIsNeverAddedTwice()
    {
        using var game = new Game();
        game.Menu.CreateMainMenu();
        // Index 1 of the shown lines is the modifiers card.
        Assert.Equal("Modifiers: None", game.Shown()[1]);

        Plugin.ModifierState.SetEnabledForProfile(game.Profile.Id, true);
        game.Profile.CurrentModifiers = Modifier.NoFail | Modifier.HalfSpeed;
        game.Menu.CreateMainMenu();
        Assert.Equal("Modifiers: No Fail, Half Speed, Stage Mode", game.Shown()[1]);

        // Running the postfix again must not add a second Stage Mode entry to the card.
        Game.Postfix("CreateMainMenu_Postfix", game.Menu);
        Assert.Equal("Modifiers: No Fail, Half Speed, Stage Mode", game.Shown()[1]);
    }
}
