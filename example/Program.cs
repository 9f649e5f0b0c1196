// Does the host's part: loads the plug-in as BepInEx does, then plays the stand-in game's screens
// with one player and prints what each shows. Writes BepInEx/config/ under the working directory.
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using YARG.Core.Audio;
using YARG.Core.Game;
using YARG.Gameplay;
using YARG.Localization;
using YARG.Menu.DifficultySelect;
using YARG.Menu.Pause;
using YARG.Player;
using YARG.Settings;
using YARG.Settings.Metadata;
using YargStageMode;

// The stub's BaseUnityPlugin constructor reads the BepInPlugin attribute and opens
// BepInEx/config/<GUID>.cfg. It does this before SendMessage runs Awake by reflection, as the
// engine would.
var plugin = new Plugin();
plugin.SendMessage("Awake");

// A fixed profile id keeps the EnabledProfileIds saved in the config valid from one run to the
// next. A second run therefore finds Stage Mode already ticked at the check below.
PlayerContainer.Players.Add(new YargPlayer(new YargProfile(Guid.Parse("5d0c3d8e-2f4b-4f6e-9a51-7c2e8b1d4a90"), "Drummer")));
var menu = new DifficultySelectMenu();

Console.WriteLine("\n== Difficulty Select -> Modifiers ==");
menu.CreateModifierMenu();
var items = Items();
Print(items);
Console.WriteLine("Navigation: " + string.Join(" | ", menu.NavGroup.Navigatables));
// Single throws unless exactly one item's text ends with the modifier's display name.
var stageMode = items.Single(i => i.ToString().EndsWith(StageModeModifierState.ModifierDisplayName));
if (stageMode.ToString().StartsWith("[x]"))
{
    Console.WriteLine("Stage Mode is already on (kept in the config file).");
}
else
{
    Console.WriteLine("Toggling Stage Mode on.");
    stageMode.Toggle();
    Print(Items());
}
// If the plug-in has already bound this key, Bind hands back that entry and the empty default
// given here is not used.
Console.WriteLine("Config [State] EnabledProfileIds = " + plugin.Config.Bind("State", "EnabledProfileIds", "").Value);

Console.WriteLine("\n== Difficulty Select (main menu) ==");
// The last item is Back, and its toggle rebuilds the container as the main menu's cards, so the
// children now carry DifficultyItem rather than ModifierItem.
items.Last().Toggle();
for (int i = 0; i < menu.Container.childCount; i++)
    Console.WriteLine(menu.Container.GetChild(i).GetComponent<DifficultyItem>());

Console.WriteLine("\n== Song starts ==");
var song = new GameManager();
song.SendMessage("Awake");
PrintStems();

Console.WriteLine("\n== Settings -> Sound ==");
foreach (var metadata in SettingsManager.GetTabByName("Sound")!.Settings)
{
    Console.WriteLine(metadata switch
    {
        HeaderMetadata header => $"-- {Localize.Key("Settings.Header", header.HeaderName)} --",
        FieldMetadata field => $"{Localize.Key($"Settings.Setting.{field.FieldName}", "Name")}: {SettingsManager.GetSettingByName(field.FieldName)?.Value:F2}",
        _ => metadata.ToString(),
    });
}
Console.WriteLine("Moving Stage Bass Volume to 0.5.");
SettingsManager.GetSettingByName("StageModeBassVolume")!.Value = 0.5f;
PrintStems();
Console.WriteLine("Config [StageMix] BassVolume = " + plugin.Config.Bind("StageMix", "BassVolume", 0f).Value);
const string configPath = "BepInEx/config/com.yarg.stagemode.cfg";
// The file is deleted first, so File.Exists below is true only because the SaveSettings postfix
// writes the plug-in's config again.
File.Delete(configPath);
SettingsManager.SaveSettings();
Console.WriteLine("The game saves its settings; the plug-in's config file is written again: " + File.Exists(configPath));

var drums = plugin.Config.Bind("StageMix", "DrumsVolume", 1f);
// The value alternates between 0.6 and 0.8 from run to run. Setting an equal value returns early,
// which would raise no SettingChanged and save nothing.
float edited = drums.Value == 0.6f ? 0.8f : 0.6f;
Console.WriteLine($"\n== Config manager: [StageMix] DrumsVolume {drums.Value} -> {edited} ==");
drums.Value = edited;
PrintStems();

Console.WriteLine("\n== Pause -> Quick Settings ==");
var quickSettings = new QuickSettingsMenu();
quickSettings.Open();
PrintQuickSettings();
// Open adds one item per SongStem in enum order, so the last item is the Crowd stem's slider.
Console.WriteLine($"Moving {quickSettings.Items[^1].Label} to 0.3.");
quickSettings.Items[^1].Setting.Value = 0.3f;
PrintStems();

Console.WriteLine("\n== Song ends ==");
song.SendMessage("OnDestroy");
PrintStems();
quickSettings.Open();
Console.Write("Pause -> Quick Settings: ");
PrintQuickSettings();

Console.WriteLine("\n== Plug-in unloads ==");
plugin.SendMessage("OnDestroy");
PrintStems();
Console.WriteLine("Difficulty Select -> Modifiers:");
menu.CreateModifierMenu();
Print(Items());

// The null-forgiven GetComponent result is a real item only while the container holds modifier
// items.
ModifierItem[] Items() =>
    Enumerable.Range(0, menu.Container.childCount).Select(i => menu.Container.GetChild(i).GetComponent<ModifierItem>()!).ToArray();

void Print(ModifierItem[] list) => Console.WriteLine(string.Join("\n", list.Select(i => i.ToString())));

void PrintQuickSettings() => Console.WriteLine(string.Join(", ", quickSettings.Items.Select(i => $"{i.Label} {i.Setting.Value:F2}")));

// Each stem's setting as the game reads it is paired with the live audio volume, which is 1.00 for
// a stem never set.
void PrintStems() => Console.WriteLine("StemState.GetVolumeSetting / audio: " + string.Join(", ", Enum.GetValues<SongStem>()
    .Select(stem => $"{stem} {new GameManager.StemState(stem).GetVolumeSetting():F2}/{GlobalAudioHandler.GetVolumeSetting(stem):F2}")));
