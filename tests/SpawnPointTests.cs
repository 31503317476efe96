/*
 * Each test copies the example host's build, with Mods/SpawnPointMod.dll, into a fresh game
 * folder, runs it as its own process on typed commands, and reads what it prints and the saved file.
 */
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using Xunit;

public class SpawnPointTests
{
    /// <summary>
    /// Makes a fresh game folder per test, so saved spots from one test never reach another; the
    /// folder gets the host's whole build output, Mods/ included.
    /// </summary>
    private static string NewGame()
    {
        string build = AppContext.BaseDirectory;
        // Maps this test build's output path onto the host's. For a build at tests/bin/Debug/x/,
        // the relative part is bin/Debug/x/, and four levels up from the build is the folder
        // holding both tests/ and examples/.
        string host = Path.Combine(build, "../../../../examples/Host", Path.GetRelativePath(Path.Combine(build, "../../.."), build));
        string game = Path.Combine(Path.GetTempPath(), "spawn-test-" + Guid.NewGuid().ToString("N"));
        foreach (string file in Directory.GetFiles(host, "*", SearchOption.AllDirectories))
        {
            string to = Path.Combine(game, Path.GetRelativePath(host, file));
            Directory.CreateDirectory(Path.GetDirectoryName(to));
            File.Copy(file, to);
        }
        return game;
    }

    private static string Run(string game, params string[] commands)
    {
        // If DOTNET_HOST_PATH is set, it names the dotnet executable; otherwise dotnet is looked
        // up on the PATH. Host.dll is found in the working directory, which is also the host's
        // game folder.
        ProcessStartInfo start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", "Host.dll")
        {
            WorkingDirectory = game,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        };
        using Process process = Process.Start(start);
        // All commands go in at once. Closing input makes the host's ReadLine return null after
        // the last one, so the host exits.
        process.StandardInput.Write(string.Join("\n", commands) + "\n");
        process.StandardInput.Close();
        // Output is read to the end before waiting, so the host never blocks on a full pipe.
        // Carriage returns are dropped so the "\n" in assertions matches on every platform.
        string output = process.StandardOutput.ReadToEnd().Replace("\r", "");
        process.WaitForExit();
        return output;
    }

    /// <summary>
    /// The mod's saved file sits under UserData in the game folder, where MelonEnvironment points
    /// because the game folder is the current directory.
    /// </summary>
    private static string SavePath(string game) => Path.Combine(game, "UserData", "SydaTorMenu", "spawnpoints.json");

    /// <summary>The seven floats of the level's one line in the saved file, or null without one.</summary>
    private static float[] Saved(string game, string barcode)
    {
        // A line is tab-separated with the barcode first, and a level may own at most one line.
        string[] lines = File.ReadAllLines(SavePath(game)).Where(l => l.Split('\t')[0] == barcode).ToArray();
        Assert.True(lines.Length <= 1);
        return lines.Select(l => l.Split('\t').Skip(1).Select(f => float.Parse(f, CultureInfo.InvariantCulture)).ToArray()).FirstOrDefault();
    }

    /// <summary>
    /// Regex.Escape makes the text match literally, and the count is of non-overlapping matches.
    /// </summary>
    private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

    [Fact]
    public void Load_InitializesAndMakesTheMenuPageOnce()
    {
        // The host creates the root menu page on its fifth boot frame. Each menu command lists the
        // four buttons, but the page-created message must appear only once, even after ten more
        // frames from "wait 1".
        string output = Run(NewGame(), "menu", "wait 1", "menu");
        Assert.Contains("SydaTor Spawn initialized", output);
        Assert.Equal(1, Count(output, "SydaTor Spawn: BoneMenu page created"));
        Assert.Equal(2, Count(output, "SydaTor Spawn: Set Spawn Here, Teleport To Spawn, Clear Spawn, Spawn Info"));
    }

    [Fact]
    public void SetSpawnHere_SavesTheGroundWithALevelFacing_AndTheCheckpointTakesIt()
    {
        string game = NewGame();
        // The floor's top is at y 0. The expected 0.05 is that height plus a 0.05 lift, printed as
        // 0.1 with one decimal. The downward part of the gaze (1, -1, 0) is gone from the stored
        // facing, leaving (1, 0, 0).
        string output = Run(game, "level A", "move 2 0 3", "look 1 -1 0", "press Set Spawn Here", "wait 1", "where");
        Assert.Contains("Saved: 2.0, 0.1, 3.0", output);
        Assert.Equal(new[] { 2f, 0.05f, 3f }, Saved(game, "A").Take(3));
        Assert.Contains("checkpoint (2.00, 0.05, 3.00) fwd (1.00, 0.00, 0.00)", output);
    }

    [Fact]
    public void SetSpawn_RayRules()
    {
        string game = NewGame();
        // The first press comes before any rig exists, and a bare "level" leaves the barcode null.
        // At the origin, the unit box's top at 1.0 lies above the wide box at 0.5 and the floor at
        // 0, giving 1.05. At x 100 the floor, which reaches only to 50, is out from under the rig.
        // Looking straight up finds nothing.
        string output = Run(game, "press Set Spawn Here", "level", "press Set Spawn Here", "level A",
            "box 0 0.5 0 1 1 1", "box 0 0.25 0 2 0.5 2", "press Set Spawn Here", "move 100 0 0", "press Set Spawn Here", "look 0 1 0", "call SetSpawnAtLook");
        Assert.Contains("> press Set Spawn Here\n[Spawn Point] Player is not ready", output);
        Assert.Contains("> level\n> press Set Spawn Here\n[Spawn Point] Level barcode is not available", output);
        Assert.Equal(1.05f, Saved(game, "A")[1]);
        Assert.Contains("No ground below", output);
        Assert.Contains("No surface in sight", output);
    }

    [Fact]
    public void SetSpawnAtLook_SavesTheSurfaceInSight()
    {
        string game = NewGame();
        // From the head at (0, 1.7, 0) looking along +x, the ray enters the box at x 4.5. The
        // saved height is 1.7 plus 0.05.
        Run(game, "level A", "box 5 1 0 1 4 4", "look 1 0 0", "call SetSpawnAtLook");
        Assert.Equal(new[] { 4.5f, 1.75f, 0f }, Saved(game, "A").Take(3));
    }

    [Fact]
    public void TeleportToSpawn_MovesTheRigAndLogsTheResult()
    {
        // "wait 1.1" runs about eleven frames of 0.1 s, long enough for the mod's delayed result
        // line.
        string output = Run(NewGame(), "level A", "move 2 0 3", "press Set Spawn Here", "move 0 0 0", "press Teleport To Spawn", "wait 1.1", "where");
        Assert.Contains("Teleported to spawn", output);
        Assert.Contains("TP result: expected 2.0,0.1,3.0 actual 2.0,0.1,3.0", output);
        Assert.Contains("rig (2.00, 0.05, 3.00) checkpoint (2.00, 0.05, 3.00)", output);
    }

    [Fact]
    public void ClearSpawn_RemovesTheLevelsSpot()
    {
        string game = NewGame();
        string output = Run(game, "level A", "press Set Spawn Here", "press Clear Spawn");
        Assert.Contains("Spawn point cleared", output);
        // The file still exists, but no line for A is left, so Saved gives null.
        Assert.Null(Saved(game, "A"));
    }

    [Fact]
    public void SpawnInfo_ShowsTheLevelAndPosition()
    {
        string output = Run(NewGame(), "level A", "move 2 0 3", "press Set Spawn Here", "press Spawn Info");
        Assert.Contains("[Dialog: Spawn Point] Level: A\nPosition: 2.0, 0.1, 3.0", output);
    }

    [Fact]
    public void WithoutASpotOrABarcode_TheButtonsAnswer()
    {
        string output = Run(NewGame(), "level A", "press Clear Spawn", "press Spawn Info", "press Teleport To Spawn",
            "level", "press Clear Spawn", "press Spawn Info");
        Assert.Contains("> press Clear Spawn\n[Spawn Point] Nothing to clear", output);
        Assert.Contains("> press Spawn Info\n[Dialog: Spawn Point] No spawn point for this level", output);
        Assert.Contains("> press Teleport To Spawn\n[Spawn Point] No spawn point for this level", output);
        Assert.Contains("> press Clear Spawn\n[Spawn Point] Level barcode is not available", output);
        Assert.Contains("> press Spawn Info\n[Dialog: Spawn Point] Level barcode is not available", output);
    }

    [Fact]
    public void SavedSpots_LastOneLinePerLevel_AndBadLinesAreSkipped()
    {
        string game = NewGame();
        // Level A is saved twice, first at the origin and then at (4, 0, 4). Only its last spot
        // may remain, one line per level.
        Run(game, "level A", "press Set Spawn Here", "level B", "move 1 0 1", "press Set Spawn Here", "level A", "move 4 0 4", "press Set Spawn Here");
        Assert.Equal(new[] { 4f, 0.05f, 4f }, Saved(game, "A").Take(3));
        Assert.Equal(new[] { 1f, 0.05f, 1f }, Saved(game, "B").Take(3));
        Assert.Equal(2, File.ReadAllLines(SavePath(game)).Length);

        // Puts a blank line, a line with only three numbers and a line with a non-number ahead of
        // the two good lines.
        File.WriteAllText(SavePath(game), "\nshort\t1\t2\t3\nbad\t1\t2\tx\t0\t0\t0\t1\n" + File.ReadAllText(SavePath(game)));
        string output = Run(game, "level B", "call GetInfoText", "level short", "call GetInfoText", "level bad", "call GetInfoText");
        Assert.Contains("= Level: B\nPosition: 1.0, 0.1, 1.0", output);
        Assert.Equal(2, Count(output, "= No spawn point for this level"));
    }

    [Fact]
    public void AutoTeleport_OnLevelChangeAndComingBackToLife_OncePerTrigger()
    {
        // Leaving A and coming back teleports once. Dying and then living teleports once more. The
        // last "wait 2" must add no third teleport.
        string output = Run(NewGame(), "level A", "move 2 0 3", "press Set Spawn Here", "level B", "level A", "wait 1", "where",
            "move 0 0 0", "die", "wait 2", "live", "wait 1", "where", "wait 2");
        Assert.Equal(2, Count(output, "TP spawn"));
        Assert.Equal(2, Count(output, "rig (2.00, 0.05, 3.00)"));
    }

    [Fact]
    public void BesideTheMainMenuMod_NothingTeleportsByItself_ButTheButtonsAndSyncWork()
    {
        string game = NewGame();
        // The empty SydaTorMenu assembly carries no MelonInfo, so the host creates no mod from it.
        // It is only there for the spawn mod to find.
        PersistedAssemblyBuilder mainMod = new PersistedAssemblyBuilder(new AssemblyName("SydaTorMenu"), typeof(object).Assembly);
        mainMod.DefineDynamicModule("SydaTorMenu").DefineType("Menu").CreateType();
        mainMod.Save(Path.Combine(game, "Mods", "SydaTorMenu.dll"));

        string output = Run(game, "level A", "move 2 0 3", "press Set Spawn Here", "move 0 0 0", "level B", "level A",
            "die", "wait 1.1", "live", "wait 1", "where", "press Teleport To Spawn");
        Assert.Contains("main SydaTor menu detected, auto-teleport disabled", output);
        Assert.Contains("rig (0.00, 0.00, 0.00) checkpoint (2.00, 0.05, 3.00)", output);
        Assert.Equal(1, Count(output, "TP spawn"));
        Assert.Contains("Teleported to spawn", output);
    }

    [Fact]
    public void PublicQueries_AnswerForTheCurrentLevel()
    {
        // Call runs a public static method of SpawnPointMod.SpawnPointManager with no arguments.
        // The host prints a non-null result after "= ", so a bool shows as True or False.
        string output = Run(NewGame(), "level A", "call HasSpawnForCurrentLevel", "press Set Spawn Here",
            "call HasSpawnForCurrentLevel", "call TeleportToSaved", "call GetInfoText");
        Assert.Contains("> call HasSpawnForCurrentLevel\n= False", output);
        Assert.Contains("> call HasSpawnForCurrentLevel\n= True", output);
        Assert.Contains("> call TeleportToSaved\n[SydaTor] TP spawn: A -> 0.0,0.1,0.0 ok=True\n= True", output);
        Assert.Contains("= Level: A\nPosition: 0.0, 0.1, 0.0", output);
    }
}
