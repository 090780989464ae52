// Stand-in for the game's own code (Assembly-CSharp.dll): its add-ons and assemblies, scenes, events,
// paths, version, flight globals and localiser, each as plain as the mods' calls and the stand-in's own
// loading need.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly = -2 }
    public Startup startup;
    public bool once;
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

public static class AssemblyLoader
{
    public class LoadedAssembly
    {
        public string name;
        public Assembly assembly;
        public LoadedAssembly(Assembly assembly, string name) { this.assembly = assembly; this.name = name; }
    }

    public static readonly List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();

    // The first class of that name, of the given kind, in the loaded assemblies.
    public static Type GetClassByName(Type baseType, string name)
    {
        foreach (var a in loadedAssemblies)
            foreach (var t in a.assembly.GetTypes())
                if (t.Name == name && baseType.IsAssignableFrom(t)) return t;
        return null;
    }
}

public enum GameScenes { LOADING = 0, MAINMENU = 2 }

public static class HighLogic
{
    public static GameScenes LoadedScene;
}

public class EventData<T>
{
    public delegate void OnEvent(T data);
    private readonly List<OnEvent> heard = new List<OnEvent>();
    public void Add(OnEvent evt) { heard.Add(evt); }
    public void Remove(OnEvent evt) { heard.Remove(evt); }
    public void Fire(T data) { foreach (var e in heard.ToArray()) e(data); }
}

public static class GameEvents
{
    public static readonly EventData<GameScenes> onLevelWasLoaded = new EventData<GameScenes>();
}

public static class KSPUtil
{
    public static string ApplicationRootPath = "";
}

public static class Versioning
{
    public static string VersionString { get { return "1.12.5"; } }
}

// The globals of a flight: none while loading, so each ask searches the scene.
public class FlightGlobals : MonoBehaviour
{
    private static FlightGlobals _fetch;

    public static FlightGlobals fetch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            if (_fetch == null) _fetch = FindObjectOfType<FlightGlobals>();
            return _fetch;
        }
    }
}

namespace KSP.Localization
{
    // Answers a #tag from the Localization nodes of the game's configs, in the current language.
    public static class Localizer
    {
        public static string CurrentLanguage = "en-us";
        private static Dictionary<string, string> tags;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Format(string template)
        {
            if (template == null || !template.StartsWith("#")) return template;
            if (tags == null)
            {
                tags = new Dictionary<string, string>();
                foreach (var c in GameDatabase.Instance.GetConfigs("Localization"))
                    foreach (var language in c.config.GetNodes(CurrentLanguage))
                        foreach (var v in language.values) tags[v.name] = v.value;
            }
            return tags.TryGetValue(template, out var text) ? text : template;
        }
    }
}
