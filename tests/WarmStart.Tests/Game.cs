/*
 * Builds a throwaway game folder from the sample game's GameData, leaving out every PluginData
 * folder so no kept state comes along, and adds any number of generated parts. It runs the start
 * program on that folder with dotnet, then returns stdout and stderr together after asserting a
 * zero exit code and a reached main menu. Tests change files and settings in Folder between runs,
 * and Dispose deletes the folder.
 */
using System.Diagnostics;
using Xunit;

namespace WarmStart.Tests;

// A fresh copy of the sample game folder, with the mod in it, played by the start as a process of its own.
sealed class Game : IDisposable
{
    public static readonly string Root = Up(AppContext.BaseDirectory);
    /// <summary>
    /// The name of the parent of the output folder, e.g. .../bin/Debug/net10.0/ gives Debug, picks
    /// the matching build of Start.
    /// </summary>
    public static readonly string Config = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/')).Parent.Name;
    public readonly string Folder = Directory.CreateTempSubdirectory("warmstart").FullName + "/";

    static string Up(string at) => File.Exists(Path.Combine(at, "WarmStart.slnx")) ? at : Up(Path.GetDirectoryName(at.TrimEnd('/')));

    public Game(int parts = 0)
    {
        var from = Path.Combine(Root, "stubs/SampleGame/");
        foreach (var f in Directory.GetFiles(from + "GameData", "*", SearchOption.AllDirectories))
            if (!f.Contains("/PluginData/")) Write(f.Substring(from.Length), File.ReadAllBytes(f));
        // parts of a harmless kind, sharing one model and one title
        for (int i = 0; i < parts; i++)
            Write($"GameData/Extra/p{i}/part.cfg", $"PART\n{{\n\tname = extra{i}\n\tMODEL\n\t{{\n\t\tmodel = Squad/Parts/Shared/tank\n\t}}\n\ttitle = #autoLOC_tank_title\n}}\n");
    }

    public void Write(string file, string text) => Write(file, System.Text.Encoding.UTF8.GetBytes(text));

    public void Write(string file, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Folder + file));
        File.WriteAllBytes(Folder + file, bytes);
    }

    public void Settings(string text) => Write("GameData/WarmStart/PluginData/settings.txt", text);

    public string Run()
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(Root, "stubs/Start/bin", Config, "net10.0/Start.dll"));
        start.ArgumentList.Add(Folder);
        using var p = Process.Start(start);
        var log = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, log);
        Assert.Contains("MainMenu: the main menu is up", log);
        return log;
    }

    /// <summary>
    /// Counts lines that contain the text, not occurrences: a line holding it twice counts once.
    /// </summary>
    public static int Count(string log, string text) => log.Split('\n').Count(l => l.Contains(text));

    public void Dispose() => Directory.Delete(Folder, true);
}
