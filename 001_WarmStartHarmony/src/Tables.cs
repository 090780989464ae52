/*
 * Indexes by name stand in for the game's own searches through the game database's models,
 * pictures and sounds, and through the part database's records. Patched prefixes ask a Table,
 * which builds its index from a list and keeps it in step by watching the list's identity,
 * version, count and last entry. The entry found is read back, and a name that no longer matches
 * rebuilds the index. Check picks the asks that still run the game's code. A postfix compares the
 * two answers, and one difference sets broken, after which every prefix lets the game run. Begin
 * patches everything once and starts NoFlightYet with the same Harmony instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WarmStartHarmony
{
    /// <summary>
    /// An index by name over one of the game's lists, so that a look-up doesn't walk the list. It is kept
    /// against the list's identity, its count and its version. Entries added at the end are put in, and
    /// any other change builds the index anew.
    /// </summary>
    internal sealed class Table<T> where T : class
    {
        /// <summary>
        /// Reads the private _version counter of List&lt;T&gt;, which moves on with changes made
        /// through the list.
        /// </summary>
        readonly AccessTools.FieldRef<List<T>, int> changes =
            AccessTools.FieldRefAccess<List<T>, int>("_version");
        /// <summary>
        /// Name to the position of its first entry; with anyCase, names that differ only in case
        /// share one slot.
        /// </summary>
        readonly Dictionary<string, int> first;
        /// <summary>
        /// Folder (the name up to its last slash) to the first entry under it; null for a table
        /// made without folders.
        /// </summary>
        readonly Dictionary<string, int> folders;
        readonly Func<T, string> named;
        /// <summary>
        /// What the index was last built over: the list itself, its version and count at that time,
        /// and its last entry. Know compares these to tell an append from any other change.
        /// </summary>
        List<T> list;
        int version, count;
        T last;
        /// <summary>
        /// Counts the full builds, the first one included.
        /// </summary>
        public int Made;

        public Table(Func<T, string> named, bool anyCase, bool withFolders)
        {
            this.named = named;
            first = new Dictionary<string, int>(anyCase
                ? StringComparer.OrdinalIgnoreCase
                : StringComparer.Ordinal);
            folders = withFolders ? new Dictionary<string, int>(StringComparer.Ordinal) : null;
        }

        void Know(List<T> now)
        {
            int changed = changes(now);
            if (now == list && changed == version) return;
            // With 10 entries indexed at version 40, one Add gives count 11 and version 41. Then
            // 41 − 40 equals 11 − 10 and entry 9 is still the same object, so only entry 10 is put
            // in. A remove followed by an add leaves the count at 10 and takes the full build.
            if (now == list && now.Count > count && changed - version == now.Count - count
                && (count == 0 || now[count - 1] == last))
            {
                // only entries at the end arrived: they are put in
                for (int i = count; i < now.Count; i++) Put(now[i], i);
            }
            else
            {
                // A new list, a removal, a replacement or a reordering means positions may have
                // moved, so both dictionaries are built again from nothing.
                first.Clear();
                if (folders != null) folders.Clear();
                for (int i = 0; i < now.Count; i++) Put(now[i], i);
                Made++;
            }
            list = now;
            version = changed;
            count = now.Count;
            last = count > 0 ? now[count - 1] : null;
        }

        void Put(T thing, int at)
        {
            string name = named(thing);
            if (name == null) return;
            // A name seen twice keeps its lowest position; a null name is never put in.
            if (!first.ContainsKey(name)) first[name] = at;
            if (folders == null) return;
            // For "parts/engine/model" the folder is "parts/engine"; a name with no slash belongs
            // to no folder.
            int h = name.LastIndexOf('/');
            if (h < 0) return;
            string folder = name.Substring(0, h);
            if (!folders.ContainsKey(folder)) folders[folder] = at;
        }

        /// <summary>
        /// Dropping the list it was built over makes the next Find or FindIn build the whole index
        /// again. The lock keeps this out of the middle of a look-up.
        /// </summary>
        public void Forget() { lock (first) list = null; }

        /// <summary>Position of the first entry with this name, or -1. Taken under its own
        /// lock.</summary>
        public int Find(List<T> now, string name)
        {
            if (name == null || now == null) return -1;
            // The lock on first covers both Know and the read, so a rebuild and a look-up on other
            // threads don't interleave.
            lock (first)
            {
                Know(now);
                return first.TryGetValue(name, out int at) ? at : -1;
            }
        }

        /// <summary>The first entry below this folder (its name's head up to the last slash), or
        /// -1.</summary>
        public int FindIn(List<T> now, string folder)
        {
            if (folder == null || now == null) return -1;
            lock (first)
            {
                Know(now);
                // Used only with the models' table, the one made with folders.
                return folders.TryGetValue(folder, out int at) ? at : -1;
            }
        }
    }

    /// <summary>
    /// The look-ups by name of GameDatabase and PartLoader are answered from tables instead of walking
    /// their lists. This covers models, pictures, sounds and the parts' records. Every 256th look-up is
    /// let through to the game and the answers are compared; with tablecheck = all, every one is. On the
    /// first difference the tables are put away and the game does its own look-ups.
    /// </summary>
    internal static class Tables
    {
        const string Id = "warmstart.tables";

        /// <summary>
        /// Carried from each prefix to its postfix: whether this ask is being checked, the table's
        /// answer as an object or a bool, and the words used if the answers differ.
        /// </summary>
        struct Mine { public bool Checking; public object Found; public bool Yes; public string What, Name; }

        /// <summary>
        /// Models are kept with folders so that the look-ups by folder can find the first model
        /// under one; model and sound names match exactly.
        /// </summary>
        static readonly Table<GameObject> models = new Table<GameObject>(g => g == null ? null : g.name, false, true);
        static readonly Table<AudioClip> sounds = new Table<AudioClip>(a => a == null ? null : a.name, false, false);
        // pictures are matched by name in any case
        static readonly Table<GameDatabase.TextureInfo> pictures =
            new Table<GameDatabase.TextureInfo>(t => t == null ? null : t.name, true, false);

        static bool broken;
        /// <summary>Every look-up checked against the game's own walk (tablecheck = all).</summary>
        static bool all;
        static int asked, checkedTimes;
        static string why = "";
        static AccessTools.FieldRef<GameDatabase, Dictionary<string, string>> swaps;
        /// <summary>
        /// The part database the records were built from, and its node count then; a change in
        /// either makes Record build them again.
        /// </summary>
        static ConfigNode recordsOf;
        static int recordsCount;
        /// <summary>
        /// Private methods of PartLoader reached as delegates, so Record can do the same checks and
        /// stamping on a record that the game's method does.
        /// </summary>
        static Func<PartLoader, ConfigNode, AvailablePart, bool> stampsGood;
        static Action<PartLoader, ConfigNode, Part> stamp;
        static readonly Dictionary<string, ConfigNode> records = new Dictionary<string, ConfigNode>(StringComparer.Ordinal);

        public static void Begin()
        {
            if (!WarmStart.Companion.WantsTables) return;
            all = WarmStart.Companion.Kept("tablecheck") == "all";
            swaps = AccessTools.FieldRefAccess<GameDatabase, Dictionary<string, string>>("flagSwaps");
            stampsGood = AccessTools.MethodDelegate<Func<PartLoader, ConfigNode, AvailablePart, bool>>(
                AccessTools.Method(typeof(PartLoader), "CheckPartDatabaseTimestamps"));
            stamp = AccessTools.MethodDelegate<Action<PartLoader, ConfigNode, Part>>(
                AccessTools.Method(typeof(PartLoader), "SetDatabaseFilestamps"));
            var h = new Harmony(Id);
            // Anything already patched under this id is taken off first, so no method ends up with
            // a prefix twice.
            try { h.UnpatchAll(Id); } catch (Exception) { }
            var me = typeof(Tables);
            HarmonyMethod Pre(string name) => new HarmonyMethod(me.GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic));
            var db = typeof(GameDatabase);
            // Said compares object answers and SaidBool the Exists ones. GetModel and GetModelIn
            // get no postfix, since they are never checked.
            var show = new HarmonyMethod(me.GetMethod("Said", BindingFlags.Static | BindingFlags.NonPublic));
            h.Patch(AccessTools.Method(db, "ExistsModel", new[] { typeof(string) }), prefix: Pre("ExistsModel"), postfix: new HarmonyMethod(me.GetMethod("SaidBool", BindingFlags.Static | BindingFlags.NonPublic)));
            h.Patch(AccessTools.Method(db, "GetModelPrefab", new[] { typeof(string) }), prefix: Pre("GetModelPrefab"), postfix: show);
            h.Patch(AccessTools.Method(db, "GetModelPrefabIn", new[] { typeof(string) }), prefix: Pre("GetModelPrefabIn"), postfix: show);
            h.Patch(AccessTools.Method(db, "GetModel", new[] { typeof(string) }), prefix: Pre("GetModel"));
            h.Patch(AccessTools.Method(db, "GetModelIn", new[] { typeof(string) }), prefix: Pre("GetModelIn"));
            h.Patch(AccessTools.Method(db, "GetModelFile", new[] { typeof(string) }), prefix: Pre("GetModelFile"), postfix: show);
            h.Patch(AccessTools.Method(db, "ExistsTexture", new[] { typeof(string) }), prefix: Pre("ExistsTexture"), postfix: new HarmonyMethod(me.GetMethod("SaidBool", BindingFlags.Static | BindingFlags.NonPublic)));
            h.Patch(AccessTools.Method(db, "GetTextureInfo", new[] { typeof(string) }), prefix: Pre("GetTextureInfo"), postfix: show);
            h.Patch(AccessTools.Method(db, "GetTexture", new[] { typeof(string), typeof(bool) }), prefix: Pre("GetTexture"), postfix: show);
            h.Patch(AccessTools.Method(db, "ExistsAudioClip", new[] { typeof(string) }), prefix: Pre("ExistsAudioClip"), postfix: new HarmonyMethod(me.GetMethod("SaidBool", BindingFlags.Static | BindingFlags.NonPublic)));
            h.Patch(AccessTools.Method(db, "GetAudioClip", new[] { typeof(string) }), prefix: Pre("GetAudioClip"), postfix: show);
            h.Patch(AccessTools.Method(db, "GetAudioFile", new[] { typeof(string) }), prefix: Pre("GetAudioFile"), postfix: show);
            // PartLoader.GetDatabaseConfig: the part's record is found by its url in a table instead of a
            // walk over the part database's records
            h.Patch(AccessTools.Method(typeof(PartLoader), "GetDatabaseConfig", new[] { typeof(Part) }),
                prefix: Pre("Record"), postfix: show);
            // NoFlightYet patches with this same instance and id, so UnpatchAll on this id takes
            // its patches off too.
            try { NoFlightYet.Begin(h); }
            catch (Exception e) { WarmStart.Companion.Log("the asks for a flight while loading were left to the game (" + e.Message + ")"); }
            // The report is handed over as a delegate, so it reads the counts at the moment it is
            // asked for.
            WarmStart.Companion.TablesReport = Report;
            WarmStart.Companion.Log("look-ups by table are in: models, pictures, sounds and the parts' records are found by name in a table, not by walking their lists" + (all ? " (every look-up checked against the game's own walk, as asked)" : ""));
        }

        static string Report()
        {
            if (broken) return "Look-ups by table were put away this session: " + why + " The game does its own look-ups, as it always has.";
            return "Look-ups by table: " + asked.ToString("N0") + " so far (models, pictures, sounds, parts' records); " + checkedTimes.ToString("N0")
                + " of them checked against the game's own walk, and all the same." + NoFlightYet.Said();
        }

        static bool Check()
        {
            asked++;
            // With asked at 256, 512 and so on, asked & 255 is 0, so one look-up in 256 is
            // checked; with tablecheck = all, every one is.
            return all || (asked & 255) == 0;
        }

        static void Broken(string what, string name, object mine, object theirs)
        {
            // Only the first difference is kept in why and logged. After it, every prefix returns
            // early with Checking false, so the postfixes do nothing.
            if (broken) return;
            broken = true;
            why = "for " + what + " \"" + name + "\" the table said " + Words(mine) + " and the game's own walk " + Words(theirs) + ".";
            WarmStart.Companion.Log("LOOK-UPS BY TABLE PUT AWAY: " + why + " The game does its own look-ups from here on. Please tell the mod's author.");
        }

        /// <summary>
        /// A destroyed UnityEngine.Object tests false in the bool check, and is called "something
        /// destroyed" without reading its name.
        /// </summary>
        static string Words(object o) => o == null ? "nothing" : o is UnityEngine.Object u ? (u ? u.name : "something destroyed") : o is GameDatabase.TextureInfo t ? t.name : o.ToString();

        static void Said(object __result, Mine __state)
        {
            if (!__state.Checking) return;
            checkedTimes++;
            // Compared by reference: the table must hand back the very object the game found, not
            // an equal one.
            if (__state.Found != __result) Broken(__state.What, __state.Name, __state.Found, __result);
        }

        static void SaidBool(bool __result, Mine __state)
        {
            if (!__state.Checking) return;
            checkedTimes++;
            if (__state.Yes != __result) Broken(__state.What, __state.Name, __state.Yes, __result);
        }

        // Each prefix below answers from a table. When Check() asks for it, the game's own walk runs
        // instead, and Said or SaidBool compares its answer with the table's.
        static int Model(GameDatabase db, string url)
        {
            int at = models.Find(db.databaseModel, url);
            // Renaming a model in place changes neither the list's count nor its version, so the
            // entry found is read back against the url.
            if (at >= 0 && db.databaseModel[at].name != url)
            { // the entry at that place no longer has this name: the table is built anew
                models.Forget();
                at = models.Find(db.databaseModel, url);
            }
            return at;
        }

        static int ModelIn(GameDatabase db, string folder)
        {
            int at = models.FindIn(db.databaseModel, folder);
            if (at >= 0)
            {
                string l = db.databaseModel[at].name;
                int h = l.LastIndexOf('/');
                // The same check by folder: the entry's name, cut at its last slash, must still
                // equal the folder asked for.
                if (h < 0 || l.Substring(0, h) != folder) { models.Forget(); at = models.FindIn(db.databaseModel, folder); }
            }
            return at;
        }

        static bool ExistsModel(GameDatabase __instance, string url, ref bool __result, out Mine __state)
        {
            __state = default;
            if (broken) return true;
            // The table is asked even when the game's code will run, so its answer is ready for
            // the postfix to compare.
            bool kept = Model(__instance, url) >= 0;
            if (Check()) { __state = new Mine { Checking = true, Yes = kept, What = "whether there is a model", Name = url }; return true; }
            __result = kept;
            return false;
        }

        static bool GetModelPrefab(GameDatabase __instance, string url, ref GameObject __result, out Mine __state)
        {
            __state = default;
            if (broken) return true;
            int at = Model(__instance, url);
            var found = at >= 0 ? __instance.databaseModel[at] : null;
            if (Check()) { __state = new Mine { Checking = true, Found = found, What = "the model", Name = url }; return true; }
            __result = found;
            return false;
        }

        static bool GetModelPrefabIn(GameDatabase __instance, string url, ref GameObject __result, out Mine __state)
        {
            __state = default;
            if (broken) return true;
            int at = ModelIn(__instance, url);
            var found = at >= 0 ? __instance.databaseModel[at] : null;
            if (Check()) { __state = new Mine { Checking = true, Found = found, What = "the model in the folder", Name = url }; return true; }
            __result = found;
            return false;
        }

        static bool GetModel(GameDatabase __instance, string url, ref GameObject __result)
        {
            if (broken) return true;
            asked++;
            int at = Model(__instance, url);
            // Each call hands back a new copy made with Instantiate, so no two answers could be
            // the same object. These calls count toward asked but are never checked.
            __result = at >= 0 ? UnityEngine.Object.Instantiate(__instance.databaseModel[at]) : null;
            return false;
        }

        static bool GetModelIn(GameDatabase __instance, string url, ref GameObject __result)
        {
            if (broken) return true;
            asked++;
            int at = ModelIn(__instance, url);
            __result = at >= 0 ? UnityEngine.Object.Instantiate(__instance.databaseModel[at]) : null;
            return false;
        }

        static bool GetModelFile(GameDatabase __instance, string url, ref UrlDir.UrlFile __result, out Mine __state)
        {
            __state = default;
            if (broken) return true;
            int at = Model(__instance, url);
            // The model's position is used in databaseModelFiles as well, taking the two lists to
            // run side by side. A position of -1 passes this test and gives null.
            if (at >= __instance.databaseModelFiles.Count) return true; // the files' list is behind: the game's own walk
            var found = at >= 0 ? __instance.databaseModelFiles[at] : null;
            if (Check()) { __state = new Mine { Checking = true, Found = found, What = "the file of the model", Name = url }; return true; }
            __result = found;
            return false;
        }

        static GameDatabase.TextureInfo Picture(GameDatabase db, string url)
        {
            // A url not in the table follows the flag swaps: with a swap from a to b, the look-up
            // of a is tried again as b. A url with no swap ends in null, and so does a chain
            // longer than eight or one that loops.
            for (int k = 0; url != null && k < 8; k++) // follows the flag swaps, at most eight deep
            {
                int at = pictures.Find(db.databaseTexture, url);
                if (at >= 0)
                {
                    var t = db.databaseTexture[at];
                    // Names are compared ignoring case, as the pictures' table matches them; a
                    // null entry or another name makes the index be built again.
                    if (t != null && string.Equals(t.name, url, StringComparison.OrdinalIgnoreCase)) return t;
                    pictures.Forget();
                    at = pictures.Find(db.databaseTexture, url);
                    // After the fresh build the entry is taken as found, without a second name
                    // check.
                    if (at >= 0) return db.databaseTexture[at];
                }
                var s = swaps(db);
                if (s == null || !s.TryGetValue(url, out string next)) return null;
                url = next;
            }
            return null;
        }

        static bool ExistsTexture(GameDatabase __instance, string url, ref bool __result, out Mine __state)
        {
            __state = default;
            if (broken) return true;
            bool kept = Picture(__instance, url) != null;
            if (Check()) { __state = new Mine { Checking = true, Yes = kept, What = "whether there is a picture", Name = url }; return true; }
            __result = kept;
            return false;
        }

        static bool GetTextureInfo(GameDatabase __instance, string url, ref GameDatabase.TextureInfo __result, out Mine __state)
        {
            __state = default;
            if (broken) return true;
            var found = Picture(__instance, url);
            if (Check()) { __state = new Mine { Checking = true, Found = found, What = "the picture", Name = url }; return true; }
            __result = found;
            return false;
        }

        static bool GetTexture(GameDatabase __instance, string url, bool asNormalMap, ref Texture2D __result, out Mine __state)
        {
            __state = default;
            if (broken) return true;
            var info = Picture(__instance, url);
            // asNormalMap picks the info's normalMap instead of its texture; with no info, the
            // answer is null either way.
            var found = info == null ? null : (asNormalMap ? info.normalMap : info.texture);
            if (Check()) { __state = new Mine { Checking = true, Found = found, What = "the picture's texture", Name = url }; return true; }
            __result = found;
            return false;
        }

        static int Sound(GameDatabase db, string url)
        {
            int at = sounds.Find(db.databaseAudio, url);
            // Sounds are read back the same way, a null entry included, since the table never
            // keeps a null name.
            if (at >= 0 && (db.databaseAudio[at] == null || db.databaseAudio[at].name != url)) { sounds.Forget(); at = sounds.Find(db.databaseAudio, url); }
            return at;
        }

        static bool ExistsAudioClip(GameDatabase __instance, string url, ref bool __result, out Mine __state)
        {
            __state = default;
            if (broken) return true;
            bool kept = Sound(__instance, url) >= 0;
            if (Check()) { __state = new Mine { Checking = true, Yes = kept, What = "whether there is a sound", Name = url }; return true; }
            __result = kept;
            return false;
        }

        static bool GetAudioClip(GameDatabase __instance, string url, ref AudioClip __result, out Mine __state)
        {
            __state = default;
            if (broken) return true;
            int at = Sound(__instance, url);
            var found = at >= 0 ? __instance.databaseAudio[at] : null;
            if (Check()) { __state = new Mine { Checking = true, Found = found, What = "the sound", Name = url }; return true; }
            __result = found;
            return false;
        }

        static bool GetAudioFile(GameDatabase __instance, string url, ref UrlDir.UrlFile __result, out Mine __state)
        {
            __state = default;
            if (broken) return true;
            int at = Sound(__instance, url);
            // As with models, the files' list must reach the sound's position, or the game's code
            // runs.
            if (at >= __instance.databaseAudioFiles.Count) return true;
            var found = at >= 0 ? __instance.databaseAudioFiles[at] : null;
            if (Check()) { __state = new Mine { Checking = true, Found = found, What = "the file of the sound", Name = url }; return true; }
            __result = found;
            return false;
        }

        static bool Record(PartLoader __instance, Part p, ref ConfigNode __result,
            ConfigNode ___partDatabase, out Mine __state)
        {
            __state = default;
            // ___partDatabase is PartLoader's private partDatabase field, handed in by Harmony.
            // Without it, or without the part's url, the game's method runs.
            if (broken || ___partDatabase == null || p == null || p.partInfo == null || p.partInfo.partUrl == null) return true;
            string url = p.partInfo.partUrl;
            // The url table is built again when the part database is another object or its node
            // count has moved; only PART nodes with a url are put in.
            if (recordsOf != ___partDatabase || recordsCount != ___partDatabase.nodes.Count)
            {
                records.Clear();
                for (int i = 0, n = ___partDatabase.nodes.Count; i < n; i++)
                {
                    var node = ___partDatabase.nodes[i];
                    if (node.name != "PART") continue;
                    string u = node.GetValue("url");
                    // the first record with a url is the one kept
                    if (u != null && !records.ContainsKey(u)) records[u] = node;
                }
                recordsOf = ___partDatabase;
                recordsCount = ___partDatabase.nodes.Count;
            }
            records.TryGetValue(url, out var found);
            // the record's url has changed since it was put in the table: the game's own walk
            if (found != null && found.GetValue("url") != url) return true;
            // Check runs first, so every ask that gets this far counts toward asked. Only a record
            // that was found is compared; a part without one is created here even when Check chose
            // it.
            if (Check() && found != null) { __state = new Mine { Checking = true, Found = found, What = "the record of the part", Name = url }; return true; }
            if (found == null)
            {
                // a part with no record yet: log, create, stamp, add
                Debug.Log("PartLoader: Part '" + url + "' has no database record. Creating.");
                found = new ConfigNode("PART");
                found.AddValue("url", url);
                // stamp calls PartLoader's SetDatabaseFilestamps on the new record and the part
                // before the record is added.
                stamp(__instance, found, p);
                ___partDatabase.AddNode(found);
                records[url] = found;
                // The table and its count are brought up to date, so the node just added doesn't
                // make the next call build the whole table again.
                recordsCount = ___partDatabase.nodes.Count;
            }
            else if (!stampsGood(__instance, found, p.partInfo))
                return true; // the stamps are out of date: the game's own walk
            __result = found;
            return false;
        }
    }
}
