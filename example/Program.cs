// Does the host's part: loads the plug-in as BepInEx does, then plays the stand-in game's screens
// with one player and prints what each shows. Writes BepInEx/config/ under the working directory.
using System;
using System.Linq;
using BepInEx.Configuration;
using YARG.Core.Audio;
using YARG.Core.Game;
using YARG.Gameplay;
using YARG.Menu.DifficultySelect;
using YARG.Player;
using YargStageMode;

var plugin = new Plugin();
plugin.SendMessage("Awake");

PlayerContainer.Players.Add(new YargPlayer(new YargProfile(Guid.Parse("5d0c3d8e-2f4b-4f6e-9a51-7c2e8b1d4a90"), "Drummer")));
var menu = new DifficultySelectMenu();

Console.WriteLine("\n== Difficulty Select -> Modifiers ==");
menu.CreateModifierMenu();
var items = Items();
Print(items);
Console.WriteLine("Navigation: " + string.Join(" | ", menu.NavGroup.Navigatables));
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
Console.WriteLine("Config [State] EnabledProfileIds = " + plugin.Config.Bind("State", "EnabledProfileIds", "").Value);

Console.WriteLine("\n== Difficulty Select (main menu) ==");
items.Last().Toggle();
for (int i = 0; i < menu.Container.childCount; i++)
    Console.WriteLine(menu.Container.GetChild(i).GetComponent<DifficultyItem>());

Console.WriteLine("\n== Song starts ==");
var song = new GameManager();
song.SendMessage("Awake");
PrintStems();

var drums = plugin.Config.Bind("StageMix", "DrumsVolume", 1f);
float edited = drums.Value == 0.6f ? 0.8f : 0.6f;
Console.WriteLine($"\n== Config manager: [StageMix] DrumsVolume {drums.Value} -> {edited} ==");
drums.Value = edited;
PrintStems();

Console.WriteLine("\n== Song ends ==");
song.SendMessage("OnDestroy");
PrintStems();

Console.WriteLine("\n== Plug-in unloads ==");
plugin.SendMessage("OnDestroy");
PrintStems();
Console.WriteLine("Difficulty Select -> Modifiers:");
menu.CreateModifierMenu();
Print(Items());

ModifierItem[] Items() =>
    Enumerable.Range(0, menu.Container.childCount).Select(i => menu.Container.GetChild(i).GetComponent<ModifierItem>()!).ToArray();

void Print(ModifierItem[] list) => Console.WriteLine(string.Join("\n", list.Select(i => i.ToString())));

void PrintStems() => Console.WriteLine("StemState.GetVolumeSetting / audio: " + string.Join(", ", Enum.GetValues<SongStem>()
    .Select(stem => $"{stem} {new GameManager.StemState(stem).GetVolumeSetting():F2}/{GlobalAudioHandler.GetVolumeSetting(stem):F2}")));
