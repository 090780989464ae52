/*
 * Loads the two built mod assemblies and calls their private members by reflection, checking each
 * rule the mod keeps against small hand-made inputs. Call and Field find members by name, so every
 * test depends on the type and member names it passes. Several members read or change static state
 * in the loaded assemblies, such as lists, tables and the game's event lists, so what one test
 * leaves behind is still there for the next. Core is loaded before Companion so that Companion's
 * references to WarmStart can be resolved to it.
 */
using System.Collections;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace WarmStart.Tests;

// The rules the jobs rest on, called in the mod's own built assemblies.
public class Rules
{
    /// <summary>
    /// Static initialisers run in order, so Core is set before Companion loads; the resolve handler
    /// added by the first Load still returns null until then. Each path has its {0} filled from
    /// Game.Config and is joined to Game.Root.
    /// </summary>
    static readonly Assembly Core = Load("002_WarmStart/bin/{0}/net48/WarmStart.dll"), Companion = Load("001_WarmStartHarmony/bin/{0}/net48/WarmStartHarmony.dll");

    static Assembly Load(string path)
    {
        // Every call adds another handler; all of them answer any name starting "WarmStart," with
        // the one Core assembly.
        AppDomain.CurrentDomain.AssemblyResolve += (_, e) => e.Name.StartsWith("WarmStart,") ? Core : null;
        return Assembly.LoadFrom(Path.Combine(Game.Root, string.Format(path, Game.Config)));
    }

    /// <summary>
    /// GetMethod by bare name throws if the method is overloaded. Invoke writes out-parameter
    /// values back into args, which Blocks and Ask read afterwards.
    /// </summary>
    static object Call(Assembly a, string type, string method, params object[] args) =>
        a.GetType(type).GetMethod(method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, args);

    /// <summary>
    /// Only static non-public fields are found.
    /// </summary>
    static object Field(Assembly a, string type, string field) =>
        a.GetType(type).GetField(field, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);

    static bool Alike(string made, string saved) => (bool)Call(Core, "WarmStart.Cubes", "Alike", made, saved);

    /// <summary>
    /// The second slot of args starts null and holds the head after the call, because Invoke copies
    /// the out value back into the array.
    /// </summary>
    static IList Blocks(string text, out string head)
    {
        var args = new object[] { text, null };
        var blocks = (IList)Call(Core, "WarmStart.Cubes", "Blocks", args);
        head = (string)args[1];
        return blocks;
    }

    [Fact]
    public void The_record_of_the_cubes_is_read_only_in_the_layout_the_game_writes()
    {
        // head is the text before the first PART and comes back unchanged; the second PART has no
        // url, so it yields no block and the list holds just one entry.
        const string head = "PART_DATABASE\n{\n\tversion = 1.12.5\n}\n", part = "PART\n{\n\turl = A/b/c\n\tDRAG_CUBE\n\t{\n\t\tcube = Default, 1\n\t}\n}\n";
        var blocks = Blocks(head + part + "PART\n{\n\tstamp = 1\n}\n", out var read);
        Assert.Equal(head, read);
        Assert.Equal("A/b/c", blocks[0].GetType().GetField("Url").GetValue(blocks[0]));
        Assert.Equal(part, blocks[0].GetType().GetField("Text").GetValue(blocks[0]));
        Assert.Single(blocks);
        // Null comes back for a top-level block other than PART, for a brace left unclosed, and
        // for an opening brace on the name's line.
        Assert.Null(Blocks(head + "OTHER\n{\n}\n", out _));
        Assert.Null(Blocks("PART\n{\n\turl = A/b/c\n", out _));
        Assert.Null(Blocks("PART {\n}\n", out _));
    }

    [Fact]
    public void Kept_cubes_are_alike_only_line_by_line_with_numbers_within_two_percent()
    {
        // 50 against 50.9 differs by 1.8 percent and passes, while 50 against 52 differs by 4
        // percent and fails; 0.010 against 0.025 also passes, so small numbers are not held to the
        // percentage alone.
        Assert.True(Alike("cube = Default, 50, 0.010\n", "cube = Default, 50.9, 0.025\n"));
        Assert.False(Alike("cube = Default, 50\n", "cube = Default, 52\n"));
        Assert.False(Alike("cube = Default, 1\n", "cube = Other, 1\n"));
        // A different name, an extra number or a missing line each makes the cubes unlike.
        Assert.False(Alike("cube = Default, 1\n", "cube = Default, 1, 1\n"));
        Assert.False(Alike("a\nb\n", "a\n"));
    }

    [Fact]
    public void The_games_own_model_lines_are_passed_over_and_the_handed_files_dates_put_back()
    {
        var file = new UrlDir.UrlFile { fileTime = new DateTime(2020, 1, 2) };
        // passed is a static list, so the entry added here stays in it after the test.
        var passed = (List<KeyValuePair<UrlDir.UrlFile, DateTime>>)Field(Core, "WarmStart.Models", "passed");
        passed.Add(new KeyValuePair<UrlDir.UrlFile, DateTime>(file, file.fileTime));
        // The file's time is cleared so that the assertion can only pass if Through writes the
        // saved time back.
        file.fileTime = DateTime.MinValue;
        Call(Core, "WarmStart.Models", "Through");
        Assert.Equal(new DateTime(2020, 1, 2), file.fileTime);

        var theirs = (HashSet<string>)Field(Core, "WarmStart.Models", "theirs");
        // Heard takes a log message, stack trace and log type; only the ordinary log line ending
        // OUT OF DATE adds its name, and the warning without that ending adds nothing.
        Call(Core, "WarmStart.Models", "Heard", "Load(Model): A/b OUT OF DATE", "", LogType.Log);
        Call(Core, "WarmStart.Models", "Heard", "Load(Model): A/c", "", LogType.Warning);
        Assert.Equal(new[] { "A/b" }, theirs);
    }

    [Fact]
    public void A_table_puts_in_what_arrives_at_the_end_and_is_built_anew_on_any_other_change()
    {
        var type = Companion.GetType("WarmStartHarmony.Table`1").MakeGenericType(typeof(string));
        // The key function maps each string to itself; the two flags are passed as they stand.
        var table = Activator.CreateInstance(type, new Func<string, string>(s => s), false, true);
        int Find(List<string> l, string name, string how = "Find") => (int)type.GetMethod(how).Invoke(table, new object[] { l, name });
        int Made() => (int)type.GetField("Made").GetValue(table);
        var list = new List<string> { "a/x", "b/y" };
        Assert.Equal(1, Find(list, "b/y"));
        list.Add("c/z");
        // Appending c/z is taken into the existing table, so Made, the count of builds, stays at
        // 1.
        Assert.Equal(2, Find(list, "c/z"));
        Assert.Equal(1, Made());
        // An insert at the front moves every index, so the next Find rebuilds the table: b/y is
        // now at 2 and Made reaches 2.
        list.Insert(0, "d/w");
        Assert.Equal(2, Find(list, "b/y"));
        // From "c", FindIn gives 3, where c/z now stands; the lookup for "B/Y" fails, so case
        // matters with these flags.
        Assert.Equal(3, Find(list, "c", "FindIn"));
        Assert.Equal(-1, Find(list, "B/Y"));
        Assert.Equal(2, Made());
    }

    public class Waking : MonoBehaviour { void Awake() { } }
    public class Iconic : PartModule { public override void OnIconCreate() { } }

    [Fact]
    public void Icons_trust_the_kinds_that_do_nothing_and_leave_those_with_their_own_icon_to_the_game()
    {
        // Kind gives 0 for the game's renderer, highlighter and variants types, 1 for a behaviour
        // with its own Awake, and -1 for a module that overrides OnIconCreate.
        int Kind(Type t) => (int)Call(Companion, "WarmStartHarmony.Icons", "Kind", t);
        Assert.Equal(0, Kind(typeof(MeshRenderer)));
        Assert.Equal(0, Kind(typeof(Highlighting.Highlighter)));
        Assert.Equal(0, Kind(typeof(ModulePartVariants)));
        Assert.Equal(1, Kind(typeof(Waking)));
        Assert.Equal(-1, Kind(typeof(Iconic)));
    }

    [Fact]
    public void Only_what_keeps_to_its_child_of_the_root_is_copied_from_below_it()
    {
        bool Below(Component c, bool lit, Transform root) => (bool)Call(Companion, "WarmStartHarmony.Icons", "Below", c, c.GetType(), lit, root);
        var root = new GameObject("part").transform;
        var child = new GameObject("model").transform;
        child.SetParent(root, false);
        var skinned = child.gameObject.AddComponent<SkinnedMeshRenderer>();
        // A skinned renderer on the child passes until one of its bones is the root itself.
        Assert.True(Below(skinned, true, root));
        skinned.bones = new[] { root };
        Assert.False(Below(skinned, true, root));
        // On the root, a Light passes and a MeshFilter does not; the particle system on the child
        // passes only when lit is true.
        Assert.True(Below(root.gameObject.AddComponent<Light>(), true, root));
        Assert.False(Below(root.gameObject.AddComponent<MeshFilter>(), true, root));
        var sparks = child.gameObject.AddComponent<ParticleSystem>();
        Assert.True(Below(sparks, true, root));
        Assert.False(Below(sparks, false, root));
    }

    [Fact]
    public void A_variants_model_is_given_its_own_copy_of_every_material()
    {
        var model = new GameObject("model");
        var looks = model.AddComponent<MeshRenderer>();
        var shader = Shader.Find("Standard");
        var theirs = new[] { new Material(shader), new Material(shader) };
        // A clone of the array is handed over so that theirs keeps the original materials to
        // compare against.
        looks.sharedMaterials = (Material[])theirs.Clone();
        Call(Companion, "WarmStartHarmony.Icons", "OwnMaterials", model.transform);
        Assert.DoesNotContain(looks.sharedMaterials, m => theirs.Contains(m));
    }

    [Fact]
    public void What_earlier_starts_learnt_of_the_icons_is_recalled_only_for_an_unchanged_assembly()
    {
        // The root path is a new temporary folder and must end in a slash, because later paths are
        // joined to it by plain concatenation.
        KSPUtil.ApplicationRootPath = Directory.CreateTempSubdirectory("warmstart").FullName + "/";
        var stamp = Call(Companion, "WarmStartHarmony.Icons", "Stamp", typeof(Part).Assembly);
        Directory.CreateDirectory(KSPUtil.ApplicationRootPath + "GameData/WarmStart/PluginData");
        // Each line holds a verdict, an assembly name, a stamp and a type name, separated by tabs.
        // Only the first line carries the current stamp and a type, so ModuleUnfolding is recalled
        // as -1, ModuleComet is skipped for its differing stamp, and the line with no type name
        // does not count, leaving fromBefore at 1.
        File.WriteAllText(KSPUtil.ApplicationRootPath + "GameData/WarmStart/PluginData/icon-kinds.txt",
            $"never\tAssembly-CSharp\t{stamp}\tModuleUnfolding\ntrusted\tAssembly-CSharp\t1:2\tModuleComet\nnever\tAssembly-CSharp\t{stamp}\n");
        Call(Companion, "WarmStartHarmony.Icons", "Recall");
        var kinds = (Dictionary<Type, int>)Field(Companion, "WarmStartHarmony.Icons", "kinds");
        Assert.Equal(-1, kinds[typeof(ModuleUnfolding)]);
        Assert.False(kinds.ContainsKey(typeof(ModuleComet)));
        Assert.Equal(1, Field(Companion, "WarmStartHarmony.Icons", "fromBefore"));
    }

    [Fact]
    public void Words_are_given_from_the_table_and_put_away_at_the_first_difference()
    {
        bool Ask(out string said, out bool checking)
        {
            var args = new object[] { "#t", null, null };
            var through = (bool)Call(Companion, "WarmStartHarmony.Words", "Ask", args);
            said = (string)args[1];
            checking = (bool)args[2];
            return through;
        }
        // Before any answer is kept, Ask returns true, so the lookup goes through.
        Assert.True(Ask(out _, out _));
        Call(Companion, "WarmStartHarmony.Words", "Answered", "#t", "Fuel Tank", false);
        Assert.False(Ask(out var said, out _));
        Assert.Equal("Fuel Tank", said);
        bool checking;
        // Ask keeps giving the kept words until it sends one lookup through to be checked and sets
        // checking.
        while (!Ask(out _, out checking)) { }
        Assert.True(checking);
        // The localiser answers "Tank" where the table said "Fuel Tank", so the table is put away
        // and every later Ask goes through.
        Call(Companion, "WarmStartHarmony.Words", "Answered", "#t", "Tank", true);
        Assert.True(Ask(out _, out _));
        Assert.StartsWith("Words looked up once were put away this session: for \"#t\" the table said \"Fuel Tank\" and the localiser \"Tank\".",
            (string)Call(Companion, "WarmStartHarmony.Words", "Report"));
    }

    [Fact]
    public void No_flight_while_loading_stops_listening_once_the_getter_is_the_games_again()
    {
        // heard is the event's private list of listeners, read directly to count who is listening.
        var heard = (List<EventData<GameScenes>.OnEvent>)typeof(EventData<GameScenes>).GetField("heard", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(GameEvents.onLevelWasLoaded);
        HighLogic.LoadedScene = GameScenes.LOADING;
        Call(Companion, "WarmStartHarmony.NoFlightYet", "Begin", new HarmonyLib.Harmony("WarmStart.Tests"));
        // Single assumes no other listener was on the event before Begin.
        Assert.Single(heard);
        HighLogic.LoadedScene = GameScenes.MAINMENU;
        // Firing in the main menu makes the listener remove itself, leaving the list empty.
        GameEvents.onLevelWasLoaded.Fire(GameScenes.MAINMENU);
        Assert.Empty(heard);
    }

    [Fact]
    public void KSP_Community_Fixes_is_stood_aside_only_where_its_own_check_is_found()
    {
        var args = new object[] { null };
        Assert.False((bool)Call(Companion, "WarmStartHarmony.Aside", "Preload", args));
        Assert.Equal("it is not loaded", args[0]);
        // The test assembly is registered under the name KSPCommunityFixes, so the name is found
        // but not the check it is looked for by, and Preload gives a different reason.
        var other = new AssemblyLoader.LoadedAssembly(typeof(Rules).Assembly, "KSPCommunityFixes");
        AssemblyLoader.loadedAssemblies.Add(other);
        try { Assert.False((bool)Call(Companion, "WarmStartHarmony.Aside", "Preload", args)); }
        finally { AssemblyLoader.loadedAssemblies.Remove(other); }
        Assert.StartsWith("its loading of the expansions is not as it was", (string)args[0]);
    }
}
