// The start: does the game's part on the game folder given to it. It lists the game's and the mods'
// assemblies in GameData's order, makes the loading screen with its loaders, starts each Instantly
// add-on, runs frames until every loader is ready, then goes to the main menu. Every log line goes to
// the standard output.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 1 || !Directory.Exists(Path.Combine(args[0], "GameData")))
        {
            Console.Error.WriteLine("usage: Start <game folder, holding GameData>");
            return 2;
        }
        KSPUtil.ApplicationRootPath = Path.GetFullPath(args[0]).TrimEnd('/') + "/";
        var gameData = KSPUtil.ApplicationRootPath + "GameData/";

        // the mods' assemblies, and KSP Community Fixes where its folder is there, in GameData's order
        var mods = Directory.GetFiles(gameData, "*.dll", SearchOption.AllDirectories)
            .Where(f => !f.Contains("/PluginData/")).Select(f => f.Substring(gameData.Length)).ToList();
        if (Directory.Exists(gameData + "KSPCommunityFixes")) mods.Add("KSPCommunityFixes/KSPCommunityFixes.dll");
        mods.Sort(StringComparer.OrdinalIgnoreCase);
        AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(typeof(Part).Assembly, "Assembly-CSharp"));
        AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            AssemblyLoader.loadedAssemblies.Select(a => a.assembly).FirstOrDefault(a => a.GetName().Name == new AssemblyName(e.Name).Name);
        foreach (var url in mods)
        {
            var file = url.StartsWith("KSPCommunityFixes/") && !File.Exists(gameData + url)
                ? Path.Combine(AppContext.BaseDirectory, "KSPCommunityFixes.dll") : gameData + url;
            var assembly = Assembly.LoadFrom(file);
            AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly(assembly, assembly.GetName().Name));
            Debug.Log("AssemblyLoader: loaded " + url);
        }

        HighLogic.LoadedScene = GameScenes.LOADING;
        var screen = new GameObject("LoadingScreen").AddComponent<LoadingScreen>();
        screen.loaders.Add(new GameObject("ExpansionsLoader").AddComponent<ExpansionsLoader>());
        screen.loaders.Add(new GameObject("GameDatabase").AddComponent<GameDatabase>());
        screen.loaders.Add(new GameObject("PartLoader").AddComponent<PartLoader>());

        foreach (var a in AssemblyLoader.loadedAssemblies)
            foreach (var t in a.assembly.GetTypes())
            {
                var addon = t.GetCustomAttribute<KSPAddon>();
                if (addon != null && addon.startup == KSPAddon.Startup.Instantly && typeof(MonoBehaviour).IsAssignableFrom(t))
                    new GameObject(t.Name).AddComponent(t);
            }

        int frames = 0;
        for (; !screen.loaders.All(l => l.IsReady()); frames++)
        {
            if (frames == 100000) { Debug.Log("the loading screen never finished"); return 1; }
            Frame();
        }
        Debug.Log("LoadingScreen: done after " + frames + " frames");
        HighLogic.LoadedScene = GameScenes.MAINMENU;
        GameEvents.onLevelWasLoaded.Fire(GameScenes.MAINMENU);
        Frame();
        Debug.Log("MainMenu: the main menu is up");
        return 0;
    }

    static readonly HashSet<MonoBehaviour> started = new HashSet<MonoBehaviour>();

    // One frame: Start for each behaviour that has not had it, then Update for each.
    static void Frame()
    {
        var all = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>().Where(b => b.enabled).ToList();
        foreach (var b in all)
            if (b && started.Add(b)) MonoBehaviour.Send(b, "Start");
        foreach (var b in all)
            if (b) MonoBehaviour.Send(b, "Update");
    }
}
