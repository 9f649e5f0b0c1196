/*
 * xUnit tests that each build a Game and dispose of it, so the plug-in loads fresh and unloads
 * after every case. They drive the modifier and main menus, start and end a song through
 * SendMessage, look up settings by name and edit config entries. They then check what the screens
 * show, the live audio volumes and the config file.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;
using YARG.Core.Audio;
using YARG.Core.Game;
using YARG.Gameplay;
using YARG.Menu.Pause;
using YARG.Settings;
using YARG.Settings.Metadata;

namespace YargStageMode.Tests;

/// <summary>One test for each of the plug-in's jobs, through Plugin.Awake and the patched stand-in game.</summary>
public class JobTests
{
    [Fact]
    public void Load_BindsConfigWithSavedValuesWinning_AddsSettings_PatchesAndLogs()
    {
        // Console output is captured so that the load message can be found. The finally block
        // restores the console even when an assert fails.
        var log = new StringWriter();
        var console = Console.Out;
        Console.SetOut(log);
        try
        {
            // The saved 0.2 for the bass overrides its default, while the drums, guitar and crowd
            // keep their defaults of 1, 0.35 and 0.15.
            using var game = new Game("[StageMix]\nBassVolume = 0.2\n");
            Assert.Equal(0.2f, Plugin.Mix.GetVolume(SongStem.Bass));
            Assert.Equal(new[] { 1f, 0.35f, 0.15f }, new[] { SongStem.Drums, SongStem.Guitar, SongStem.Crowd }.Select(Plugin.Mix.GetVolume));
            // A default of "x" that comes back as "" shows the plug-in had already bound this key.
            Assert.Equal("", game.Plugin.Config.Bind("State", "EnabledProfileIds", "x").Value);
            Assert.Contains(SettingsManager.GetTabByName("Sound")!.Settings, m => m is HeaderMetadata { HeaderName: "StageMode" });
            Assert.True(Harmony.HasAnyPatches(Plugin.PluginGuid));
            Assert.Contains("YARG Stage Mode v1.0.0 loaded.", log.ToString());
        }
        finally
        {
            Console.SetOut(console);
        }
    }

    [Fact]
    public void ModifiersMenu_ShowsStageModeBeforeLastItem_AndToggleIsKeptInConfig()
    {
        using var game = new Game();
        game.Menu.CreateModifierMenu();
        var expected = new[] { "[ ] No Fail", "[ ] Half Speed", "[ ] Stage Mode", "[ ] Back" };
        Assert.Equal(expected, game.Shown());
        // Checking the navigation group too proves the Stage Mode item can also be reached, in the
        // same order as shown.
        Assert.Equal(expected, game.Menu.NavGroup.Navigatables.Select(n => n.ToString()));

        game.Item("Stage Mode").Toggle();
        // Each toggle is in the file at once, because setting a config entry's value saves the
        // file.
        Assert.Contains($"EnabledProfileIds = {game.Profile.Id}", File.ReadAllText(Game.ConfigPath));
        game.Item("Stage Mode").Toggle();
        // After toggling off, the id list is empty. Line endings are normalised so the check holds
        // with either newline style.
        Assert.Contains("EnabledProfileIds = \n", File.ReadAllText(Game.ConfigPath).ReplaceLineEndings("\n"));
    }

    [Fact]
    public void ModifiersCard_ShowsStageModeForAProfileWithItOn()
    {
        using var game = new Game();
        Plugin.ModifierState.SetEnabledForProfile(game.Profile.Id, true);
        game.Menu.CreateMainMenu();
        Assert.Equal(new[] { "Profile: Drummer", "Modifiers: Stage Mode" }, game.Shown());
    }

    [Fact]
    public void Song_SwitchesStemsToTheStageMix_AndRestoresTheGamesOwnAtTheEnd()
    {
        using var game = new Game();
        // The game's drums are set to 0.9 so the end of the song can be seen bringing back the
        // game's own value rather than 1.
        SettingsManager.Settings.DrumsVolume.Value = 0.9f;
        Plugin.ModifierState.SetEnabledForProfile(game.Profile.Id, true);
        var song = new GameManager();
        song.SendMessage("Awake");
        Assert.Equal(0.75, Game.Audio(SongStem.Bass), 3);
        Assert.Equal(0.15, Game.Audio(SongStem.Crowd), 3);
        // While the song runs, the game's own per-stem lookup also yields the stage value of 0.75.
        Assert.Equal(0.75, new GameManager.StemState(SongStem.Bass).GetVolumeSetting(), 3);

        song.SendMessage("OnDestroy");
        Assert.Equal(0.9, Game.Audio(SongStem.Drums), 3);
        Assert.Equal(1.0, Game.Audio(SongStem.Bass));
        Assert.Equal(1.0, new GameManager.StemState(SongStem.Bass).GetVolumeSetting());
    }

    [Fact]
    public void Song_WithoutStageMode_KeepsTheGamesOwnVolumes()
    {
        using var game = new Game();
        new GameManager().SendMessage("Awake");
        Assert.Equal(1.0, Game.Audio(SongStem.Bass));
        Assert.Equal(1.0, new GameManager.StemState(SongStem.Bass).GetVolumeSetting());
    }

    [Fact]
    public void SoundSettings_ShowTheStageSlidersAfterVolume_AndAMovedSliderReachesMixAudioAndConfig()
    {
        using var game = new Game();
        var tab = SettingsManager.GetTabByName("Sound")!.Settings;
        Assert.Equal(new[] { "Volume", "StageMode", "Other" }, tab.OfType<HeaderMetadata>().Select(h => h.HeaderName));
        // The eight fields after the StageMode header are taken, one for each SongStem value.
        var stage = tab.SkipWhile(m => m is not HeaderMetadata { HeaderName: "StageMode" }).Skip(1).Take(8).Cast<FieldMetadata>().ToArray();
        Assert.Equal(StageModeMix.Stems.Select(s => s.DefaultVolume), stage.Select(f => SettingsManager.GetSettingByName(f.FieldName)!.Value));
        // The game's own bass setting stays at 1.
        Assert.Equal(1f, SettingsManager.GetSettingByName("BassVolume")!.Value);

        Plugin.ModifierState.SetEnabledForProfile(game.Profile.Id, true);
        new GameManager().SendMessage("Awake");
        SettingsManager.GetSettingByName("StageModeBassVolume")!.Value = 0.5f;
        Assert.Equal(0.5f, Plugin.Mix.GetVolume(SongStem.Bass));
        Assert.Equal(0.5, Game.Audio(SongStem.Bass), 3);
        Assert.Equal(0.5f, game.Plugin.Config.Bind("StageMix", "BassVolume", 0f).Value);

        // Deleting the file first proves that SaveSettings writes the plug-in's config again.
        File.Delete(Game.ConfigPath);
        SettingsManager.SaveSettings();
        Assert.Contains("BassVolume = 0.5", File.ReadAllText(Game.ConfigPath));
    }

    [Fact]
    public void ConfigEdit_ReachesTheMix_AndTheAudioWhileActive()
    {
        using var game = new Game();
        // Bind returns the plug-in's own entry, so setting Value acts like an edit in a config
        // manager.
        var bass = game.Plugin.Config.Bind("StageMix", "BassVolume", 0f);
        bass.Value = 0.5f;
        Assert.Equal(0.5f, Plugin.Mix.GetVolume(SongStem.Bass));
        // The mix changes, but the audio is untouched until Stage Mode is active.
        Assert.Equal(1.0, Game.Audio(SongStem.Bass));

        Plugin.ModifierState.SetEnabledForProfile(game.Profile.Id, true);
        new GameManager().SendMessage("Awake");
        bass.Value = 0.4f;
        Assert.Equal(0.4, Game.Audio(SongStem.Bass), 3);
    }

    [Fact]
    public void PauseQuickSettings_AreTheStageOnesOnlyWhileStageModeIsActive()
    {
        using var game = new Game();
        var quickSettings = new QuickSettingsMenu();
        quickSettings.Open();
        // Items are indexed by SongStem because Open adds them in enum order.
        Assert.Equal(("Drums", SettingsManager.Settings.DrumsVolume), quickSettings.Items[(int)SongStem.Drums]);

        Plugin.ModifierState.SetEnabledForProfile(game.Profile.Id, true);
        new GameManager().SendMessage("Awake");
        quickSettings.Open();
        // The labels are compared as sorted lists, so only which stage names appear is checked.
        Assert.Equal(StageModeMix.Stems.Select(s => s.PauseName).Order(), quickSettings.Items.Select(i => i.Label).Order());
        quickSettings.Items[(int)SongStem.Drums].Setting.Value = 0.25f;
        Assert.Equal(0.25, Game.Audio(SongStem.Drums), 3);
        // Moving the pause slider changed the stage setting, not the game's drums volume.
        Assert.Equal(1f, SettingsManager.Settings.DrumsVolume.Value);
    }

    [Fact]
    public void Unload_RestoresTheGamesVolumes_AndRemovesThePatches()
    {
        // There is no using block here, because Dispose is called mid-test so the state after
        // unloading can be checked.
        var game = new Game();
        Plugin.ModifierState.SetEnabledForProfile(game.Profile.Id, true);
        new GameManager().SendMessage("Awake");
        game.Dispose();
        Assert.Equal(1.0, Game.Audio(SongStem.Bass));
        Assert.False(Harmony.HasAnyPatches(Plugin.PluginGuid));
        game.Menu.CreateModifierMenu();
        Assert.DoesNotContain("[x] Stage Mode", game.Shown());
    }
}
