using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace WarmStartHarmony
{
    /// <summary>
    /// The words looked up once: the localiser's answer to a template is kept in a table the first time
    /// the game asks, and every later ask for it is answered from the table. Every 256th is let through
    /// to the localiser and the answers are compared; on the first difference the table is put away and
    /// the localiser answers for itself. Switched off by words = false.
    /// </summary>
    internal static class Words
    {
        const string Id = "warmstart.words";

        static readonly Dictionary<string, string> known = new Dictionary<string, string>(StringComparer.Ordinal);
        static bool broken;
        static int asked, answered, checkedTimes;
        static string why = "";

        public static void Begin()
        {
            if (WarmStart.Companion.Kept("words") == "false") return;
            var format = AccessTools.Method(typeof(KSP.Localization.Localizer), "Format", new[] { typeof(string) });
            if (format == null) throw new Exception("the game's localiser is not as it was when this was written");
            var me = typeof(Words);
            new Harmony(Id).Patch(format, prefix: new HarmonyMethod(me.GetMethod("Ask", BindingFlags.Static | BindingFlags.NonPublic)),
                postfix: new HarmonyMethod(me.GetMethod("Answered", BindingFlags.Static | BindingFlags.NonPublic)));
            WarmStart.Companion.WordsReport = Report;
            WarmStart.Companion.Log("the words are looked up once: the localiser's answers are kept in a table and given again from it");
        }

        static string Report()
        {
            if (broken) return "Words looked up once were put away this session: " + why + " The localiser answers for itself, as it always has.";
            return "Words looked up once: " + answered.ToString("N0") + " of " + asked.ToString("N0") + " asks answered from the table; "
                + checkedTimes.ToString("N0") + " checked against the localiser, and all the same.";
        }

        /// <summary>true: the localiser answers, for a template not yet in the table and for every 256th
        /// ask, which Answered then checks. false: the ask is answered from the table.</summary>
        static bool Ask(string template, ref string __result, out bool __state)
        {
            __state = false;
            if (broken || template == null) return true;
            asked++;
            if (!known.TryGetValue(template, out var kept)) return true;
            if ((asked & 255) == 0) { __state = true; return true; }
            answered++;
            __result = kept;
            return false;
        }

        /// <summary>Keeps the localiser's answer, and compares it with the table's where it was let
        /// through to be checked.</summary>
        static void Answered(string template, string __result, bool __state)
        {
            if (broken || template == null) return;
            if (!__state) { known[template] = __result; return; }
            checkedTimes++;
            if (known[template] == __result) return;
            broken = true;
            why = "for \"" + template + "\" the table said \"" + known[template] + "\" and the localiser \"" + __result + "\".";
            known.Clear();
            WarmStart.Companion.Log("WORDS LOOKED UP ONCE PUT AWAY: " + why + " The localiser answers for itself from here on. Please tell the mod's author.");
        }
    }
}
