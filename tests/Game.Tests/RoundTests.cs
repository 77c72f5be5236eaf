// Issue 5, rounds: job tests (bombs; damage, ghosts and health; overtime, round end and the
// between-rounds menu; spectating) through the example's scene against the stand-in server, whose
// rooms are built board by board (Room.Build) with fake server-side users for the other players;
// and the client rules of BombDangerHUDHandler and ModelsUpdateHandler.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GameServer;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Each test builds rooms straight into the server and adds players for the others, then drives
/// alice's client through keys and clicks and checks both the scene and the server objects.
/// </summary>
public class RoundTests
{
    /// <summary>A room of that board (rows i upwards, columns j) that the next classic join enters.</summary>
    static Room Board(Harness game, float overtime, int seed, params string[] layout)
    {
        // The seed fixes the room's random draws. The third argument sets when overtime starts:
        // 1000 keeps it out of a test, while 3 and 0.5 bring it in.
        var room = new Room(Proto.CLASSIC, new System.Random(seed), overtime);
        room.Build(layout);
        // Like every access to server state in these tests, this is done under server.sync. Rooms
        // enter the list in call order, so the first room built is the one an earlier join finds.
        lock (game.server.sync) { game.server.rooms.Add(room); }
        return room;
    }

    /// <summary>A fake user of the server in the room, its player spawned on (i, j).</summary>
    static Player Fake(Harness game, Room room, string name, int i, int j)
    {
        lock (game.server.sync)
        {
            var user = new User(name) { print = null };
            // The user joins the room before its player is spawned on (i, j). The returned Player
            // is the server object that tests later read or change.
            room.AddUser(user);
            return room.SpawnPlayer(user, i, j);
        }
    }

    /// <summary>
    /// Wraps any read or change of server state in server.sync and returns its value. Tests that
    /// change state pass a lambda that also returns something.
    /// </summary>
    static T Server<T>(Harness game, Func<T> read) { lock (game.server.sync) { return read(); } }

    static object Field(object target, string name)
    {
        // Only private instance fields declared on the runtime type are found. A wrong name makes
        // GetField return null, which then throws on GetValue.
        return target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
    }

    /// <summary>The texts of the labels shown and waiting to show.</summary>
    static string Labels()
    {
        // Each child of MainContainer is one label entry. Its Label text is taken and all of them
        // are joined with newlines, so a test can look for one label with Contains.
        return string.Join("\n", GameConsole.find("Canvas/Labels/MainContainer").transform.Cast<Transform>().Select(t => t.Find("Label").GetComponent<TMPro.TextMeshProUGUI>().text));
    }

    /// <summary>The local player's HUD hitpoints bar: G green, Y yellow, R red, W empty, one a hitpoint.</summary>
    static string Bar()
    {
        // Takes the last HitpointsBar(Clone) under HUD/Main, so the newest bar is read when more
        // than one exists.
        Transform bar = GameConsole.find("Canvas/HUD/Main").transform.Cast<Transform>().Last(t => t.name == "HitpointsBar(Clone)");
        // The checks run in order: blue above 0.9 gives W, then red below 0.5 gives G, then green
        // above 0.9 gives Y, and anything else gives R. For example, (1, 1, 0) fails the first two
        // checks and reads Y, while white (1, 1, 1) reads W.
        return string.Concat(bar.Find("ForegroundContainer").Cast<Transform>().Select(t => t.GetComponent<Image>().color)
            .Select(c => c.b > 0.9f ? 'W' : c.r < 0.5f ? 'G' : c.g > 0.9f ? 'Y' : 'R'));
    }

    /// <summary>Logs in and waits until the local player is spawned and followed.</summary>
    static void Play(Harness game)
    {
        game.login();
        // Waits up to 10 for the log line showing that the local player's model is the active and
        // current one.
        game.until(() => game.logged("active model=PlayerModel; current=True"), 10);
    }

    [Fact]
    public void BombBreaksTheBrickWarnsBurstsAndItsDroppedPowerupIsPicked()
    {
        using Harness game = new Harness(server: new GameServer.Server(overtimeSeconds: 1000));
        string[] layout = { "..b..", "....." };
        // Takes the first seed from 0 to 99 whose room's first NextDouble draw is below a third.
        // Board builds its room with that same seed, and the test then expects the broken brick to
        // leave a Powerup.
        int seed = Enumerable.Range(0, 100).First(k => new Room(Proto.CLASSIC, new System.Random(k)).random.NextDouble() < 1.0 / 3);
        Room room = Board(game, 1000, seed, layout);
        Fake(game, room, "bob", 1, 4);
        Play(game);

        game.run("key Space");
        game.until(() => game.dump("World/Board").Contains("Bomb(Clone)"));
        game.run("key UpArrow 0.4");
        game.until(() => game.dump("Canvas/BombDanger").Contains("BombDangerBillboard(Clone)"));
        game.run("key RightArrow 1.5");
        Transform camera = GameConsole.find("World/CameraRig/MainCamera").transform;
        float shake = 0;
        bool burst = false;
        game.until(() =>
        {
            // (0, 12, -9) is the camera's resting local position. The largest offset seen from it
            // is kept, so shake above zero shows the camera moved during the explosion.
            shake = Math.Max(shake, (camera.localPosition - new Vector3(0, 12, -9)).magnitude);
            // burst is latched with |= because the flames and their sound may already be gone when
            // the powerup and the missing brick are finally seen.
            burst |= game.dump("World/FlameSounds").Contains("FlameBurstSound(Clone)") && game.dump("World/Board").Contains("Flame(Clone)");
            return burst && game.dump("World/Board").Contains("Powerup(Clone)") && !game.dump("World/Board").Contains("Brick");
        });
        // Waits on the server until the dropped pickup is ready before walking onto it.
        game.until(() => Server(game, () => room.objects.OfType<Pickup>().Any(p => p.ready)));
        Assert.True(shake > 0);
        // Once the bomb has burst, no danger billboard may remain.
        Assert.DoesNotContain("BombDangerBillboard", game.dump("Canvas/BombDanger"));

        game.run("key DownArrow 0.4");
        game.run("key LeftArrow 2");
        // "x1" in the powerups HUD counts the single pickup, together with the tutorial label the
        // pickup brings.
        game.until(() => game.dump("Canvas/Powerups").Contains("Label: x1") && Labels().Contains("PowerupTutorialLabel"));
        game.until(() => !game.dump("World/Board").Contains("Powerup(Clone)"), 1); // picked
        Assert.Contains(game.server.Received(), c => c.type == Proto.BOMB_PLACE);
    }

    [Fact]
    public void BombDangerReachStopsAtEdgePillarAndBrickAndAChainedBombWarnsWithItsTrigger()
    {
        using Harness game = new Harness(server: new GameServer.Server(overtimeSeconds: 1000));
        // Rows count upwards, so the pillar is on (2, 3) and the brick on (3, 4).
        Room room = Board(game, 1000, 1,
            ".......",
            ".......",
            "...#...",
            "....b..",
            ".......");
        Fake(game, room, "bob", 4, 6);
        Play(game); // alice on (0, 0)
        Player alice = Server(game, () => room.players.First(p => p.user.name == "alice"));
        BombDangerHUDHandler handler = GameConsole.find("Canvas/BombDanger").GetComponent<BombDangerHUDHandler>();
        var models = (System.Collections.IDictionary) Field(handler, "bombDangerModels");
        // Builds "up down left right" from the private reach fields of the handler's model for
        // that bomb's id.
        Func<Bomb, string> reach = bomb => string.Join(" ", new[] { "upReach", "downReach", "leftReach", "rightReach" }.Select(f => Field(models[(int) bomb.id], f)));

        // A bomb on (3, 3) of a 5 by 7 board has only row 4 above it. Its left arm runs freely to
        // column 1, and the brick sits one step to its right.
        Bomb first = Server(game, () => room.AddBomb(3, 3, alice));
        game.until(() => models.Count == 1);
        // After 0.3 s only the model exists; with alice on (0, 0) no billboard is shown.
        game.frames(0.3f);
        Assert.Equal("1 0 2 1", reach(first)); // up to the edge, down the pillar, left its reach, right the brick
        Assert.DoesNotContain(game.paths("Canvas/BombDanger"), l => l.EndsWith("BombDangerBillboard(Clone)"));

        Bomb second = Server(game, () => room.AddBomb(3, 1, alice)); // on the first one's left arm
        game.until(() => models.Count == 2);
        game.frames(0.1f);
        // A bomb placed inside another's reach links to that bomb's model through previous, and
        // then shows its billboard together with the first one's.
        Assert.Same(models[(int) first.id], Field(models[(int) second.id], "previous"));
        Assert.Equal(2, game.paths("Canvas/BombDanger").Count(l => l.EndsWith("BombDangerBillboard(Clone)")));

        Bomb under = Server(game, () => room.AddBomb(0, 0, alice)); // both arms end on the edge of alice's range
        // The bomb under alice must get its own billboard within a second.
        game.until(() => models.Contains((int) under.id) && Field(models[(int) under.id], "bombBillboard") != null, 1);
    }

    [Fact]
    public void FlamesHurtAGhostCatchesItsLifeBackAGhostRunsOutAndHealthRestores()
    {
        using Harness game = new Harness(server: new GameServer.Server(overtimeSeconds: 1000));
        Room room = Board(game, 1000, 1, ".....");
        Player bob = Fake(game, room, "bob", 0, 0);
        Play(game); // alice on (0, 4)
        Player alice = Server(game, () => room.players.First(p => p.user.name == "alice"));
        // A newly spawned player is inactive on the server. The bomb is placed only once alice is
        // active.
        game.until(() => Server(game, () => !alice.inactive));

        // The bomb on (0, 3) is next to alice on (0, 4) and is owned by bob.
        Server(game, () => room.AddBomb(0, 3, bob));
        // Full health reads GGG. After one hit the bar reads YYW: two hitpoints left, shown
        // yellow, and one empty.
        game.until(() => Bar() == "YYW");                                     // one hitpoint less
        // Cell j is centred at x = j + 0.5, so x > 4 picks alice on column 4. The child indices
        // follow the player prefab down to its skinned mesh.
        Transform skin = GameConsole.find("World/Board").transform.Cast<Transform>().First(t => t.name == "Player(Clone)" && t.position.x > 4).GetChild(0).GetChild(1).GetChild(0);
        game.until(() => skin.GetComponent<SkinnedMeshRenderer>().material.color.a == 0.4f, 1); // blinking

        // Setting the room clock 0.05 s before HEALTH_AT puts the health timer's text at 00:0
        // followed by a digit.
        Server(game, () => room.time = Room.HEALTH_AT - 0.05f);
        game.until(() => game.dump("Canvas/Billboards").Contains("HealthBillboard(Clone)/Timer/Time: 00:0"));
        // Advancing by HEALTH_DELAY makes the health spawn.
        Server(game, () => room.time += Room.HEALTH_DELAY);
        game.until(() => Labels().Contains("HealthSpawnedLabel"));
        game.run("key LeftArrow 2");                                          // over the health, on to bob
        game.until(() => Bar() == "GGG" && Labels().Contains("HealthTakenLabel alice"));
        // x = 0.5 is the centre of column 0, bob's cell.
        game.until(() => Server(game, () => alice.x == 0.5f));

        // With one hitpoint left, alice is turned into a ghost by bob's bomb on (0, 1).
        Server(game, () => { alice.hitpoints = 1; return room.AddBomb(0, 1, bob); });
        game.until(() => game.dump("Canvas/HUD").Contains("GhostBar(Clone)/Timer/Time: 00:"));
        Assert.Contains("TurnedIntoGhostLabel bob alice", Labels());
        Assert.Contains("CatchAlivePlayerLabel", Labels());
        game.until(() => Labels().Contains("CameToLifeLabel alice bob"), 5); // the ghost alice catches bob on (0, 0)
        // After coming back to life, alice has her hitpoints bar again, and bob's ghost timer
        // shows over him as a billboard.
        game.until(() => game.dump("Canvas/Billboards").Contains("GhostBar/Timer/Time: 00:") && game.dump("Canvas/HUD").Contains("HitpointsBar(Clone)"));

        // Advancing the clock by GHOST_TIME ends bob's time as a ghost, which leaves alice the
        // winner.
        Server(game, () => room.time += Room.GHOST_TIME);
        game.until(() => Labels().Contains("FailedGhostLabel bob") && Labels().Contains("WinLabel alice"));
    }

    [Fact]
    public void OvertimeDropsTheOuterRingTheWinnerIsShownAndTheMenuCancelGoesToTheMainMenu()
    {
        using Harness game = new Harness(server: new GameServer.Server(overtimeSeconds: 1000));
        // Rows count upwards: row 0 is open, the brick is on (1, 2) and the pillar on (2, 0).
        // Overtime starts after 3 seconds.
        Room room = Board(game, 3, 1, "...", "..b", "#..");
        Fake(game, room, "bob", 0, 2);
        Play(game); // alice on (0, 0)
        game.run("key UpArrow 0.6");                                          // to (1, 0), under the pillar
        game.frames(0.7f);
        game.run("key RightArrow 0.8");                                       // to (1, 1), beside the brick
        game.until(() => Labels().Contains("HurryUpLabel"));
        AudioSource overtime = GameConsole.find("Canvas/HUD").GetComponent<AudioSource>();
        Assert.True(overtime.isPlaying && overtime.clip == GameConsole.find("Canvas/HUD").GetComponent<HUDHandler>().overtimeSoundOrigin);

        // A tile counts as shaking when its local x or z leaves a cell centre. For example, x =
        // 1.5 gives 1.5 % 1 = 0.5 and a distance of 0.
        Func<Transform, bool> shaking = t => t.name == "Tile(Clone)" && Math.Abs(t.localPosition.x % 1 - 0.5f) + Math.Abs(t.localPosition.z % 1 - 0.5f) > 1e-4;
        game.until(() => GameConsole.find("World/Board").transform.Cast<Transform>().Any(shaking));
        // On a 3 by 3 board the outer ring is every cell but (1, 1). So bob on (0, 2) falls, and
        // alice on (1, 1) wins.
        game.until(() => Labels().Contains("FellLabel bob") && Labels().Contains("WinLabel alice"));
        game.frames(0.5f);
        // The player that fell has sunk below y = -0.5.
        Assert.Contains(GameConsole.find("World/Board").transform.Cast<Transform>(), t => t.name == "Player(Clone)" && t.position.y < -0.5f);

        Transform rig = GameConsole.find("World/CameraRig").transform;
        game.until(() => rig.rotation.eulerAngles.x > 20, 6);                 // turns to face the winner
        game.until(() => game.dump("Canvas/GameMenu").Contains("CancelButton"), 10);
        Assert.Contains("Label: next round...", game.dump("Canvas/GameMenu"));
        game.run("click Canvas/GameMenu/MainContainer/CancelButton");
        game.until(() => GameConsole.find("Canvas/MainMenu").activeSelf);
        // Cancelling from the between-rounds menu sends ROOM_QUIT.
        game.until(() => game.server.Received().Any(c => c.type == Proto.ROOM_QUIT));
    }

    [Fact]
    public void AfterItFellTheMenuJoinsTheNextRoomWhereSpaceSwitchesTheWatchedPlayerUnderLetterbox()
    {
        using Harness game = new Harness(server: new GameServer.Server(overtimeSeconds: 1000));
        // A single row has no inner cell, so with overtime at 0.5 s every cell falls, alice's
        // included.
        Room first = Board(game, 0.5f, 1, "...");
        Fake(game, first, "bob", 0, 1);
        Play(game);
        // The second room is built after alice has joined the first, so only the menu's next join
        // can enter it.
        Room next = Board(game, 1000, 1, ".....");
        Fake(game, next, "carol", 0, 0);
        Fake(game, next, "dave", 0, 4);
        game.until(() => Labels().Contains("FellLabel alice"), 10);

        RectTransform letterbox = (RectTransform) GameConsole.find("Canvas/HUD/TopLetterbox").transform;
        // While alice spectates, the top letterbox sits above 50.
        Assert.True(letterbox.anchoredPosition.y > 50);
        ModelsUpdateHandler models = GameConsole.find("Game").GetComponent<ModelsUpdateHandler>();
        Func<string> watched = () => ((PlayerModel) Field(models, "activeModel"))?.username;
        game.until(() => watched() == "dave", 10);                            // the next room, before alice spawns
        // Two joins were sent: the first room and the next one.
        Assert.Equal(2, game.server.Received().Count(c => c.type == Proto.ROOM_JOIN));
        game.frames(0.6f);
        // 0.6 s later the letterbox is back at 0.
        Assert.Equal(0, letterbox.anchoredPosition.y);
        game.run("key Space");
        game.until(() => watched() == "carol", 1);
        // Space only switched the watched player, so no bomb was placed.
        Assert.DoesNotContain(game.server.Received(), c => c.type == Proto.BOMB_PLACE);
    }

    [Fact]
    public void TheNextWatchedPlayerIsTheLocalOneWhileAliveElseTheNextLivingOneAfterTheWatched()
    {
        using Harness game = new Harness();
        ModelsUpdateHandler models = GameConsole.find("Game").GetComponent<ModelsUpdateHandler>();
        // Four player models, with model k built from k.
        var players = Enumerable.Range(0, 4).Select(k => new PlayerModel(k, Constants.ModelType.PLAYER, 0, k, k, 0, k, 0, null, false, false)).ToList();
        // players[1] stands as the local player in the room state.
        var state = new RoomStateModel(new Dictionary<int, BaseModel>(), Constants.GameMode.CLASSIC) { playerModels = players, currentPlayerModel = players[1] };
        Func<PlayerModel, PlayerModel> next = active =>
        {
            // Before each call the room state and the watched model are set, and nextActiveModel
            // is cleared. That way the value read afterwards comes only from that call to
            // handleActivePlayerChanged.
            foreach (var field in new (string, object)[] { ("roomStateModel", state), ("activeModel", active), ("nextActiveModel", null) })
                typeof(ModelsUpdateHandler).GetField(field.Item1, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(models, field.Item2);
            typeof(ModelsUpdateHandler).GetMethod("handleActivePlayerChanged", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(models, null);
            return (PlayerModel) Field(models, "nextActiveModel");
        };

        Assert.Same(players[1], next(players[3]));                           // the local player, alive
        // With 0 and 1 destroyed, the local player is no longer alive, and only 2 and 3 are left.
        players[1].destroyed = players[0].destroyed = true;
        Assert.Same(players[3], next(players[2]));                           // on from the watched one
        // From 3 the search wraps round to 0 and 1, both destroyed, and stops on 2.
        Assert.Same(players[2], next(players[3]));                           // wraps around, past the destroyed
        Assert.Same(players[2], next(null));                                 // nothing watched: from the front
        players[3].destroyed = true;
        Assert.Null(next(players[2]));                                       // nobody else left: stays
    }
}
