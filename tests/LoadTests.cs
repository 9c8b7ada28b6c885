/*
 * Checks that loading through `Session` gives one moved notice and no failure messages. It also
 * checks that patches owned by `FrameBudgetPlugin.Guid` exist while loaded and are gone after
 * `Dispose`. The second test seeds a config in the older layout and checks that its values move to
 * the new keys. It also checks that a value that fails to parse keeps the default. Finally, the
 * old sections are removed, and `[Portal preview]` is removed only when the older build's cfg file
 * is present.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using ValheimFrameBudget;
using Xunit;

public class LoadTests
{
    [Fact]
    public void LoadsPatchesEverythingWritesSettingsAndUnpatchesOnQuit()
    {
        // Read inside the `using` block, because `Dispose` deletes the whole folder.
        string cfg;
        using (var s = new Session())
        {
            // The moved notice, once, as a warning.
            Assert.Single(s.Log.Split('\n'), l => l.StartsWith($"[Warning:{FrameBudgetPlugin.Name}] {FrameBudgetPlugin.Name} is now part of "));
            Assert.DoesNotContain("could not be applied", s.Log);
            Assert.DoesNotContain("unavailable", s.Log);
            Assert.DoesNotContain("expected one", s.Log);
            // `Owners` holds the Harmony id of each patch, so this finds at least one method
            // patched under the plug-in's Guid.
            Assert.Contains(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(FrameBudgetPlugin.Guid));
            cfg = File.ReadAllText(s.ConfigFile);
        }
        foreach (string section in new[] { "[1 - General]", "[2 - Transitions]", "[3 - Multiplayer]" })
            Assert.Contains(section, cfg);
        Assert.Contains("## Seconds before another teleport is allowed", cfg);
        Assert.Contains("Teleport cooldown = 0.5", cfg);
        // Runs after `Dispose` has quitted the game, so it shows every patch owned by the plug-in
        // was removed on quit.
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(FrameBudgetPlugin.Guid));
    }

    /// <summary>
    /// Three old sections; "abc" is no float, so `DungeonFade` cannot be carried over.
    /// </summary>
    private const string Old = "[Portal load]\nCooldown = 1.2\nSendBoost = false\nDungeonFade = abc\n\n[Diagnostics]\nProbe = true\n\n" +
                               "[Portal preview]\nRadius = 3\n";

    [Fact]
    public void OldSettingsAreCarriedOverAndOldSectionsRemoved()
    {
        using (var s = new Session(Old))
        {
            Assert.Equal(1.2f, FrameBudgetPlugin.Cfg.PortalCooldown.Value);
            Assert.False(FrameBudgetPlugin.Cfg.PortalSendBoost.Value);
            // A value that does not parse leaves the default, and later changes are still saved.
            Assert.Equal(0f, FrameBudgetPlugin.Cfg.PortalDungeonFade.Value);
            // The file is read straight after this set, so the change must be written back without
            // waiting for quit.
            FrameBudgetPlugin.Cfg.PortalDungeonFade.Value = 0.7f;
            string cfg = File.ReadAllText(s.ConfigFile);
            Assert.Contains("Teleport cooldown = 1.2", cfg);
            Assert.Contains("Send boost = false", cfg);
            Assert.Contains("Dungeon fade = 0.7", cfg);
            Assert.DoesNotContain("[Portal load]", cfg);
            Assert.DoesNotContain("[Diagnostics]", cfg);
            // Without the older build's cfg beside it, the preview section may be another's.
            Assert.Contains("[Portal preview]", cfg);
        }
        // The older build's cfg is written empty beside the config; its presence alone makes the
        // preview section go.
        using (var s = new Session(Old, oldBuild: true))
            Assert.DoesNotContain("[Portal preview]", File.ReadAllText(s.ConfigFile));
    }
}
