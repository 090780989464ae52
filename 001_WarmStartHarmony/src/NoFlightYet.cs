/*
 * While the game is still loading, the getter of FlightGlobals.fetch gets a prefix and a postfix
 * from here. The prefix answers most asks with null and lets every 64th through. The postfix looks
 * at those let through, and if the game found something, it turns the prefix off for good. A
 * listener on scene loads takes both patches out at the first scene that isn't the loading screen.
 * The counts kept along the way feed the line Said adds to the tables' report.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WarmStartHarmony
{
    /// <summary>
    /// While the loading screen is up there is no flight yet. FlightGlobals.fetch is therefore answered
    /// with nothing at once, instead of letting the game search for one. Every 64th ask goes through to
    /// the game. If the game finds a flight's globals after all, the answering is put away. From the first
    /// scene after the loading screen on, the getter is the game's own again.
    /// </summary>
    internal static class NoFlightYet
    {
        /// <summary>
        /// The static field the getter keeps its answer in; while it holds something, every ask
        /// goes to the game.
        /// </summary>
        private static FieldInfo kept; // FlightGlobals._fetch
        private static Harmony harmony;
        private static MethodInfo getter, ask, answered;
        /// <summary>
        /// asked counts the asks the prefix handled while loading; checkedTimes counts those of
        /// them let through to be compared.
        /// </summary>
        private static int asked, checkedTimes;
        /// <summary>
        /// broken: the game found a flight's globals while loading; patched: Begin put the patches
        /// in; back: a later scene was seen; putBack: the prefix was shown to be gone.
        /// </summary>
        private static bool broken, patched, back, putBack;
        private static EventData<GameScenes>.OnEvent heard;

        public static void Begin(Harmony h)
        {
            if (HighLogic.LoadedScene != GameScenes.LOADING) return; // only while the game is still loading
            kept = AccessTools.Field(typeof(FlightGlobals), "_fetch");
            getter = AccessTools.PropertyGetter(typeof(FlightGlobals), "fetch");
            if (kept == null || !kept.IsStatic || getter == null) return; // left to the game
            ask = typeof(NoFlightYet).GetMethod("Ask", BindingFlags.Static | BindingFlags.NonPublic);
            answered = typeof(NoFlightYet).GetMethod("Answered", BindingFlags.Static | BindingFlags.NonPublic);
            h.Patch(getter, prefix: new HarmonyMethod(ask), postfix: new HarmonyMethod(answered));
            harmony = h;
            patched = true;
            // The delegate is kept in heard so that Loaded can take the very same one off the
            // event again.
            GameEvents.onLevelWasLoaded.Add(heard = new Menu().Heard);
        }

        /// <summary>At the first scene after the loading screen, both patches are taken out of the
        /// getter, once, and the listener with them.</summary>
        static void Loaded(GameScenes scene)
        {
            if (back || scene == GameScenes.LOADING) return;
            back = true;
            GameEvents.onLevelWasLoaded.Remove(heard);
            try
            {
                harmony.Unpatch(getter, ask);
                harmony.Unpatch(getter, answered);
                // looked for, not assumed
                var left = Harmony.GetPatchInfo(getter);
                // Only the prefix is looked for. If it is still listed, this is logged like a
                // failed unpatch, and putBack stays false, so Said makes no claim about the main
                // menu.
                if (left != null) foreach (var p in left.Prefixes) if (p.PatchMethod == ask) throw new Exception("it is still there");
                putBack = true;
            }
            catch (Exception e)
            {
                WarmStart.Companion.Log("the asks for a flight could not be taken out of the game's getter at the main menu (" + e.Message + "); the game answers them itself, after one line of this mod's");
            }
        }

        /// <summary>true: the game's getter runs. That happens when there may be an answer, and for every
        /// 64th ask while loading, which Answered then checks. false: the ask is answered with
        /// nothing.</summary>
        static bool Ask(ref FlightGlobals __result, out bool __state)
        {
            __state = false;
            if (broken || HighLogic.LoadedScene != GameScenes.LOADING || kept.GetValue(null) != null) return true;
            asked++;
            // asked & 63 is zero at 64, 128, 192 and so on, so one ask in 64 runs the game's own
            // search, with __state set for Answered to look at.
            if ((asked & 63) == 0) { __state = true; return true; }
            __result = null;
            return false;
        }

        /// <summary>Runs after an ask that was let through to be checked. If the game found a flight's
        /// globals after all, the answering is put away.</summary>
        static void Answered(FlightGlobals __result, bool __state)
        {
            if (!__state) return;
            checkedTimes++;
            if (__result == null) return; // the game found none either
            broken = true;
            WarmStart.Companion.Log("THE ASKS FOR A FLIGHT WHILE LOADING PUT AWAY: the game found its flight's globals on the loading screen; it searches for them itself from here on. Please tell the mod's author.");
        }

        public static string Said()
        {
            // Empty when nothing was patched or nothing was asked, so the tables' report then has
            // no words about flights.
            if (!patched || asked == 0) return "";
            if (broken) return " The asks for a flight while loading were put away: the game found one.";
            return " " + asked.ToString("N0") + " asks for a flight while loading answered at once (" + checkedTimes.ToString("N0") + " checked against the game's own search, which found none)" + (putBack ? "; from the main menu on, the game answers them itself." : ".");
        }

        private sealed class Menu
        {
            public void Heard(GameScenes scene) { Loaded(scene); }
        }
    }
}
