/*
 * Checks the two diagnostic switches by running the example build as a separate `dotnet` process.
 * Each test feeds console commands on standard input and counts matching lines in the output. The
 * probe test also opens an in-process `Session` without the switch. There it checks that no probe
 * postfix sits on `HeightmapBuilder.Build` and that a teleport prints no probe line. The bench
 * test checks for a single report once twenty seconds have passed, and that the object counts in
 * `status` lines stay the same around it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

public class DiagnosticsTests
{
    // Runs the start as a user does, with switches and console input, and returns its output.
    private static string Start(string args, string input)
    {
        // A fresh folder per launch means no config file from another run is read; it is deleted
        // once the process has exited.
        string folder = Path.Combine(Path.GetTempPath(), "vfb-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // Only the dll path is quoted, so a path with spaces stays one argument while `args` may
        // still hold several switches.
        var info = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "example.dll")}\" {args}")
        {
            WorkingDirectory = folder, RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false
        };
        using Process process = Process.Start(info);
        process.StandardInput.Write(input);
        // Closing input ends the command stream, and reading all output before `WaitForExit` keeps
        // the child from blocking on a full output pipe.
        process.StandardInput.Close();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        Directory.Delete(folder, true);
        return output;
    }

    /// <summary>
    /// Counts lines, not occurrences: two teleports that each print one "[probe] teleport " line
    /// give 2.
    /// </summary>
    private static int Count(string log, string text) => log.Split('\n').Count(l => l.Contains(text));

    [Fact]
    public void ProbeReportsEachTeleportOnlyWithItsSwitch()
    {
        // Two `portal` commands, so each per-teleport line below is expected exactly twice.
        string log = Start("-fastloading-probe", "portal\nwait 2\nportal\nwait 7\nquit\n");
        Assert.Equal(2, Count(log, "[probe] teleport "));
        foreach (string line in new[] { "| terrain-ready ", "| area-ready ", "| spawn cap ", "[probe] gate: 3x3 holds ",
                     "[probe] during builder: ", "[probe] during main: spawnZone ", "[probe] during split: create ",
                     "[probe] after builder: ", "[probe] after main: ", "[probe] after split: ",
                     "[probe] during frames: ", "[probe] after frames: ", "[probe] since launch: " })
            Assert.Equal(2, Count(log, line));
        // The suspects line is only required to appear, with no count.
        Assert.Contains("[probe] during suspects: ", log);
        Assert.DoesNotContain("after frames: no samples", log);

        // This `Session` loads the plug-in without the probe switch.
        using var s = new Session();
        Assert.DoesNotContain(Harmony.GetPatchInfo(AccessTools.Method(typeof(HeightmapBuilder), "Build")).Postfixes,
            p => p.PatchMethod.DeclaringType.Name == "Patch_HeightmapBuilder_Build_Probe");
        s.Run("portal", "wait 8");
        Assert.DoesNotContain("[probe]", s.Log);
    }

    [Fact]
    public void BenchReportsOnceTwentySecondsInAndAddsNothing()
    {
        // The first `status` comes at 19 s and the second at 22 s, so the bench report must fall
        // between them.
        string log = Start("-fastloading-bench", "wait 19\nstatus\nwait 3\nstatus\nwait 3\nquit\n");
        string[] lines = log.Split('\n');
        Assert.DoesNotContain("[bench]", string.Join("\n", lines.TakeWhile(l => !l.StartsWith("[game] status"))));
        Assert.Equal(1, Count(log, "[bench] loaded: "));
        Assert.Contains("[bench] top: tree=", log);
        Assert.Contains("[survey] tree x", log);
        Assert.Contains("lods=2 colliders=1 scripts=1 | 1 renderer(s): tree_lod1/220v/1sub [tree_far inst]", log);
        Assert.Contains("[bench] prefab tree (", log);
        foreach (string timing in new[] { "[bench] sync loop: ", "[bench] async + WaitForCompletion: ", "[bench] async across frames: " })
            Assert.Equal(1, Count(log, timing));
        // Keeps each status line from "objects=" onward, so equal strings mean the bench left the
        // object counts as they were.
        string[] status = lines.Where(l => l.StartsWith("[game] status")).Select(l => l.Substring(l.IndexOf("objects="))).ToArray();
        Assert.Equal(status[0], status[1]);
    }
}
