// Stand-in for the game's core library: its stems, the audio's live volumes, modifiers and profiles.
using System;
using System.Collections.Generic;

namespace YARG.Core.Audio
{
    public enum SongStem
    {
        Song,
        Guitar,
        Bass,
        Rhythm,
        Keys,
        Vocals,
        Drums,
        Crowd,
    }

    /// <summary>The volume each stem of the playing song gets; a stem never set plays at full volume.</summary>
    public static class GlobalAudioHandler
    {
        private static readonly Dictionary<SongStem, double> Volumes = new();

        public static void SetVolumeSetting(SongStem stem, double volume) => Volumes[stem] = volume;

        public static double GetVolumeSetting(SongStem stem) => Volumes.GetValueOrDefault(stem, 1.0);
    }
}

namespace YARG.Core.Game
{
    [Flags]
    public enum Modifier
    {
        None = 0,
        NoFail = 1,
        HalfSpeed = 2,
    }

    public sealed class YargProfile(Guid id, string name)
    {
        public Guid Id { get; } = id;
        public string Name { get; } = name;
        public Modifier CurrentModifiers { get; set; }
    }
}
