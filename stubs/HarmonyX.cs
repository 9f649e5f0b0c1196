// Stand-in for the one member of HarmonyX (BepInEx's Harmony) that the real Lib.Harmony lacks.
namespace HarmonyLib;

public static class HarmonyXExtensions
{
    /// <summary>Removes every patch that this instance's id put in, and no other.</summary>
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
