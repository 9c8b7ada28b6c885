// Host part of the stand-in game: makes the world (as the server, or as a client with -client)
// and runs its console, one command a line, printing a line for each event.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

public static class Game
{
    // Makes the world's managers in the order they update each frame, then the player.
    public static void Start(bool client)
    {
        ZDOMan.instance = new ZDOMan(client ? 2 : 1);
        var root = new GameObject("_GameMain");
        root.AddComponent<ZNet>().m_isServer = !client;
        ZRoutedRpc.instance = new ZRoutedRpc();
        root.AddComponent<ZoneSystem>();
        root.AddComponent<HeightmapBuilder>();
        World.AddPrefabs(root.AddComponent<ZNetScene>());
        ZDOMan world = ZDOMan.instance;
        if (client)
        {
            world = new ZDOMan(1);
            ZDOMan.instance.m_server = new RemoteServer(world, ZDOMan.instance);
        }
        World.AddContent(world);
        root.AddComponent<Hud>();
        root.AddComponent<WearNTearUpdater>();
        root.AddComponent<ClutterSystem>();
        var player = new GameObject("Player");
        player.transform.position = World.OnGround(0f, 0f);
        player.AddComponent<Player>();
        Console.Out.WriteLine($"[game] started as {(client ? "a client" : "the server")}");
    }

    // Ends the game: every object is destroyed, plug-ins included.
    public static void Quit()
    {
        FrameLoop.Reset();
        Console.Out.WriteLine("[game] quit");
    }

    public static void RunConsole(TextReader input)
    {
        string line;
        while ((line = input.ReadLine()) != null)
        {
            try
            {
                if (!Execute(line))
                    break;
            }
            // A number the console can't read is answered as an unknown command.
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                Console.Out.WriteLine($"[game] unknown command: {line}");
            }
        }
        Quit();
    }

    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    // One console command; false on quit.
    public static bool Execute(string line)
    {
        string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        Player player = Player.m_localPlayer;
        if (w.Length == 0)
            return true;
        switch (w[0])
        {
            case "quit":
                return false;
            case "wait" when w.Length == 2:
                FrameLoop.Run(F(w[1]));
                break;
            case "goto" when w.Length == 3:
                Teleport(World.OnGround(F(w[1]), F(w[2])), true);
                break;
            case "portal":
                WalkIntoPortal(player);
                break;
            case "dungeon":
                Vector3 p = player.transform.position;
                ZDO entrance = Nearest("dungeon_entrance", p);
                if (entrance == null)
                    Console.Out.WriteLine("[game] no dungeon known");
                else if (p.y > World.InteriorHeight / 2f)
                    Teleport(World.OnGround(entrance.GetPosition().x, entrance.GetPosition().z + 4f), false);
                else
                    Teleport(new Vector3(entrance.GetPosition().x, World.InteriorHeight + 0.5f, entrance.GetPosition().z), false);
                break;
            case "status":
                Console.Out.WriteLine(Status());
                break;
            case "peer" when w.Length == 4 && ZNet.instance.IsServer():
                var peer = new ZNetPeer { m_uid = long.Parse(w[1]), m_refPos = World.OnGround(F(w[2]), F(w[3])) };
                ZDOMan.instance.AddPeer(peer);
                Console.Out.WriteLine($"[game] peer {peer.m_uid} joined at {peer.m_refPos}");
                break;
            case "rpc" when w.Length == 6:
                Console.Out.WriteLine($"[game] rpc {w[2]} from {w[1]}");
                ZRoutedRpc.instance.HandleRoutedRPC(long.Parse(w[1]), w[2], new object[] { new Vector3(F(w[3]), F(w[4]), F(w[5])) });
                break;
            default:
                Console.Out.WriteLine($"[game] unknown command: {line}");
                break;
        }
        return true;
    }

    private static void Teleport(Vector3 target, bool distant)
    {
        bool went = Player.m_localPlayer.TeleportTo(target, distant);
        Console.Out.WriteLine(went ? $"[game] teleport to {target}" : "[game] teleport refused");
    }

    private static ZDO Nearest(string prefab, Vector3 from) =>
        ZDOMan.instance.All.Where(z => z.GetPrefab() == World.Hash(prefab))
            .OrderBy(z => Utils.DistanceSqr(z.GetPosition(), from)).FirstOrDefault();

    // From 20 units out the player walks to the nearest portal and into it: frames run until
    // the teleport starts, for 30 seconds at most.
    private static void WalkIntoPortal(Player player)
    {
        ZDO portal = Nearest("portal_wood", player.transform.position);
        if (portal == null)
        {
            Console.Out.WriteLine("[game] no portal known");
            return;
        }
        Vector3 to = portal.GetPosition();
        player.PutAt(World.OnGround(to.x - 20f, to.z));
        player.WalkTo(to);
        player.m_enterPortal = portal.m_uid;
        Console.Out.WriteLine($"[game] walking to the portal at {to}");
        for (int i = 0; i < 30 * 60 && !player.IsTeleporting(); i++)
            FrameLoop.Step();
    }

    public static string Status()
    {
        Player player = Player.m_localPlayer;
        string peers = string.Join(", ", ZDOMan.instance.Peers.Select(p => $"{p.m_peer.m_uid}: {p.m_known.Count} zdos {p.m_peer.m_sentBytes} bytes"));
        return FormattableString.Invariant(
            $"[game] status pos={player.transform.position} teleporting={player.IsTeleporting()} alpha={Hud.instance.m_loadingScreen.alpha:0.00} zones={ZoneSystem.instance.LoadedZones} objects={ZNetScene.instance.InstanceCount} peers=[{peers}]");
    }
}
