// Stand-in for the two members of the mod loader's own Harmony build that Lib.Harmony lacks;
// both hand on to Lib.Harmony, which does the patching.
namespace HarmonyLib
{
    public static class LoaderHarmonyExtensions
    {
        // Applies the one [HarmonyPatch] class it is given.
        public static void PatchAll(this Harmony harmony, System.Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }

        // Removes every patch made under this instance's id, and no other.
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}
