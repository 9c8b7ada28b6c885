/*
 * Binds every setting this plugin exposes onto the ConfigFile passed in, under three numbered
 * sections, then moves values saved under older section and key names onto the new entries. The
 * constructor binds all entries first and then calls MigrateKeys. MigrateKeys reads the cfg text
 * directly, copies each recognised old value into its new entry, and removes the legacy keys. It
 * writes the file at most once, after all changes are made.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;

namespace ValheimFrameBudget
{
// Wraps the cfg the plugin already uses instead of owning a second BepInEx ConfigFile.
// Settings renamed from experiment vocabulary to what they do; MigrateKeys carries the
// old values over.
internal class BudgetConfig
{
    /// <summary>
    /// The numeric prefixes make the sections sort by name as 1, 2, 3, matching the order in which
    /// they are meant to be read.
    /// </summary>
    private const string General = "1 - General";
    private const string Transitions = "2 - Transitions";
    private const string Multiplayer = "3 - Multiplayer";

    /// <summary>Master switch for the portal preview and streaming work.</summary>
    public readonly ConfigEntry<bool> Enabled;
    /// <summary>Seconds of fade on a dungeon enter or exit. 0 keeps the instant switch.</summary>
    public readonly ConfigEntry<float> PortalDungeonFade;
    /// <summary>Seconds between teleports. Vanilla is 2.0; a short pause is kept so that one
    /// press cannot chain through.</summary>
    public readonly ConfigEntry<float> PortalCooldown;
    public readonly ConfigEntry<bool> PortalNarrowRange;
    public readonly ConfigEntry<bool> PortalDeferNature;
    public readonly ConfigEntry<bool> PortalInterestEnabled;
    /// <summary>Send world objects faster per player right after a portal transition.</summary>
    public readonly ConfigEntry<bool> PortalSendBoost;

    /// <summary>
    /// A null range leaves the value unconstrained. Order is the ConfigurationManager position
    /// within a section, where a higher number appears higher, so the Bind calls below list
    /// settings from 40 down to 0.
    /// </summary>
    private static ConfigDescription Describe(string text, int order, AcceptableValueBase range = null)
    {
        return new ConfigDescription(text, range, new ConfigurationManagerAttributes { Order = order });
    }

    /// <summary>
    /// Every Bind must run before MigrateKeys, because the migration table points at these fields
    /// and SetSerializedValue needs a bound entry.
    /// </summary>
    public BudgetConfig(ConfigFile cfg)
    {
        Enabled = cfg.Bind(General, "Enabled", true,
            Describe("Enable FastLoading.", 0));
        // AcceptableValueRange keeps the value within 0 to 2, so an out-of-range number typed into
        // the file does not reach the fade code.
        PortalDungeonFade = cfg.Bind(Transitions, "Dungeon fade", 0f,
            Describe("Seconds of fade to black when entering or leaving a dungeon, 0 to 2. " +
                     "The screen darkens over this time, you are moved while it is black, and it " +
                     "clears again over the same time. 0 keeps the instant switch; vanilla takes " +
                     "about three seconds in all. Portal travel is not affected.", 40,
                new AcceptableValueRange<float>(0f, 2f)));
        PortalCooldown = cfg.Bind(Transitions, "Teleport cooldown", 0.5f,
            Describe("Seconds before another teleport is allowed, 0.1 to 2. " +
                     "Vanilla waits two; a short pause is kept so that one key press cannot send " +
                     "you straight back through the portal you arrived at.", 30,
                new AcceptableValueRange<float>(0.1f, 2f)));
        PortalNarrowRange = cfg.Bind(Transitions, "Narrow range while loading", true,
            Describe("While the loading screen is up, create only the area the arrival waits for " +
                     "(three by three sectors instead of five by five). The rest is created after " +
                     "you arrive, so distant vegetation and buildings appear over the following " +
                     "seconds. Off: a longer loading screen, a complete view on arrival.", 20));
        PortalDeferNature = cfg.Bind(Transitions, "Defer distant nature", true,
            Describe("While the loading screen is up, create built pieces and everything the " +
                     "arrival needs before distant rocks, trees and bushes. Nothing is skipped; the " +
                     "remaining vegetation appears over the next seconds instead of holding the " +
                     "screen.", 10));
        PortalInterestEnabled = cfg.Bind(Multiplayer, "Early object delivery", true,
            Describe("As a client, ask the host to send a portal destination's objects while you " +
                     "walk up to the portal. Needs FastLoading on the host as well.", 20));
        PortalSendBoost = cfg.Bind(Multiplayer, "Send boost", true,
            Describe("As a host, send world objects faster to a player for a few seconds around " +
                     "their portal transition. Vanilla sends about 200 KB a second per player however " +
                     "much bandwidth there is; this raises it four times. Only for players whose game " +
                     "also runs FastLoading.", 10));
        MigrateKeys(cfg);
    }

    // BepInEx's ConfigFile does not rename: the default is used, the old entry sits on
    // disk forever, and the player changes a setting that silently does nothing. Rewrite
    // the file under the new names. The old preview sections are removed as well.
    private void MigrateKeys(ConfigFile cfg)
    {
        // On a first run there is no file, so there is nothing to migrate.
        if (!File.Exists(cfg.ConfigFilePath))
        {
            return;
        }
        Dictionary<(string, string), string> stored = new Dictionary<(string, string), string>();
        // Any key=value line that appears before the first [header] is recorded under the empty
        // section name.
        string section = "";
        foreach (string raw in File.ReadAllLines(cfg.ConfigFilePath))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#')
            {
                continue;
            }
            // A header line must start with '[' and end with ']', and its inner text is trimmed.
            // For example, "[ Portal load ]" becomes "Portal load".
            if (line[0] == '[' && line[line.Length - 1] == ']')
            {
                section = line.Substring(1, line.Length - 2).Trim();
                continue;
            }
            // The line is split at the first '=', so a value that itself contains '=' stays whole.
            // Requiring split > 0 skips lines with an empty key, and a repeated key keeps its last
            // value. For example, "Cooldown = 0.75" under [Portal load] is stored as ("Portal
            // load", "Cooldown") mapped to "0.75".
            int split = line.IndexOf('=');
            if (split > 0)
            {
                stored[(section, line.Substring(0, split).Trim())] = line.Substring(split + 1).Trim();
            }
        }
        // Maps old (section, key) pairs to the entries that replace them. Old keys that are
        // missing from this table are removed without their values being carried over.
        Dictionary<(string, string), ConfigEntryBase> current = new Dictionary<(string, string), ConfigEntryBase>
        {
            { ("General", "Enabled"), Enabled },
            { ("Portal load", "DungeonFade"), PortalDungeonFade },
            { ("Portal load", "Cooldown"), PortalCooldown },
            { ("Portal load", "NarrowRangeWhileLoading"), PortalNarrowRange },
            { ("Portal load", "DeferDistantNature"), PortalDeferNature },
            { ("Portal load", "MultiplayerInterest"), PortalInterestEnabled },
            { ("Portal load", "SendBoost"), PortalSendBoost }
        };
        // When this other cfg file exists in the BepInEx config folder, the "Portal preview"
        // section and "General/Hardware profile" are also treated as legacy and dropped.
        bool oldBuild = File.Exists(Path.Combine(Paths.ConfigPath, "ru.renvitia.portalpreview.cfg"));
        List<ConfigDefinition> removed = new List<ConfigDefinition>();
        // With auto-save off, each SetSerializedValue and Remove does not rewrite the file. The
        // finally block restores the flag even if the migration throws.
        bool wasSaving = cfg.SaveOnConfigSet;
        cfg.SaveOnConfigSet = false;
        try
        {
            foreach (KeyValuePair<(string, string), string> entry in stored)
            {
                string storedSection = entry.Key.Item1;
                string storedKey = entry.Key.Item2;
                // Only these sections and keys count as legacy. Keys under the new numbered
                // sections never match, so running the migration again after a save finds nothing
                // to do.
                bool renamedHere = storedSection == "Portal load" || storedSection == "World streaming" ||
                                   storedSection == "Diagnostics" || storedSection == "Portal smoke" ||
                                   (storedSection == "General" && storedKey == "Enabled") ||
                                   (oldBuild && (storedSection == "Portal preview" ||
                                                 (storedSection == "General" && storedKey == "Hardware profile")));
                if (!renamedHere)
                {
                    continue;
                }
                if (current.TryGetValue(entry.Key, out ConfigEntryBase now))
                {
                    // The stored text is parsed by the entry's own type converter, the same path
                    // used when the file is loaded.
                    now.SetSerializedValue(entry.Value);
                }
                // Every legacy key is scheduled for removal, whether or not it had a new
                // counterpart.
                removed.Add(new ConfigDefinition(storedSection, storedKey));
            }
            foreach (ConfigDefinition definition in removed)
            {
                // An entry that is on disk but not bound stays orphaned and is written back on
                // save. Binding it first registers it so that Remove can drop it for good.
                cfg.Bind(definition, "", null);
                cfg.Remove(definition);
            }
        }
        finally
        {
            cfg.SaveOnConfigSet = wasSaving;
        }
        // The file is rewritten only when something was migrated. Otherwise it is left untouched.
        if (removed.Count > 0)
        {
            cfg.Save();
        }
    }
}
}
