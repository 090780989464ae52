using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using UnityEngine;

namespace WarmStart
{
    // The models, read from disc a little at a time. Each step reads .mu files through
    // the game's own reader for a slice of the frame's time and hands them to the
    // database, so the game's loader finds them already there.
    internal static class Models
    {
        const double Slice = 0.16;

        static int stage = -1; // -1: not looked yet, or left to the game; 0: waiting; 1: reading; 2: done
        static MethodInfo read;
        static List<UrlDir.UrlFile> files;
        static readonly List<KeyValuePair<UrlDir.UrlFile, DateTime>> passed = new List<KeyValuePair<UrlDir.UrlFile, DateTime>>();
        static readonly HashSet<string> theirs = new HashSet<string>();
        static int at;
        static int handed;
        static int refused;
        static double took;
        public static string Report = "";

        public static bool Busy { get { return stage == 0 || stage == 1; } }

        // The reader the game itself calls, found by signature: PartReader.Read, which
        // takes a file and hands back a GameObject. If any other loader reads .mu files,
        // the models are left to the game.
        public static void Begin()
        {
            // Every early return leaves stage at -1, so Busy is false and the game reads all
            // models itself.
            stage = -1;
            if (Warm.Dated == null)
            {
                Warm.Log("this game does not keep its files' dates where they were expected: models are left to it");
                return;
            }
            Type holder = typeof(PartLoader).Assembly.GetType("PartReader");
            read = holder == null ? null :
                holder.GetMethod("Read",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                    null, new Type[] { typeof(UrlDir.UrlFile) }, null);
            if (read == null || read.ReturnType != typeof(GameObject))
            {
                Warm.Log("the game's model reader is not as it was when this was written: models are left to it");
                return;
            }
            foreach (AssemblyLoader.LoadedAssembly what in AssemblyLoader.loadedAssemblies)
            {
                Type[] types;
                try { types = what.assembly.GetTypes(); }
                catch (ReflectionTypeLoadException broken) { types = broken.Types; }
                catch (Exception) { continue; }
                if (types == null)
                    continue;
                foreach (Type t in types)
                {
                    if (t == null || t == typeof(DatabaseLoaderModel_MU))
                        continue; // the game's own model loader: what this stands in for
                    if (!t.IsSubclassOf(typeof(DatabaseLoader<GameObject>)))
                        continue;
                    foreach (object attr in t.GetCustomAttributes(true))
                    {
                        DatabaseLoaderAttrib a = attr as DatabaseLoaderAttrib;
                        if (a != null && a.extensions != null && Array.IndexOf<string>(a.extensions, "mu") >= 0)
                        {
                            Warm.Log(t.FullName + " loads .mu files too: the models are left to the game");
                            return;
                        }
                    }
                }
            }
            stage = 0;
            Application.logMessageReceived += Heard;
            // Kept so Through removes the handler only if it was added.
            listening = true;
        }

        // The game logs each model its own loader reads. Such names are passed over,
        // so no model is read twice. Lines this logs itself are not counted.
        static bool mine;
        static bool listening;

        static void Heard(string text, string stack, LogType type)
        {
            if (mine || type != LogType.Log || text == null
                || !text.StartsWith("Load(Model): ", StringComparison.Ordinal))
                return;
            string url = text.Substring("Load(Model): ".Length);
            // The game may append this marker, and it is removed so the url matches f.url in Step.
            if (url.EndsWith(" OUT OF DATE", StringComparison.Ordinal))
                url = url.Substring(0, url.Length - " OUT OF DATE".Length);
            theirs.Add(url);
        }

        public static void Step()
        {
            if (stage != 0 && stage != 1)
                return;
            GameDatabase db = GameDatabase.Instance;
            if (db == null)
                return;
            if (stage == 0)
            {
                // Nothing starts until the game has read a model or the database holds one.
                if (theirs.Count == 0 && (db.databaseModel == null || db.databaseModel.Count == 0))
                    return;
                files = new List<UrlDir.UrlFile>();
                foreach (UrlDir.UrlFile f in db.root.GetFiles(UrlDir.FileType.Model))
                    if (f != null && f.fileExtension == "mu")
                        files.Add(f);
                at = 0;
                stage = 1;
            }
            {
                long start = Stopwatch.GetTimestamp();
                // SliceMs is in milliseconds, and Slice is in seconds. With SliceMs at 50, until
                // is start + 0.05 × Frequency ticks. Without SliceMs, each Step reads for up to
                // 0.16 s.
                long until = start + (long)((Warm.SliceMs != null ? Warm.SliceMs.Value / 1000d : Slice)
                    * Stopwatch.Frequency);
                object[] arg = new object[1];
                while (at < files.Count && Stopwatch.GetTimestamp() < until)
                {
                    UrlDir.UrlFile f = files[at];
                    // Checked again for each file, because the game may have read this model after
                    // the list was made. The database check keeps two copies from being added.
                    if (!theirs.Contains(f.url) && !db.ExistsModel(f.url))
                    {
                        // the log line is this reading's own, and is not taken for the game's
                        mine = true;
                        try { UnityEngine.Debug.Log("Load(Model): " + f.url); }
                        finally { mine = false; }
                        GameObject made;
                        // A reader that throws is counted like one that returns null: the file
                        // stays with the game.
                        try { arg[0] = f; made = read.Invoke(null, arg) as GameObject; }
                        catch (Exception) { made = null; }
                        if (made == null)
                            refused++; // not a model this reader is willing to make
                        else
                        {
                            made.transform.name = f.url; // the name the game's own carries
                            made.transform.parent = db.transform;
                            made.transform.localPosition = Vector3.zero;
                            made.transform.localRotation = Quaternion.identity;
                            // The stored model stays inactive under the database, at its origin.
                            made.SetActive(false);
                            db.databaseModel.Add(made);
                            db.databaseModelFiles.Add(f);
                            // The saved date is kept before it is overwritten on the next line, so
                            // Through can put every handed file's date back.
                            passed.Add(new KeyValuePair<UrlDir.UrlFile, DateTime>(f, f.fileTime));
                            Warm.Dated.SetValue(f, Warm.Never);
                            handed++;
                        }
                    }
                    // at advances for skipped and refused files alike, so each file is tried once.
                    at++;
                }
                // took adds up across frames, so the report gives the total reading time, not the
                // wall time.
                took += (Stopwatch.GetTimestamp() - start) / (double)Stopwatch.Frequency;
                if (at >= files.Count)
                {
                    // Busy turns false from here on, and Step does nothing more.
                    stage = 2;
                    Report = handed + " models read without a frame between them, in " + took.ToString("F1") + " s"
                        + (refused > 0 ? " (" + refused + " left to the game)" : "") + ".";
                    Warm.Log(handed + " models read without a frame between them, in "
                        + (took * 1000).ToString("F0") + " ms" + (refused > 0
                        ? "; " + refused + " the game's reader could not make, left to the game" : ""));
                }
            }
        }

        // The game is at the menu: the listener goes, and the files' dates are put back.
        // The models already read stay in the database.
        public static void Through()
        {
            if (listening)
            {
                Application.logMessageReceived -= Heard;
                listening = false;
            }
            theirs.Clear();
            foreach (KeyValuePair<UrlDir.UrlFile, DateTime> d in passed)
                Warm.Dated.SetValue(d.Key, d.Value);
            passed.Clear();
            files = null;
        }
    }
}
