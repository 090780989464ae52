using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using UnityEngine;

namespace WarmStart
{
    // The core's start. At waking it reads the settings, hands the game the expansions and puts in the
    // models read ahead and the door of the drag cubes; each frame of the loading screen it steps them;
    // at the first scene after it, it puts the files' dates back, keeps what is to be kept and logs each
    // part's report.
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public sealed class Warm : MonoBehaviour
    {
        // The field behind UrlDir.UrlFile.fileTime; null when the game has no such field.
        internal static readonly FieldInfo Dated = typeof(UrlDir.UrlFile).GetField("fileTime", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        // The date a handed model's file is given: never later than the database's last load, so the
        // game takes the model as unchanged.
        internal static readonly DateTime Never = DateTime.MinValue;

        // The slice setting in milliseconds; null when unset.
        internal static int? SliceMs;

        internal static string Folder { get { return KSPUtil.ApplicationRootPath + "GameData/WarmStart/PluginData/"; } }

        internal static void Log(string line) { Debug.Log("[Warm Start] " + line); }

        private static bool through;

        void Awake()
        {
            DontDestroyOnLoad(this);
            int ms;
            if (int.TryParse(Companion.Kept("slice"), NumberStyles.Integer, CultureInfo.InvariantCulture, out ms)) SliceMs = ms;
            try { Hand(); }
            catch (Exception e) { Log("the expansions could not be handed (" + e.Message + "): the game unpacks them itself"); }
            Models.Begin();
            Cubes.Begin();
            GameEvents.onLevelWasLoaded.Add(Loaded);
            Log("started" + (SliceMs != null ? " (models read for " + SliceMs + " ms a frame, as asked)" : ""));
        }

        void Update()
        {
            if (HighLogic.LoadedScene != GameScenes.LOADING) return;
            if (Models.Busy) Models.Step();
            Cubes.Place();
        }

        // The first scene after the loading screen: the dates go back, the cubes and the icons' kinds
        // are kept, and each report that says anything is logged.
        static void Loaded(GameScenes scene)
        {
            if (through || scene == GameScenes.LOADING) return;
            through = true;
            GameEvents.onLevelWasLoaded.Remove(Loaded);
            Models.Through();
            Cubes.Keep();
            if (Companion.IconsKeep != null) Companion.IconsKeep();
            foreach (string report in new[] { Models.Report, Cubes.Report, Said(Companion.TablesReport), Said(Companion.IconsReport), Said(Companion.WordsReport) })
                if (!string.IsNullOrEmpty(report)) Log(report.Trim());
        }

        static string Said(Func<string> report) { return report == null ? null : report(); }

        // The expansions' archives, each kept unpacked in the folder (unpacked anew only when the
        // archive's length or time changed) and handed to the game, which reads those copies instead of
        // unpacking the archives again. Where KSP Community Fixes reads the archives ahead, its reading is
        // stood aside first, or the expansions are left to the game.
        static void Hand()
        {
            string root = KSPUtil.ApplicationRootPath + "GameData/SquadExpansion/";
            List<string> archives = new List<string>();
            if (Directory.Exists(root))
                foreach (string folder in Directory.GetDirectories(root))
                    archives.AddRange(Directory.GetFiles(folder, "*.kspexpansion"));
            if (archives.Count == 0) return;

            Assembly fixes = null, harmony = null;
            foreach (AssemblyLoader.LoadedAssembly a in AssemblyLoader.loadedAssemblies)
                if (a != null && a.name == "KSPCommunityFixes") fixes = a.assembly;
                else if (a != null && a.name == "WarmStartHarmony") harmony = a.assembly;
            if (fixes != null)
            {
                Type aside = harmony == null ? null : harmony.GetType("WarmStartHarmony.Aside", false);
                MethodInfo preload = aside == null ? null : aside.GetMethod("Preload", BindingFlags.Public | BindingFlags.Static);
                if (preload == null)
                {
                    Log("KSP Community Fixes reads the expansions ahead, and without Warm Start's Harmony part it can't be stood aside: the expansions are left to the game");
                    return;
                }
                object[] said = { null };
                if (!(bool)preload.Invoke(null, said))
                {
                    Log("KSP Community Fixes' reading ahead of the expansions could not be stood aside, for " + said[0] + ": the expansions are left to the game");
                    return;
                }
            }

            LoadingScreen screen = LoadingScreen.Instance;
            LoadingSystem loader = screen == null || screen.loaders == null ? null : screen.loaders.Find(l => l is ExpansionsLoader);
            FieldInfo field = typeof(ExpansionsLoader).GetField("handed", BindingFlags.Instance | BindingFlags.NonPublic);
            Dictionary<string, string> handed = loader == null || field == null ? null : field.GetValue(loader) as Dictionary<string, string>;
            if (handed == null)
            {
                Log("the game's loading of the expansions is not as it was when this was written: they are left to it");
                return;
            }
            Dictionary<string, string> copies = new Dictionary<string, string>();
            foreach (string archive in archives)
            {
                string name = Path.GetFileName(Path.GetDirectoryName(archive));
                string copy = Folder + "expansions/" + name + "/", marked = Folder + "expansions/" + name + ".archive";
                FileInfo file = new FileInfo(archive);
                string mark = file.Length + ":" + file.LastWriteTimeUtc.Ticks;
                if (Directory.Exists(copy) && File.Exists(marked) && File.ReadAllText(marked) == mark)
                    Log("the expansion " + name + " is kept unpacked as it was");
                else
                {
                    if (Directory.Exists(copy)) Directory.Delete(copy, true);
                    if (File.Exists(marked)) File.Delete(marked);
                    ZipFile.ExtractToDirectory(archive, copy);
                    File.WriteAllText(marked, mark);
                    Log("the expansion " + name + " unpacked into " + copy);
                }
                copies[name] = copy;
            }
            foreach (KeyValuePair<string, string> c in copies) handed[c.Key] = c.Value;
            Companion.Handed = true;
            Log("the game is handed the unpacked copies of " + copies.Count + (copies.Count == 1 ? " expansion" : " expansions"));
        }
    }
}
