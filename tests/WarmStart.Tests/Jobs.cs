/*
 * Each test builds a Game, runs the start one or more times while changing files, write times or
 * settings between runs, and asserts on the lines the mod and the sample game log. All runs of a
 * test share one folder, so what a run leaves in WarmStart/PluginData and in PartDatabase.cfg
 * shapes the next run.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using Xunit;

namespace WarmStart.Tests;

// Each job through the start, on a game folder, as a player runs it.
public class Jobs
{
    [Fact]
    public void The_start_plays_the_loading_screen_to_the_main_menu_with_both_parts_started()
    {
        using var game = new Game();
        var log = game.Run();
        Assert.Contains("[Warm Start] started", log);
        Assert.Contains("[Warm Start] look-ups by table are in", log);
        // Comparing positions in the log requires the mod's drag-cube step to be logged before the
        // game starts loading the parts.
        Assert.True(log.IndexOf("LoadingScreen: Warm Start: the parts' drag cubes") < log.IndexOf("LoadingScreen: Loading the parts"), log);
    }

    [Fact]
    public void Models_are_read_ahead_and_handed_and_a_refused_one_is_left_to_the_game()
    {
        using var game = new Game();
        // A .mu the mod cannot read is put among the models; the game then gets it and logs its
        // own load error with the file's full path.
        game.Write("GameData/Zed/broken.mu", "shell in=nowhere\n");
        var log = game.Run();
        Assert.Contains("[Warm Start] 2 models read without a frame between them, in 0.0 s (1 left to the game).", log);
        Assert.Contains("Model load error in '" + game.Folder + "GameData/Zed/broken.mu'", log);
        Assert.DoesNotContain("OUT OF DATE", log);
        Assert.Equal(4, Game.Count(log, "Load(Model): Squad/"));
    }

    [Fact]
    public void Drag_cubes_are_kept_handed_back_checked_and_thrown_away_when_they_disagree()
    {
        // Twenty added parts give 24 drag-cube builds, so the sample game brings 4 parts of its
        // own; the first run builds every one of them and keeps their cubes.
        using var game = new Game(20);
        var log = game.Run();
        Assert.Equal(24, Game.Count(log, "DragCubeSystem: Creating drag cubes"));
        Assert.Contains("the drag cubes of 24 parts kept", log);

        Assert.Contains("The game's record of its parts' drag cubes is as it was left", game.Run());

        // Deleting PartDatabase.cfg makes the game rebuild its part record, so the kept cubes of
        // 20 are handed back, while the game still builds 4 itself as the check, and those must
        // match what was kept.
        File.Delete(game.Folder + "PartDatabase.cfg");
        log = game.Run();
        Assert.Contains("The drag cubes of 20 parts were handed back to the game", log);
        Assert.Contains("The check: the game made the cubes of 4 of them again, and they came out as they were kept.", log);
        Assert.Equal(4, Game.Count(log, "DragCubeSystem: Creating drag cubes"));

        File.Delete(game.Folder + "PartDatabase.cfg");
        // The appended line changes p3's file, and its write time is set a minute ahead so p3 is
        // seen as changed and extra3's cubes are built again.
        game.Write("GameData/Extra/p3/part.cfg", File.ReadAllText(game.Folder + "GameData/Extra/p3/part.cfg") + "// changed\n");
        File.SetLastWriteTime(game.Folder + "GameData/Extra/p3/part.cfg", DateTime.Now.AddMinutes(1));
        log = game.Run();
        Assert.Contains("1 part had changed, and the game makes those again", log);
        Assert.Contains("DragCubeSystem: Creating drag cubes for part 'extra3'", log);

        File.Delete(game.Folder + "PartDatabase.cfg");
        var kept = game.Folder + "GameData/WarmStart/PluginData/cubes.txt";
        // One kept value is altered so the cubes the game builds disagree with it; after that
        // disagreement the kept file must be gone.
        File.WriteAllText(kept, File.ReadAllText(kept).Replace("cube = Default, 2.75", "cube = Default, 9.75"));
        log = game.Run();
        Assert.Contains("The check failed: the game made other drag cubes for ", log);
        Assert.False(File.Exists(kept));
    }

    [Fact]
    public void Look_ups_by_table_agree_with_the_game_through_flag_swaps_and_are_put_away_when_they_do_not()
    {
        using var game = new Game(4);
        game.Run();
        // a part's record gone stale is the game's to find and stamp again
        File.SetLastWriteTime(game.Folder + "GameData/Extra/p0/part.cfg", DateTime.Now.AddMinutes(1));
        // After the first run, only extra0's file is newer than the record, so the single
        // drag-cube line of this run must be for extra0.
        Assert.Equal(new[] { "DragCubeSystem: Creating drag cubes for part 'extra0'" }, game.Run().Split('\n').Where(l => l.StartsWith("DragCubeSystem")));

        // tablecheck = all asks for look-ups to be checked against the game's walk; the test then
        // requires at least 10 checked, all agreeing.
        game.Settings("tablecheck = all\n");
        // A swap from Flags/old to a sample texture, with a flag model whose look names Flags/old,
        // makes a look-up go through a swap.
        game.Write("GameData/Flags/swaps.cfg", "FLAG_SWAP\n{\n\tfrom = Flags/old\n\tto = Squad/Parts/Shared/metal\n}\n");
        game.Write("GameData/Flags/flag.mu", "flag\ncloth in=flag mesh=1,1,0.1 look=Flag:Flags/old\n");
        var log = game.Run();
        var said = Regex.Match(log, @"Look-ups by table: (\d+) so far .*; (\d+) of them checked against the game's own walk, and all the same");
        Assert.True(said.Success, log);
        Assert.True(int.Parse(said.Groups[2].Value) >= 10, log);

        // a chain of swaps deeper than the table follows
        var chain = string.Concat(Enumerable.Range(0, 9).Select(i => $"FLAG_SWAP\n{{\n\tfrom = Flags/f{i}\n\tto = Flags/f{i + 1}\n}}\n"));
        // Nine generated swaps (f0 to f1 up to f8 to f9) and one from f9 to metal make ten steps
        // from f0; the table gives nothing, the game's walk reaches metal, and that one
        // disagreement puts the tables away.
        game.Write("GameData/Flags/swaps.cfg", chain + "FLAG_SWAP\n{\n\tfrom = Flags/f9\n\tto = Squad/Parts/Shared/metal\n}\n");
        game.Write("GameData/Flags/flag.mu", "flag\ncloth in=flag mesh=1,1,0.1 look=Flag:Flags/f0\n");
        log = game.Run();
        Assert.Contains("[Warm Start] LOOK-UPS BY TABLE PUT AWAY: for the picture's texture \"Flags/f0\" the table said nothing and the game's own walk Squad/Parts/Shared/metal.", log);
        Assert.Contains("Look-ups by table were put away this session", log);
    }

    [Fact]
    public void No_flight_is_answered_while_loading_and_the_getter_is_the_games_again_at_the_main_menu()
    {
        using var game = new Game(60);
        // The assertion ties the checked count to one in 64 of the answered asks by integer
        // division, e.g. 130 answered needs 2 checked.
        var said = Regex.Match(game.Run(), @"(\d+) asks for a flight while loading answered at once \((\d+) checked against the game's own search, which found none\); from the main menu on, the game answers them itself\.");
        Assert.True(said.Success);
        Assert.Equal(int.Parse(said.Groups[1].Value) / 64, int.Parse(said.Groups[2].Value));
    }

    [Fact]
    public void Icons_are_made_without_waking_and_a_kind_that_changes_its_icon_is_learnt_across_starts()
    {
        using var game = new Game(20);
        var log = game.Run();
        // The panel part's icon comes out differently without waking, so parts with
        // ModuleUnfolding go to the game, and the kind is written to icon-kinds.txt as a line
        // beginning with never and Assembly-CSharp.
        Assert.Contains("the icon of panel made without waking differs from the game's (panel(Clone) icon/panel(Clone) is placed otherwise the game's way): parts with ModuleUnfolding are left to the game", log);
        Assert.Contains("Icons made without waking: 18 of 24 parts' icons (18 of them copying only what is below the part); 6 made both ways and compared", log);
        Assert.StartsWith("never\tAssembly-CSharp\t", File.ReadAllText(game.Folder + "GameData/WarmStart/PluginData/icon-kinds.txt"));

        log = game.Run();
        Assert.Contains("(1 kinds known from earlier starts) (all the same); 1 left to the game, a kind in them changing its icon.", log);

        // iconcheck = all makes every icon both ways, so none of the 24 is made without waking
        // alone.
        game.Settings("iconcheck = all\n");
        Assert.Contains("Icons made without waking: 0 of 24 parts' icons (0 of them copying only what is below the part); 24 made both ways", game.Run());
    }

    [Fact]
    public void Words_are_looked_up_once_and_the_localiser_is_left_alone_when_asked()
    {
        using var game = new Game(20);
        // With 20 added parts sharing one title, 39 of 48 asks for words are answered from the
        // table; words = false then removes the report altogether.
        Assert.Contains("Words looked up once: 39 of 48 asks answered from the table", game.Run());
        game.Settings("words = false\n");
        Assert.DoesNotContain("Words looked up once", game.Run());
    }

    [Fact]
    public void Expansions_are_handed_unpacked_and_KSP_Community_Fixes_preloading_stood_aside()
    {
        using var game = new Game();
        var archive = game.Folder + "GameData/SquadExpansion/Serenity/serenity.kspexpansion";
        Directory.CreateDirectory(Path.GetDirectoryName(archive));
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create)) using (var w = new StreamWriter(zip.CreateEntry("Parts/arm.cfg").Open())) w.Write("PART {}\n");
        Directory.CreateDirectory(game.Folder + "GameData/KSPCommunityFixes");
        var log = game.Run();
        Assert.Contains("[Warm Start] the expansion Serenity unpacked into " + game.Folder + "GameData/WarmStart/PluginData/expansions/Serenity/", log);
        Assert.Contains("[KSPCommunityFixes] Patch ExpansionBundlePreload not applied (Warm Start has handed the game its unpacked copies of the expansions' files)", log);
        Assert.Contains("ExpansionsLoader: Serenity read from the unpacked copy handed to it (1 files", log);

        Assert.Contains("[Warm Start] the expansion Serenity is kept unpacked as it was", game.Run());
        File.SetLastWriteTimeUtc(archive, DateTime.UtcNow.AddMinutes(1));
        Assert.Contains("[Warm Start] the expansion Serenity unpacked into", game.Run());

        Directory.Delete(game.Folder + "GameData/WarmStart/001_WarmStartHarmony", true);
        log = game.Run();
        Assert.Contains("without Warm Start's Harmony part it can't be stood aside: the expansions are left to the game", log);
        Assert.Contains("[KSPCommunityFixes] Patch ExpansionBundlePreload applied", log);
        Assert.Contains("ExpansionsLoader: Serenity unpacked in memory (1 files", log);
    }

    [Fact]
    public void Settings_switch_the_parts_off_and_each_feature_reports_at_the_main_menu()
    {
        using var game = new Game(20);
        // The log is cut at the kept-cubes line, and five of these six report openings must appear
        // after it.
        var reports = new[] { "models read without a frame between them, in", "The drag cubes", "No part's drag cubes", "Look-ups by table:", "Icons made without waking:", "Words looked up once:" };
        var log = game.Run();
        var menu = log.Substring(log.IndexOf("the drag cubes of 24 parts kept"));
        Assert.Equal(5, reports.Count(r => menu.Contains(r)));

        // Icons, tables and words are turned off and slice is 0, and a line that is not a setting
        // must not stop the run. With PartDatabase.cfg deleted, only the drag-cube report is left
        // after the loading screen is done.
        game.Settings("icons = false\ntables = false\nthis line is no setting\nwords = false\nslice = 0\n");
        File.Delete(game.Folder + "PartDatabase.cfg");
        log = game.Run();
        menu = log.Substring(log.IndexOf("LoadingScreen: done"));
        Assert.Equal(new[] { "The drag cubes" }, reports.Where(r => menu.Contains(r)));
        Assert.DoesNotContain("look-ups by table are in", log);
        Assert.Contains("[Warm Start] started (models read for 0 ms a frame, as asked)", log);
        Assert.Equal(4, Game.Count(log, "Load(Model): "));
    }
}
