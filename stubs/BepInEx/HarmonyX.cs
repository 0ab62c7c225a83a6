// Stand-in for HarmonyX-only members that Lib.Harmony 2.4.3 lacks and CraftFrom calls; written from CraftFrom's callers.
using System;
using System.Collections.ObjectModel;
using System.Reflection;

namespace HarmonyLib;

public static class HarmonyXExtensions
{
    private static readonly ReadOnlyCollection<Patch> NoPatches = new(Array.Empty<Patch>());

    extension(Harmony harmony)
    {
        /// <summary>Removes only this instance's patches.</summary>
        public void UnpatchSelf() => harmony.UnpatchAll(harmony.Id);

        public MethodInfo Patch(MethodBase original, HarmonyMethod prefix, HarmonyMethod postfix,
            HarmonyMethod transpiler, HarmonyMethod finalizer, HarmonyMethod ilmanipulator) =>
            ilmanipulator == null
                ? harmony.Patch(original, prefix, postfix, transpiler, finalizer)
                : throw new NotSupportedException("IL manipulators need HarmonyX.");
    }

    extension(Patches patches)
    {
        /// <summary>Lib.Harmony has no IL manipulators, so there are never any.</summary>
        public ReadOnlyCollection<Patch> ILManipulators => NoPatches;
    }
}
