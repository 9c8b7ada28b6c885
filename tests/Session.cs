// Test helper: loads the plug-in through the loader stand-in into a new stand-in game, as the
// start does, with its own game folder and console output, and ends it on Dispose.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using ValheimFrameBudget;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal sealed class Session : IDisposable
{
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "vfb-" + Guid.NewGuid().ToString("N"));
    public readonly Harmony Harmony = new Harmony("tests");
    private readonly StringWriter _out = new StringWriter();
    private readonly TextWriter _was = Console.Out;

    public Session(string cfg = null, bool client = false, bool oldBuild = false)
    {
        Directory.CreateDirectory(ConfigPath);
        if (cfg != null)
            File.WriteAllText(ConfigFile, cfg);
        if (oldBuild)
            File.WriteAllText(Path.Combine(ConfigPath, "ru.renvitia.portalpreview.cfg"), "");
        Console.SetOut(_out);
        Chainloader.Load(typeof(FrameBudgetPlugin).Assembly, Folder);
        Game.Start(client);
    }

    public string ConfigPath => Path.Combine(Folder, "BepInEx", "config");
    public string ConfigFile => Path.Combine(ConfigPath, FrameBudgetPlugin.Guid + ".cfg");
    public string Log => _out.ToString();
    public static Player Player => Player.m_localPlayer;

    public void Run(params string[] lines)
    {
        foreach (string line in lines)
            Game.Execute(line);
    }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
            FrameLoop.Step();
    }

    // Steps frames until the condition holds; false when it did not within the time.
    public static bool Until(Func<bool> condition, float seconds = 20f)
    {
        for (int i = 0; i < seconds * 60; i++)
        {
            if (condition())
                return true;
            FrameLoop.Step();
        }
        return condition();
    }

    public static ZDO Find(string prefab) =>
        ZDOMan.instance.All.Where(z => z.GetPrefab() == World.Hash(prefab))
            .OrderBy(z => Utils.DistanceSqr(z.GetPosition(), Player.transform.position)).FirstOrDefault();

    public static ZDO Add(string prefab, float x, float y, float z) => ZDOMan.instance.CreateNewZDO(new Vector3(x, y, z), World.Hash(prefab));

    // Puts a test's own hook (a static method of its class) on a method of the game.
    public void Hook(Type type, string method, Type owner, string hook, bool prefix = false)
    {
        var patch = new HarmonyMethod(owner, hook);
        Harmony.Patch(AccessTools.Method(type, method), prefix ? patch : null, prefix ? null : patch);
    }

    // Records each object the scene creates, in order.
    public List<ZDO> RecordCreated()
    {
        Created.Clear();
        Hook(typeof(ZNetScene), nameof(ZNetScene.CreateObject), typeof(Session), nameof(OnCreated));
        return Created;
    }

    private static readonly List<ZDO> Created = new List<ZDO>();
    private static void OnCreated(ZDO zdo, GameObject __result)
    {
        if (__result != null)
            Created.Add(zdo);
    }

    // Home, where every object is known already, is reached from far away.
    public static List<ZDO> TripHome(Session s)
    {
        s.Run("wait 5", "goto 600 -300");
        Assert.True(Session.Until(() => !Player.IsTeleporting()));
        s.Run("wait 3");
        List<ZDO> created = s.RecordCreated();
        s.Run("goto 0 0");
        Assert.True(Session.Until(() => !Player.IsTeleporting()));
        return created;
    }

    public static bool Near3x3(ZDO zdo, Vector3 target)
    {
        Vector2s a = zdo.GetSector(), b = ZoneSystem.GetZone(target);
        return Math.Abs(a.x - b.x) <= 1 && Math.Abs(a.y - b.y) <= 1;
    }

    public static bool IsPiece(ZDO zdo) => ZNetScene.instance.GetPrefab(zdo.GetPrefab()).GetComponent<Piece>() != null;

    public void Dispose()
    {
        Harmony.UnpatchAll("tests");
        // Logging out comes a frame before quitting, as in the game.
        if (Player != null)
            UnityEngine.Object.Destroy(Player.gameObject);
        FrameLoop.Step();
        Game.Quit();
        Console.SetOut(_was);
        Directory.Delete(Folder, true);
    }
}
