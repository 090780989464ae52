using System;
using System.Reflection;
using HarmonyLib;

namespace WarmStartHarmony {
    public static class Aside {
        private const string Id = "warmstart.aside";

        // Whether it is done, and, if it is not, what said it is not.
        public static bool Preload(out string said) {
            Assembly a = null;
            foreach (AssemblyLoader.LoadedAssembly b in AssemblyLoader.loadedAssemblies)
                if (b != null && b.name == "KSPCommunityFixes") {
                    a = b.assembly;
                    break;
                }
            Type t = a?.GetType("KSPCommunityFixes.Performance.ExpansionBundlePreload", false);
            MethodInfo m = t?.GetMethod("CanApplyPatch", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public,
                null, new Type[] { typeof(string).MakeByRefType() }, null);
            // GetMethod would also find an inherited CanApplyPatch; only one declared on that type
            // itself is taken.
            if (m == null || m.ReturnType != typeof(bool) || m.DeclaringType != t) {
                said = a == null ? "it is not loaded" : "its loading of the expansions is not as it was when this was written (KSP Community Fixes 1.41.1)";
                return false;
            }
            // A prefix on its check of whether its preloading patch is to be applied; once the expansions are
            // handed, the check says it is not.
            new Harmony(Id).Patch(
                m, new HarmonyMethod(typeof(Aside).GetMethod("Held", BindingFlags.Static | BindingFlags.NonPublic)) { priority = Priority.First });
            said = "";
            return true;
        }

        /// <summary>
        /// As a prefix, returning false skips the original check and makes __result its answer;
        /// "reason" must keep the name of the check's own out parameter for Harmony to bind it.
        /// </summary>
        private static bool Held(ref bool __result, ref string reason) {
            // Until the expansions are handed, the check runs as it would without this.
            if (!WarmStart.Companion.Handed)
                return true;
            reason = "Warm Start has handed the game its unpacked copies of the expansions' files";
            __result = false;
            return false;
        }
    }
}
