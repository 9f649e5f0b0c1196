/*
 * Gives each test a fresh game with the plug-in loaded. The constructor removes any old config and
 * optionally writes a saved one, then resets every game volume to 1. It then lists a single player
 * and constructs the plug-in before calling its Awake. Helpers read the menu container's children
 * and the live audio volume, and Dispose runs the plug-in's OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;
using YARG.Core.Audio;
using YARG.Core.Game;
using YARG.Menu.DifficultySelect;
using YARG.Player;
using YARG.Settings;
using YARG.Settings.Types;

// Harmony patches and the game's statics are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace YargStageMode.Tests;

/// <summary>Loads the plug-in into the stand-in game as the example does, with one player; Dispose unloads it.</summary>
internal sealed class Game : IDisposable
{
    public const string ConfigPath = "BepInEx/config/com.yarg.stagemode.cfg";

    public Game(string? savedConfig = null)
    {
        // Deleting the whole folder means a config left by an earlier test is never read.
        if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
        if (savedConfig != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
            File.WriteAllText(ConfigPath, savedConfig);
        }

        // The reset goes through the Value setter, so each setting's onChange also puts 1 back
        // into the live audio.
        foreach (var property in typeof(SettingsContainer).GetProperties())
            ((VolumeSetting)property.GetValue(SettingsManager.Settings)!).Value = 1f;
        PlayerContainer.Players.Clear();
        // Profile is already set here, because property initializers run before the constructor
        // body.
        PlayerContainer.Players.Add(new YargPlayer(Profile));
        Plugin = new Plugin();
        Plugin.SendMessage("Awake");
    }

    public Plugin Plugin { get; }
    public YargProfile Profile { get; } = new(Guid.NewGuid(), "Drummer");
    public DifficultySelectMenu Menu { get; } = new();

    public string[] Shown() => Children<object>().Select(c => c.ToString()!).ToArray();

    /// <summary>
    /// Single throws unless exactly one shown item ends with the text.
    /// </summary>
    public ModifierItem Item(string text) => Children<ModifierItem>().Single(item => item.ToString().EndsWith(text));

    private IEnumerable<T> Children<T>() where T : class =>
        Enumerable.Range(0, Menu.Container.childCount).Select(i => Menu.Container.GetChild(i).GetComponent<T>()!);

    public static double Audio(SongStem stem) => GlobalAudioHandler.GetVolumeSetting(stem);

    /// <summary>Runs a menu postfix on its own, for menus whose state the game cannot lay out.</summary>
    public static void Postfix(string name, DifficultySelectMenu menu) =>
        AccessTools.Method(typeof(Patches.ModifierMenuPatches), name)
            .Invoke(null, new object[] { menu });

    public void Dispose() => Plugin.SendMessage("OnDestroy");
}
