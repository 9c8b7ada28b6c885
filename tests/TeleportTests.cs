/*
 * Checks teleport timing and landing. Covered are the cooldown setting, instant distant moves, the
 * dungeon fade and a dungeon with no floor. It also covers client landings on a platform whose
 * objects arrive late, ground rising under the exit, and loading-screen alpha. Each test uses its
 * own `Session`; several pass a config string that changes one setting. `Level` is the far base's
 * ground height plus one, the expected ground landing height.
 */
using System.Linq;
using UnityEngine;
using ValheimFrameBudget;
using Xunit;

public class TeleportTests
{
    private const string Fade = "[2 - Transitions]\nDungeon fade = 0.5\n";
    private static Player P => Session.Player;
    private static float Level => World.BaseHeight(World.FarBase.x, World.FarBase.z) + 1f;

    /// <summary>
    /// Completes a first `goto`, waits `after` seconds, then tries another; returns whether the
    /// second one started.
    /// </summary>
    private static bool SecondTeleportGoes(string cfg, float after)
    {
        using var s = new Session(cfg);
        s.Run("goto 300 0");
        Assert.True(Session.Until(() => !P.IsTeleporting()));
        s.Run($"wait {after}", "goto 0 300");
        return P.IsTeleporting();
    }

    [Fact]
    public void CooldownFollowsTheSettingWithinTheGamesTwoSeconds()
    {
        // The default cooldown of 0.5 s lets a teleport go after 0.6 s.
        Assert.True(SecondTeleportGoes(null, 0.6f));
        // A 5 s setting is capped at two seconds: blocked at 0.6 s, allowed at 2.1 s.
        Assert.False(SecondTeleportGoes("[2 - Transitions]\nTeleport cooldown = 5\n", 0.6f));
        Assert.True(SecondTeleportGoes("[2 - Transitions]\nTeleport cooldown = 5\n", 2.1f));
        // Disabled, the game's own cooldown blocks at 0.6 s.
        Assert.False(SecondTeleportGoes("[1 - General]\nEnabled = false\n", 0.6f));
    }

    [Fact]
    public void DistantTeleportMovesAtOnceAndDoesNotWaitEightSeconds()
    {
        using var s = new Session();
        s.Run("goto 300 0", "wait 0.05");
        // After 0.05 s the player is already at x = 300.
        Assert.Equal(300f, P.transform.position.x);
        Assert.True(Session.Until(() => !P.IsTeleporting(), 3f));
    }

    [Fact]
    public void DungeonEntryMovesAfterTheFade()
    {
        using var s = new Session(Fade);
        s.Run("wait 5", "dungeon", "wait 0.45");
        // With a 0.5 s fade, the player is still outside at 0.45 s and inside the dungeon (y above
        // 1000) at 0.55 s.
        Assert.True(P.transform.position.y < 1000f);
        s.Run("wait 0.1");
        Assert.True(P.transform.position.y > 1000f);
    }

    [Fact]
    public void DungeonEntryWithoutFloorWaitsOutTheGraceThenGoesBack()
    {
        using var s = new Session();
        s.Run("wait 5");
        Vector3 start = P.transform.position;
        // With the dungeon's floor object gone, the entry has nowhere to land.
        ZDOMan.instance.DestroyZDO(Session.Find("dungeon_floor"));
        s.Run("dungeon", "wait 0.4");
        // Still teleporting at 0.4 s, but back at the start by 0.6 s, with "portal blocked"
        // logged.
        Assert.True(P.IsTeleporting());
        s.Run("wait 0.2");
        Assert.False(P.IsTeleporting());
        Assert.Equal(start, P.transform.position);
        Assert.Contains("portal blocked", s.Log);
    }

    [Fact]
    public void ClientLandsOnThePlatformOnceItsObjectsHaveArrived()
    {
        using var s = new Session(client: true);
        int holds = ArrivalFloor.Holds;
        s.Run("wait 3", "portal");
        Assert.True(Session.Until(() => !P.IsTeleporting()));
        // The landing is 3.2 above `Level`, on the platform rather than on the ground.
        Assert.Equal(Level + 3.2f, P.transform.position.y, 3);
        Assert.True(ArrivalFloor.Holds > holds);
    }

    [Fact]
    public void FloorHoldEndsBeforeTheGamesDeadline()
    {
        using var s = new Session(client: true);
        // The floor is removed in the server's world, so the client never receives it.
        ZDOMan world = ZDOMan.instance.m_server.m_world;
        world.DestroyZDO(world.All.First(z => z.GetPrefab() == World.Hash("wood_floor")));
        s.Run("wait 3", "portal");
        float start = Time.time;
        int i = 0;
        // Objects keep arriving near the target, so the quiet time never comes.
        Assert.True(Session.Until(() =>
        {
            // Every 20th frame a bush is placed on a 5 m circle round the far base; `i` advances
            // so each lands elsewhere.
            if (Time.frameCount % 20 == 0)
                world.CreateNewZDO(World.OnGround(World.FarBase.x + 5f * Mathf.Sin(i), World.FarBase.z + 5f * Mathf.Cos(i++)), World.Hash("bush"));
            return !P.IsTeleporting();
        }));
        // The hold gave up between 9 and 14 s, and with no floor the player lands at `Level`.
        Assert.InRange(Time.time - start, 9f, 14f);
        Assert.Equal(Level, P.transform.position.y, 3);
    }

    [Fact]
    public void FloorJustBelowTheTargetIsTakenAtOnce()
    {
        using var s = new Session(client: true);
        int holds = ArrivalFloor.Holds;
        s.Run("goto 300 0");
        Assert.True(Session.Until(() => !P.IsTeleporting()));
        // The floor found is close below the target, so no hold is counted.
        Assert.Equal(holds, ArrivalFloor.Holds);
    }

    [Fact]
    public void RisingGroundAtTheExitLiftsThePlayerOnce()
    {
        using var s = new Session();
        s.Run("goto 300 0");
        Assert.True(Session.Until(() => !P.IsTeleporting()));
        Vector3 exit = P.transform.position;
        int lifts = ArrivalGround.Lifts;
        // The raise puts ground 2 m above the exit point.
        Session.Add("terrain_raise", exit.x, exit.y + 2f, exit.z);
        Assert.True(Session.Until(() => ArrivalGround.Lifts > lifts, 4f));
        // The player is lifted to 2.1 above the exit, with exactly one lift counted.
        Assert.Equal(exit.y + 2.1f, P.transform.position.y, 3);
        Assert.Equal(lifts + 1, ArrivalGround.Lifts);

        // A player who has walked away is left alone.
        s.Run("wait 1", "goto 0 300");
        Assert.True(Session.Until(() => !P.IsTeleporting()));
        exit = P.transform.position;
        // Moving 5 m from the exit before the ground rises means no lift follows.
        P.PutAt(exit + new Vector3(5f, 0f, 0f));
        Session.Add("terrain_raise", exit.x, exit.y + 2f, exit.z);
        s.Run("wait 4");
        Assert.Equal(exit.y, P.transform.position.y, 3);
        Assert.Equal(lifts + 1, ArrivalGround.Lifts);
    }

    // Seconds for the loading screen to go black once the teleport starts, and clear after it.
    private static (float, float) FadeTimes(Session s, string command)
    {
        s.Run(command);
        float start = Time.time;
        // The time to reach full black is measured from the command.
        Assert.True(Session.Until(() => Hud.instance.m_loadingScreen.alpha >= 1f));
        float black = Time.time - start;
        Assert.True(Session.Until(() => !P.IsTeleporting()));
        // The clearing time starts only once the teleport has ended.
        start = Time.time;
        Assert.True(Session.Until(() => Hud.instance.m_loadingScreen.alpha <= 0f));
        return (black, Time.time - start);
    }

    [Fact]
    public void DungeonFadeFollowsTheSettingAndDistantKeepsTheGames()
    {
        using (var s = new Session(Fade))
        {
            s.Run("wait 5");
            (float black, float clear) = FadeTimes(s, "dungeon");
            // With the 0.5 fade setting, a dungeon entry goes black within 0.38–0.43 s and clears
            // within 0.48–0.53 s.
            Assert.InRange(black, 0.38f, 0.43f);
            Assert.InRange(clear, 0.48f, 0.53f);
            s.Run("wait 1");
            // A distant teleport still takes about one second to clear.
            Assert.InRange(FadeTimes(s, "goto 300 0").Item2, 0.98f, 1.03f);
        }
        using (var s = new Session())
        {
            s.Run("wait 5", "dungeon", "wait 0.02");
            // After one frame the alpha has moved by 1/60, the pace of a one-second fade at 60
            // frames a second.
            Assert.Equal(1f / 60f, Hud.instance.m_loadingScreen.alpha, 3);
        }
    }

    [Fact]
    public void LoadingScreenStaysOpaqueThroughADistantTeleport()
    {
        using var s = new Session();
        s.Run("goto 300 0");
        for (int frames = 0; P.IsTeleporting(); frames++)
        {
            Session.Frames(1);
            Assert.True(!P.IsTeleporting() || Hud.instance.m_loadingScreen.alpha == 1f);
            // 600 frames is ten seconds at 60 frames a second; each frame of the teleport must
            // keep alpha at exactly 1.
            Assert.True(frames < 600);
        }
    }
}
