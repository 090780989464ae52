using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace WarmStart
{
    // The drag cubes of the parts.
    //
    // The game writes the drag cubes it computes for its parts to its own record, PartDatabase.cfg.
    // Keep saves the cubes of that record, each with the mark of what the part is made from: its
    // settings, the time stamps of its files and models, and the builds of the code of its part and
    // modules. HandOver puts the saved cubes back into the game's record before the game loads its
    // parts, for every part whose mark is still what it was, so that the game need not compute them
    // again. A few of them are left out each start for the game to compute, and checked against what
    // was kept.
    internal static class Cubes
    {
        // The record of the parts' cubes, which the game writes for itself.
        private static string Game { get { return KSPUtil.ApplicationRootPath + "PartDatabase.cfg"; } }

        // The cubes that this mod has kept.
        private static string Mine { get { return Warm.Folder + Kept; } }
        private const string Kept = "cubes.txt";

        // How many kept parts are left for the game to make, to check what is kept.
        private const int Sample = 4;

        // The parts the game's record already had cubes for at the hand-over.
        private static HashSet<string> before;
        // The marks of what the parts are made from; null until the hand-over makes them.
        private static Marker marks;
        // The drag cubes that were given to the parts - for the report.
        private static int gave;
        // The parts whose drag cubes were kept but whose mark has changed since, which the game
        // makes again.
        private static int gone;
        // Kept drag cubes left for the game to make this start, to be checked against what it makes.
        private static readonly Dictionary<string, string> held = new Dictionary<string, string>();
        // Whether the hand-over ran this start.
        private static bool looked;

        // What the hand-over and the check did, for the report.
        public static string Report = "";

        private static Door door;

        // A loading system that is ours, put just before the game's own loading of the parts.
        private sealed class Door : LoadingSystem
        {
            public bool Started;
            private bool done;
            public override bool IsReady() { return done; }
            public override string ProgressTitle() { return "Warm Start: the parts' drag cubes"; }
            public override float ProgressFraction() { return done ? 1f : 0f; }
            public override float LoadWeight() { return 0.01f; }
            public override void StartLoad()
            {
                Started = true;
                // Any failure empties the report. The door is still marked done, so the loading
                // screen goes on and the game computes what it lacks.
                try { Cubes.HandOver(); }
                catch (Exception e) { Cubes.Report = ""; Warm.Log("could not hand the parts' drag cubes back (" + e.Message + "): the game makes what it is missing"); }
                done = true;
            }
        }

        // Makes our loading system and puts it in its place among the game's loadings.
        public static void Begin()
        {
            LoadingScreen loading = LoadingScreen.Instance;
            // Only one door is ever made.
            if (loading == null || loading.loaders == null || door != null) return;

            door = new GameObject("Warm Start: drag cubes").AddComponent<Door>();
            Place();
        }

        // Puts our loading system just before the game's loading of the parts, as long as it has not
        // started and the game's database is not yet ready.
        public static void Place()
        {
            if (door == null || door.Started) return;

            LoadingScreen loading = LoadingScreen.Instance;
            if (loading == null || loading.loaders == null || loading.loaders.Count == 0) return;

            List<LoadingSystem> loaders = loading.loaders;
            int parts = loaders.FindIndex(l => l is PartLoader);
            int at = loaders.IndexOf(door);
            // Nothing is moved when there is no part loader, or when the door already stands just
            // before it.
            if (parts < 0 || (at >= 0 && at == parts - 1)) return;

            LoadingSystem db = loaders.Find(l => l is GameDatabase);
            // The door is moved only while the game's database is still loading.
            if (db == null || db.IsReady()) return;

            if (at >= 0) loaders.RemoveAt(at);
            // The part loader's index is found again, for removing the door ahead of it shifts it
            // by one.
            loaders.Insert(loaders.FindIndex(l => l is PartLoader), door);
        }

        // A block of the game's record of its parts' cubes, or of the kept cubes.
        private sealed class Record
        {
            public string Url;
            public string Key;
            public string Text;
        }

        private static List<Record> Blocks(string text, out string head)
        {
            head = null;
            List<Record> blocks = new List<Record>();

            // The game's own laying-out: PART blocks, each with its url, and the PART_DATABASE block
            // with the game's version. Anything else is not read.
            string[] lines = text.Split('\n');
            int i = 0;
            while (i < lines.Length)
            {
                string line = lines[i].TrimEnd('\r');
                if (line.Length == 0) { i++; continue; }
                // Any other top-level line, or a block opener not followed by "{", makes the whole
                // text unreadable, and null is returned.
                if ((line != "PART" && line != "PART_DATABASE") || i + 1 >= lines.Length || lines[i + 1].TrimEnd('\r') != "{")
                    return null;
                int j = i + 2;
                while (j < lines.Length && lines[j].TrimEnd('\r') != "}") j++;
                // Only a line that is exactly "}" closes a block. A block that is never closed
                // makes the text unreadable.
                if (j >= lines.Length) return null;
                StringBuilder b = new StringBuilder();
                string url = null;
                for (int k = i; k <= j; k++)
                {
                    string l = lines[k].TrimEnd('\r');
                    b.Append(l).Append('\n');
                    // The url is taken from the first line beginning with a tab and "url = ".
                    // Blocks without one are dropped.
                    if (url == null && l.StartsWith("\turl = ", StringComparison.Ordinal)) url = l.Substring(7);
                }
                // If there are several PART_DATABASE blocks, the last one becomes the head.
                if (line == "PART_DATABASE") head = b.ToString();
                else if (url != null) blocks.Add(new Record { Url = url, Text = b.ToString() });
                i = j + 1;
            }
            return blocks;
        }

        // The kept drag cubes, by the url of their part. The mark of what the part is made from is
        // kept on the line that begins each block.
        private static Dictionary<string, Record> Mined(out string gameWas, out string librariesWere)
        {
            gameWas = librariesWere = null;
            Dictionary<string, Record> kept = new Dictionary<string, Record>();
            if (!File.Exists(Mine)) return kept;
            Record current = null;
            StringBuilder words = null;
            foreach (string raw in File.ReadAllLines(Mine))
            {
                if (raw.StartsWith("#game ", StringComparison.Ordinal)) gameWas = raw.Substring(6);
                else if (raw.StartsWith("#libraries ", StringComparison.Ordinal)) librariesWere = raw.Substring(11);
                else if (raw.StartsWith("#part ", StringComparison.Ordinal))
                {
                    // Each "#part" line closes the block before it. A url kept twice keeps its
                    // later block.
                    if (current != null) { current.Text = words.ToString(); kept[current.Url] = current; }
                    int separator = raw.IndexOf('\t');
                    // A header without a tab discards the lines after it, up to the next "#part".
                    if (separator < 0) { current = null; continue; }
                    current = new Record { Url = raw.Substring(6, separator - 6), Key = raw.Substring(separator + 1) };
                    words = new StringBuilder();
                }
                else if (current != null) words.Append(raw).Append('\n');
            }
            if (current != null) { current.Text = words.ToString(); kept[current.Url] = current; }
            return kept;
        }

        private static string Sum(string text)
        {
            using (MD5 md = MD5.Create()) return Hex(md.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        private static string Hex(byte[] bytes)
        {
            StringBuilder hex = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) hex.Append(b.ToString("x2"));
            return hex.ToString();
        }

        private static void Replace(string path, string text)
        {
            string partwritten = path + ".new";
            File.WriteAllText(partwritten, text, new UTF8Encoding(false));
            // File.Move does not overwrite on this framework, so the old file is deleted first. A
            // stop between the two leaves only the ".new" file.
            if (File.Exists(path)) File.Delete(path);
            File.Move(partwritten, path);
        }

        // The sum of the game's record when the cubes were last kept: the first line of the kept
        // file. null is unknown.
        private static string GameWas()
        {
            try
            {
                if (!File.Exists(Mine)) return null;
                using (StreamReader r = new StreamReader(Mine))
                {
                    string line = r.ReadLine();
                    return line != null && line.StartsWith("#game ", StringComparison.Ordinal) ? line.Substring(6) : null;
                }
            }
            catch (Exception) { return null; }
        }

        // The fingerprint of every program that is loaded into the game, by the version ids of
        // their modules.
        private static string Libraries()
        {
            List<string> ids = new List<string>();
            foreach (AssemblyLoader.LoadedAssembly lib in AssemblyLoader.loadedAssemblies)
            {
                if (lib == null || lib.assembly == null) continue;
                // The module version id differs with each build of an assembly. The name stands in
                // when it cannot be read.
                try { ids.Add(lib.assembly.ManifestModule.ModuleVersionId.ToString("N")); }
                catch (Exception) { ids.Add(lib.name ?? "?"); }
            }
            // Sorted, so that the order in which the programs load does not change the sum.
            ids.Sort(StringComparer.Ordinal);
            return Sum(string.Join(" ", ids.ToArray()));
        }

        private static string Parts(int n) { return n + (n == 1 ? " part" : " parts"); }

        // Gives the kept cubes of the parts whose mark is unchanged back to the game's record,
        // before the game loads its parts.
        private static void HandOver()
        {
            Stopwatch all = Stopwatch.StartNew();
            // Everything from an earlier hand-over is cleared, so that Keep sees only this start's
            // work.
            looked = true; gave = gone = 0; held.Clear(); marks = null; before = null;

            string text = File.Exists(Game) ? File.ReadAllText(Game) : null;
            string gameWas = GameWas();
            // The record summing to what was kept means the game kept its own record since the
            // last start. Every part it had is still in it, and nothing need be written.
            if (text != null && gameWas != null && Sum(text) == gameWas)
            {
                Report = "The game's record of its parts' drag cubes is as it was left: nothing to hand back.";
                return;
            }

            string head = null;
            List<Record> blocks = text == null ? new List<Record>() : Blocks(text, out head);
            if (blocks == null) { Report = "The game's record of its parts' drag cubes is not laid out as the game writes it: left alone."; Warm.Log(Report); return; }

            // A record of another version of the game is not used.
            string version = "\tversion = " + Versioning.VersionString;
            // When the game's version is not in the head, the game's blocks are dropped and a head
            // of this version is laid, so the written record is one the game accepts.
            if (head == null || !head.Contains(version + "\n")) { blocks.Clear(); head = "PART_DATABASE\n{\n" + version + "\n}\n"; }

            before = new HashSet<string>();
            foreach (Record block in blocks) before.Add(block.Url);

            string librariesWere;
            Dictionary<string, Record> kept = Mined(out gameWas, out librariesWere);
            marks = new Marker();

            // The parts that are not kept, and those whose cubes in the game's record differ from
            // the kept ones, are marked now, before anything is given.
            foreach (string url in new List<string>(marks.All))
                if (!kept.ContainsKey(url)) marks.Of(url);
            // Keep reuses a kept mark only when the text is unchanged, so a part whose cubes
            // differ needs a fresh mark made now.
            foreach (Record block in blocks)
            {
                Record saved;
                if (kept.TryGetValue(block.Url, out saved) && saved.Text != block.Text) marks.Of(block.Url);
            }

            // Every part has been marked above by now, so Keep can still keep them all.
            if (kept.Count == 0) { Report = "No part's drag cubes are kept yet: they are, from this start on."; Warm.Log(Report); return; }

            // A part is given its kept cubes only when its mark is what it was when they were kept.
            List<Record> give = new List<Record>();
            foreach (Record record in kept.Values)
            {
                // Cubes already in the game's record are the game's own, and are neither replaced
                // nor counted as gone.
                if (before.Contains(record.Url)) continue;      // the game's record has them
                string mark = marks.Of(record.Url);
                // A kept url with no part config this start is neither given nor counted as gone.
                if (mark == null) continue;     // no part of this url
                if (mark == record.Key) give.Add(record);
                else gone++;
            }
            if (give.Count == 0) { Report = gone > 0 ? "The game makes the drag cubes of " + Parts(gone) + " again: what was kept of them is of parts that have changed since." : "The game has every part's drag cubes that is kept here: nothing to hand back."; Warm.Log(Report); return; }

            // A few parts are left for the game to make, to check what is kept; more of them when
            // the programs have changed since.
            int tried = librariesWere == Libraries() ? Sample : Sample * 3;
            System.Random chosen = new System.Random();
            // Parts are held back only while more than four times as many are being given. With
            // tried at 4 and 18 parts to give, two are held (18, then 17, both above 16) and 16
            // are given.
            for (int t = 0; t < tried && give.Count > tried * 4; t++)
            {
                int k = chosen.Next(give.Count);
                // A held part is not written into the game's record, so the game computes its
                // cubes, and Keep compares them with this kept text.
                held[give[k].Url] = give[k].Text;
                give.RemoveAt(k);
            }

            StringBuilder laid = new StringBuilder(head, (text == null ? 0 : text.Length) + give.Count * 400);
            foreach (Record block in blocks) laid.Append(block.Text);
            foreach (Record record in give) laid.Append(record.Text);
            Replace(Game, laid.ToString());
            gave = give.Count;
            Report = "The drag cubes of " + Parts(gave) + " were handed back to the game, which had thrown its record of them away" + (gone > 0 ? "; " + Parts(gone) + " had changed, and the game makes those again" : "") + (held.Count > 0 ? "; " + held.Count + " more were left for the game to make, to check what is kept" : "") + ".";
            Warm.Log(Report + " (" + all.ElapsedMilliseconds + " ms)");
        }

        // Checks the cubes the game made again against what was kept, and keeps the cubes of the
        // game's record, each with the mark of what its part is made from.
        public static void Keep()
        {
            // Without the hand-over this start there are no marks, and the held set is empty.
            if (!looked) return;
            if (!File.Exists(Game)) return;

            Stopwatch all = Stopwatch.StartNew();
            string text = File.ReadAllText(Game);
            string head;
            List<Record> blocks = Blocks(text, out head);
            // A record without a PART_DATABASE block, or not laid out as the game writes, is not
            // kept.
            if (blocks == null || head == null) return;

            // The check: the cubes held back this start, against what the game computed for itself.
            int agreed = 0;
            string disagreed = null;
            if (held.Count > 0)
            {
                Dictionary<string, string> computed = new Dictionary<string, string>();
                foreach (Record block in blocks) computed[block.Url] = block.Text;
                foreach (KeyValuePair<string, string> sample in held)
                {
                    string made;
                    // A held part that the game did not write is neither counted nor failed.
                    if (!computed.TryGetValue(sample.Key, out made)) continue;
                    if (Alike(sample.Value, made)) agreed++;
                    else if (disagreed == null) disagreed = sample.Key;
                }
            }
            if (disagreed != null)
            {
                // What is kept is thrown away, and the game's record with it: the next start
                // computes every part's cubes again.
                try { File.Delete(Mine); File.Delete(Game); } catch (Exception) { }
                Report = "The check failed: the game made other drag cubes for " + disagreed + " than were kept for it. Everything kept was thrown away, and the game's own record with it: the next start makes every part's cubes again.";
                Warm.Log(Report);
                held.Clear();
                return;
            }

            string gameIs = Sum(text);
            // The kept file is rewritten only when the game's record differs from the one last
            // kept.
            if (gameIs != GameWas())
            {
                string gameWas, keptLibraries;
                Dictionary<string, Record> kept = Mined(out gameWas, out keptLibraries);
                StringBuilder laid = new StringBuilder(text.Length + blocks.Count * 48);
                int count = 0;
                int unstated = 0;
                foreach (Record record in blocks)
                {
                    // Blocks with no drag cube line are not kept.
                    if (record.Text.IndexOf("\tDRAG_CUBE\n", StringComparison.Ordinal) < 0) continue;
                    // The mark made this start, or else the kept one, when the kept cubes are the
                    // same as the game's.
                    string mark = marks != null ? marks.Made(record.Url) : null;
                    Record last;
                    // A kept mark is reused only when the game's cubes are the very text kept with
                    // it. Otherwise the mark would vouch for cubes it was never made with.
                    if (mark == null && kept.TryGetValue(record.Url, out last) && last.Text == record.Text) mark = last.Key;
                    // A part with no mark that still exists is counted, so the kept file is
                    // flagged as not whole. Parts that are gone are left out without a count.
                    if (mark == null) { if (marks == null || marks.Has(record.Url)) unstated++; continue; }
                    laid.Append("#part ").Append(record.Url).Append('\t').Append(mark).Append('\n');
                    laid.Append(record.Text);
                    count++;
                }
                Directory.CreateDirectory(Warm.Folder);
                // The "#game" line must come first, for GameWas reads only the first line. "not
                // whole" never equals a sum, so the next start hands over again and marks the
                // parts left out here.
                Replace(Mine, "#game " + (unstated > 0 ? "not whole" : gameIs) + "\n#libraries " + Libraries() + "\n" + laid);
                Warm.Log("the drag cubes of " + Parts(count) + " kept, each with the mark of what the part is made from" + (unstated > 0 ? "; " + unstated + " more at the next start" : "") + " (" + all.ElapsedMilliseconds + " ms)");
            }
            marks = null;
            if (held.Count > 0)
            {
                Report += " The check: the game made the cubes of " + agreed + " of them again, and they came out as they were kept.";
                Warm.Log("the check: the drag cubes of " + Parts(agreed) + ", made again by the game, came out as they were kept");
            }
            held.Clear();
        }

        // Whether two blocks of drag cubes say the same: line by line, with numbers agreeing to
        // within two percent.
        private static bool Alike(string made, string saved)
        {
            if (made == saved) return true;
            string[] a = made.Split('\n'), b = saved.Split('\n');
            // Differing line counts mean different cubes, with no matching of lines.
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] == b[i]) continue;
                // Tokens are compared in order. A name that differs, or a token that is not a
                // number on either side, makes the blocks differ.
                string[] ta = a[i].Split(new[] { ',', ' ', '\t', '=' }, StringSplitOptions.RemoveEmptyEntries);
                string[] tb = b[i].Split(new[] { ',', ' ', '\t', '=' }, StringSplitOptions.RemoveEmptyEntries);
                if (ta.Length != tb.Length) return false;
                for (int j = 0; j < ta.Length; j++)
                {
                    if (ta[j] == tb[j]) continue;
                    double x, y;
                    if (!double.TryParse(ta[j], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                        || !double.TryParse(tb[j], NumberStyles.Float, CultureInfo.InvariantCulture, out y)) return false;
                    // Numbers agree within 2% of the larger magnitude, but never closer than 0.02
                    // apart. 50 and 50.9 agree, since 0.9 is within 1.018. 0.010 and 0.025 agree,
                    // since 0.015 is within 0.02.
                    if (Math.Abs(x - y) > 0.02 * Math.Max(1.0, Math.Max(Math.Abs(x), Math.Abs(y)))) return false;
                }
            }
            return true;
        }

        // The mark of what a part is made from: its settings, the time stamps of its config file,
        // of the textures beside it and of its models, and the builds of the code of its part class
        // and its modules, with their base classes.
        private sealed class Marker
        {
            private readonly Dictionary<string, UrlDir.UrlConfig> parts = new Dictionary<string, UrlDir.UrlConfig>();
            private readonly Dictionary<string, string> models = new Dictionary<string, string>();
            private readonly Dictionary<Assembly, string> builds = new Dictionary<Assembly, string>();
            private readonly Dictionary<string, string> made = new Dictionary<string, string>();
            private readonly StringBuilder words = new StringBuilder(8192);
            private readonly MD5 md5 = MD5.Create();

            public Marker()
            {
                foreach (UrlDir.UrlConfig part in GameDatabase.Instance.GetConfigs("PART"))
                    if (part != null && part.url != null && !parts.ContainsKey(part.url)) parts[part.url] = part;
                foreach (UrlDir.UrlFile model in GameDatabase.Instance.databaseModelFiles)
                    if (model != null && model.url != null) models[model.url] = model.fileTime.Ticks.ToString(CultureInfo.InvariantCulture);
            }

            public IEnumerable<string> All { get { return parts.Keys; } }

            public bool Has(string url) { return parts.ContainsKey(url); }

            // The mark made of a part this start, if any.
            public string Made(string url)
            {
                string mark;
                return made.TryGetValue(url, out mark) ? mark : null;
            }

            // The mark of a part; null when there is no part of this url.
            public string Of(string url)
            {
                string mark;
                if (made.TryGetValue(url, out mark)) return mark;
                UrlDir.UrlConfig part;
                // An unknown url is remembered as having no mark, so it is looked up only once.
                if (!parts.TryGetValue(url, out part)) { made[url] = null; return null; }

                words.Length = 0;
                Walk(part.config);
                words.Append("|cfg ").Append(part.parent.fileTime.Ticks);
                UrlDir folder = part.parent.parent;
                if (folder != null)
                    foreach (UrlDir.UrlFile file in folder.files)
                        if (file.fileType == UrlDir.FileType.Texture) words.Append("|m ").Append(file.url).Append(' ').Append(file.fileTime.Ticks);
                foreach (ConfigNode node in part.config.GetNodes("MODEL"))
                {
                    string model = node.GetValue("model");
                    if (model == null) continue;
                    string time;
                    // A model the database does not list is marked with "?", and stays the same
                    // until it appears.
                    words.Append("|M ").Append(model).Append(' ').Append(models.TryGetValue(model, out time) ? time : "?");
                }
                Code(typeof(Part), part.config.GetValue("module"));
                foreach (ConfigNode node in part.config.GetNodes("MODULE")) Code(typeof(PartModule), node.GetValue("name"));
                // The one builder is shared, so Of must not be entered again while it is building
                // a mark.
                mark = Hex(md5.ComputeHash(Encoding.UTF8.GetBytes(words.ToString())));
                made[url] = mark;
                return mark;
            }

            private void Walk(ConfigNode node)
            {
                // Values come before nested nodes, in their order, so reordering the settings
                // changes the mark.
                words.Append(node.name).Append('{');
                for (int i = 0, n = node.values.Count; i < n; i++)
                {
                    ConfigNode.Value value = node.values[i];
                    words.Append(value.name).Append('=').Append(value.value).Append('\n');
                }
                for (int i = 0, n = node.nodes.Count; i < n; i++) Walk(node.nodes[i]);
                words.Append('}');
            }

            private void Code(Type root, string name)
            {
                if (string.IsNullOrEmpty(name)) return;
                Type type = null;
                try { type = AssemblyLoader.GetClassByName(root, name); } catch (Exception) { }
                // A class that cannot be found is marked by its name, so its appearing later
                // changes the mark.
                if (type == null) { words.Append("|c ").Append(name).Append(" ?"); return; }
                // Every base class below MonoBehaviour adds its assembly's build, so rebuilding a
                // base library changes the mark too.
                for (; type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    string build;
                    if (!builds.TryGetValue(type.Assembly, out build))
                    {
                        try { build = type.Assembly.ManifestModule.ModuleVersionId.ToString("N"); }
                        catch (Exception) { build = type.Assembly.FullName; }
                        builds[type.Assembly] = build;
                    }
                    words.Append("|c ").Append(build);
                }
            }
        }
    }
}
