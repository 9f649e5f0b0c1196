// Stand-in for the game that the plug-in is loaded into: its players, song, menus, strings and
// settings, with no rendering or input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TMPro;
using UnityEngine;
using YARG.Core.Audio;
using YARG.Core.Game;
using YARG.Localization;
using YARG.Menu.Navigation;
using YARG.Player;
using YARG.Settings;
using YARG.Settings.Metadata;
using YARG.Settings.Types;

namespace YARG.Player
{
    public sealed class YargPlayer(YargProfile? profile)
    {
        public YargProfile? Profile { get; } = profile;
        public bool SittingOut { get; set; }
    }

    public static class PlayerContainer
    {
        public static List<YargPlayer> Players { get; } = new();
    }
}

namespace YARG.Gameplay
{
    /// <summary>Lives while a song plays: the engine calls Awake when it starts and OnDestroy when it ends.</summary>
    public class GameManager : MonoBehaviour
    {
        public IReadOnlyList<YargPlayer> YargPlayers { get; private set; } = Array.Empty<YargPlayer>();

        private void Awake() => CreatePlayers();

        private void CreatePlayers() => YargPlayers = PlayerContainer.Players.ToList();

        private void OnDestroy() => YargPlayers = Array.Empty<YargPlayer>();

        public sealed class StemState(SongStem stem)
        {
            private readonly SongStem _stem = stem;

            public double GetVolumeSetting() => SettingsManager.GetSettingByName($"{_stem}Volume")!.Value;
        }
    }
}

namespace YARG.Localization
{
    public static class LocalizationManager
    {
        /// <summary>
        /// The strings here are fixed English text, whereas the game loads its strings from its
        /// language files.
        /// </summary>
        private static readonly Dictionary<string, string> _localizationMap = new()
        {
            ["Menu.DifficultySelect.Profile"] = "Profile",
            ["Menu.DifficultySelect.Modifiers"] = "Modifiers",
            ["Menu.Common.Back"] = "Back",
            ["Enum.Modifier.None"] = "None",
            ["Enum.Modifier.NoFail"] = "No Fail",
            ["Enum.Modifier.HalfSpeed"] = "Half Speed",
            ["Settings.Header.Volume"] = "Volume",
            ["Settings.Header.Other"] = "Other",
        };

        static LocalizationManager()
        {
            foreach (var stem in Enum.GetNames<SongStem>())
            {
                _localizationMap[$"Settings.Setting.{stem}Volume.Name"] = $"{stem} Volume";
                _localizationMap[$"Settings.Setting.{stem}Volume.PauseName"] = stem;
            }
        }

        /// <summary>A key with no text shows as itself.</summary>
        internal static string Get(string key) => _localizationMap.GetValueOrDefault(key, key);
    }

    public static class Localize
    {
        public static string Key(string a, string b) => LocalizationManager.Get($"{a}.{b}");

        public static string ToLocalizedName(Modifier modifier) => Key("Enum.Modifier", modifier.ToString());
    }
}

namespace YARG.Settings.Types
{
    public sealed class VolumeSetting(float value, Action<float> onChange)
    {
        private float _value = value;

        public float Value
        {
            get => _value;
            set
            {
                _value = value;
                onChange(value);
            }
        }
    }
}

namespace YARG.Settings.Metadata
{
    public abstract class AbstractMetadata
    {
    }

    public sealed class HeaderMetadata(string headerName, bool isSubHeader = false) : AbstractMetadata
    {
        public string HeaderName { get; } = headerName;
        public bool IsSubHeader { get; } = isSubHeader;
    }

    public sealed class FieldMetadata(string fieldName, bool hasName = true, bool hasDescription = false) : AbstractMetadata
    {
        public string FieldName { get; } = fieldName;
        public bool HasName { get; } = hasName;
        public bool HasDescription { get; } = hasDescription;
    }

    /// <summary>A settings tab: its headers and fields, in the order the screen shows them.</summary>
    public sealed class MetadataTab(string name, List<AbstractMetadata> settings)
    {
        private readonly List<AbstractMetadata> _settings = settings;

        public string Name { get; } = name;
        public IReadOnlyList<AbstractMetadata> Settings => _settings;
    }
}

namespace YARG.Settings
{
    /// <summary>The game's own per-stem volumes; a change reaches the audio.</summary>
    public sealed class SettingsContainer
    {
        public VolumeSetting SongVolume { get; } = Stem(SongStem.Song);
        public VolumeSetting GuitarVolume { get; } = Stem(SongStem.Guitar);
        public VolumeSetting BassVolume { get; } = Stem(SongStem.Bass);
        public VolumeSetting RhythmVolume { get; } = Stem(SongStem.Rhythm);
        public VolumeSetting KeysVolume { get; } = Stem(SongStem.Keys);
        public VolumeSetting VocalsVolume { get; } = Stem(SongStem.Vocals);
        public VolumeSetting DrumsVolume { get; } = Stem(SongStem.Drums);
        public VolumeSetting CrowdVolume { get; } = Stem(SongStem.Crowd);

        private static VolumeSetting Stem(SongStem stem) => new(1f, v => GlobalAudioHandler.SetVolumeSetting(stem, v));
    }

    public static class SettingsManager
    {
        private static readonly MetadataTab SoundTab = new("Sound",
            [new HeaderMetadata("Volume"), ..Enum.GetNames<SongStem>().Select(s => new FieldMetadata($"{s}Volume")), new HeaderMetadata("Other")]);

        public static SettingsContainer Settings { get; } = new();

        public static MetadataTab? GetTabByName(string name) => name == SoundTab.Name ? SoundTab : null;

        /// <summary>The settings screen finds the setting of each field by the field's name.</summary>
        public static VolumeSetting? GetSettingByName(string name) =>
            typeof(SettingsContainer).GetProperty(name)?.GetValue(Settings) as VolumeSetting;

        /// <summary>
        /// The stub writes settings.json to the working directory, whereas the game keeps it in its
        /// own data folder.
        /// </summary>
        public static void SaveSettings() => File.WriteAllText("settings.json", JsonSerializer.Serialize(
            typeof(SettingsContainer).GetProperties().ToDictionary(p => p.Name, p => GetSettingByName(p.Name)!.Value)));
    }
}

namespace YARG.Menu.Navigation
{
    public class NavigatableBehaviour : MonoBehaviour
    {
    }

    public class NavigationGroup
    {
        private readonly List<NavigatableBehaviour> _navigatables = new();

        public IReadOnlyList<NavigatableBehaviour> Navigatables => _navigatables;
        public NavigatableBehaviour? Selected { get; private set; }

        public void AddNavigatable(NavigatableBehaviour item) => _navigatables.Add(item);

        public void RemoveNavigatable(NavigatableBehaviour item) => _navigatables.Remove(item);

        public void ClearNavigatables() => _navigatables.Clear();

        public void SelectFirst() => Selected = _navigatables.FirstOrDefault();
    }
}

namespace YARG.Menu.DifficultySelect
{
    public class ModifierItem : NavigatableBehaviour
    {
        private string _text = "";
        private bool _active;
        private Action<bool>? _onToggle;

        public void Initialize(string text, bool active, Action<bool> onToggle)
        {
            _text = text;
            _active = active;
            _onToggle = onToggle;
        }

        /// <summary>The player presses the item.</summary>
        public void Toggle()
        {
            _active = !_active;
            _onToggle?.Invoke(_active);
        }

        public override string ToString() => $"[{(_active ? 'x' : ' ')}] {_text}";
    }

    public class DifficultyItem : MonoBehaviour
    {
        private TextMeshProUGUI _header = new();
        private TextMeshProUGUI _body = new();

        public void Initialize(string header, string body)
        {
            _header = new TextMeshProUGUI { text = header };
            _body = new TextMeshProUGUI { text = body };
        }

        public override string ToString() => $"{_header.text}: {_body.text.Replace("\n", ", ")}";
    }

    /// <summary>One player's choices before a song: its main menu of cards, and the Modifiers menu.</summary>
    public class DifficultySelectMenu : MonoBehaviour
    {
        private readonly Transform _container = new();
        private readonly NavigationGroup _navGroup = new();
        private readonly ModifierItem _modifierItemPrefab = new();
        private readonly DifficultyItem _difficultyItemPrefab = new();
        private readonly int _playerIndex;

        public DifficultySelectMenu(int playerIndex = 0)
        {
            _playerIndex = playerIndex;
        }

        public Transform Container => _container;
        public NavigationGroup NavGroup => _navGroup;

        private YargProfile Profile => PlayerContainer.Players[_playerIndex].Profile!;

        public void CreateMainMenu()
        {
            Clear();
            AddCard("Profile", Profile.Name);
            var modifiers = Enum.GetValues<Modifier>()
                .Where(m => m != Modifier.None && Profile.CurrentModifiers.HasFlag(m))
                .Select(Localize.ToLocalizedName).ToList();
            AddCard("Modifiers", modifiers.Count == 0 ? Localize.ToLocalizedName(Modifier.None) : string.Join("\n", modifiers));
        }

        /// <summary>An item per modifier, then Back, which closes the menu.</summary>
        public void CreateModifierMenu()
        {
            Clear();
            foreach (var modifier in Enum.GetValues<Modifier>().Where(m => m != Modifier.None))
            {
                AddItem(Localize.ToLocalizedName(modifier), Profile.CurrentModifiers.HasFlag(modifier),
                    on => Profile.CurrentModifiers = on ? Profile.CurrentModifiers | modifier : Profile.CurrentModifiers & ~modifier);
            }

            AddItem(Localize.Key("Menu.Common", "Back"), false, _ => CreateMainMenu());
            _navGroup.SelectFirst();
        }

        private void Clear()
        {
            _container.DetachChildren();
            _navGroup.ClearNavigatables();
        }

        private void AddCard(string header, string body) =>
            UnityEngine.Object.Instantiate(_difficultyItemPrefab, _container)
                .Initialize(Localize.Key("Menu.DifficultySelect", header), body);

        private void AddItem(string text, bool active, Action<bool> onToggle)
        {
            var item = UnityEngine.Object.Instantiate(_modifierItemPrefab, _container);
            item.Initialize(text, active, onToggle);
            _navGroup.AddNavigatable(item);
        }
    }
}

namespace YARG.Menu.Pause
{
    /// <summary>The pause menu's quick settings: a slider per stem volume.</summary>
    public class QuickSettingsMenu : MonoBehaviour
    {
        private readonly List<(string Label, VolumeSetting Setting)> _items = new();

        public IReadOnlyList<(string Label, VolumeSetting Setting)> Items => _items;

        public void Open()
        {
            _items.Clear();
            foreach (var stem in Enum.GetNames<SongStem>())
                AddSetting($"{stem}Volume");
        }

        private void AddSetting(string settingName) => _items.Add(
            (Localize.Key($"Settings.Setting.{settingName}", "PauseName"), SettingsManager.GetSettingByName(settingName)!));
    }
}
