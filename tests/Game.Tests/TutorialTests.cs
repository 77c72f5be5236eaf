using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

public class TutorialTests
{
    [Fact]
    public void FirstLoginRunsTheTutorialToTheMenuAndYesJoinsAClassicRoom()
    {
        using Harness game = new Harness(tutorialCompleted: false, server: new GameServer.Server(seed: 1));
        Func<GameServer.Player> me = () => game.server.rooms[0].tutorialUser.player;
        System.Text.StringBuilder seen = new System.Text.StringBuilder(); // every label shown so far
        Func<string> labels = () => seen.Append(game.dump("Canvas/Labels")).ToString();
        // Walks along column 2 to the centre of row i: holds the key for the distance at 3 cells/s, again
        // while a highlight shows the camera elsewhere (the keys do nothing then).
        Action<int> walk = i =>
        {
            for (int tries = 0; tries < 10 && Math.Abs(me().y - i - 0.5f) > 0.2f; tries++)
            {
                float y = me().y;
                game.run((i + 0.5f > y ? "key UpArrow " : "key DownArrow ") + (Math.Abs(i + 0.5f - y) / 3f).ToString(System.Globalization.CultureInfo.InvariantCulture));
                game.until(() => labels() != null && me().direction == 0 && !Input.GetKey(KeyCode.UpArrow) && !Input.GetKey(KeyCode.DownArrow), 10);
                game.frames(0.2f);
            }
        };
        Action<string> label = text => game.until(() => labels().Contains(text), 12);
        // Space places a bomb only while a step is on, which starts once the client sees the player on the marked tile.
        Action bomb = () =>
        {
            game.until(() => { lock (game.lines) { return game.lines.FindLastIndex(l => l.StartsWith("tutorial started")) > game.lines.FindLastIndex(l => l.StartsWith("tutorial stopped")); } });
            game.run("key Space");
        };
        game.run("type UsernameField alice");
        game.run("click LoginButton");
        label("WelcomeTutorial alice");
        label("IntroTutorial");
        label("MoveDesktopTutorialLabel");
        game.until(() => ((RectTransform) GameConsole.find("Canvas/Powerups").transform).anchoredPosition.x > 9, 10); // the powerup panel slides in
        game.until(() => game.dump("World/Board").Contains("Line(Clone)"));
        Assert.Equal(35, GameConsole.find("World/Board/Line(Clone)").GetComponent<LineRenderer>().positionCount); // rows 15..21
        walk(32);
        Assert.True(game.logged("tutorialCompleted move"));
        Assert.Equal(2, game.paths("World/Board").Count(l => l.EndsWith("Line(Clone)"))); // the line and the tile marker
        label("BombDesktopTutorialLabel");
        bomb();
        walk(28);
        label("RunAwayFromBombTutorial");
        label("GoToGreenTileTutorialLabel");
        walk(34);
        bomb();
        walk(30);
        label("ContinueForwardTutorialLabel");
        seen.Clear();
        walk(38);
        game.until(() => game.logged("highlighted type=FOE"));
        label("GoToGreenTileTutorialLabel");
        walk(44);
        bomb();
        walk(40);
        game.until(() => game.logged("tutorialCompleted bomb"));
        label("BombTheOtherPlayerTutorialLabel");
        walk(44);
        bomb();
        walk(40);
        game.until(() => game.logged("tutorialCompleted foe"));
        label("GhostTutorialLabel");
        game.until(() => game.logged("tutorialCompleted ghost"), 12); // the camera stays on the ghost until its time runs out
        label("CongratulationsTutorialLabel alice");
        label("EndingTutorialLabel");
        game.until(() => game.dump("Canvas/TutorialMenu").Contains("YesButton"), 10);
        game.run("click YesButton");
        game.until(() => game.server.rooms.Any(r => r.mode == GameServer.Proto.CLASSIC && r.users.Count == 1), 5);
        Assert.Equal(1, PlayerPrefs.GetInt(PersistenceHandler.KEY_TUTORIAL_COMPLETED));
        Assert.True(game.logged("tutorialStarted") && game.logged("tutorialMenuOpened") && game.logged("tutorialMenuClosed"));
    }

    private static object call(TutorialGameModeHandler handler, string name, params object[] args)
    {
        return typeof(TutorialGameModeHandler).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(handler, args);
    }

    private static T field<T>(TutorialGameModeHandler handler, string name)
    {
        return (T) typeof(TutorialGameModeHandler).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(handler);
    }

    [Fact]
    public void GuideLineSnakesAcrossThePathRowsAndStopsAtTheFirstGap()
    {
        TutorialGameModeHandler handler = new GameObject("Tutorial").AddComponent<TutorialGameModeHandler>();
        Vector3[] line = null;
        TutorialGameModeHandler.moveTutorialLineUpdate update = positions => line = positions;
        // The only subscriber (an earlier scene's handlers may still be subscribed).
        typeof(TutorialGameModeHandler).GetField("onMoveTutorialLineUpdate", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, update);
        // As the server spawns them: the odd rows first, then the even rows between them.
        foreach (int i in new[] { 15, 17, 19, 21, 16, 18, 20 })
        {
            for (int j = 0; j < 5; j++) { call(handler, "evaluateSpawnedTile", new TileModel(i * 5 + j, Constants.ModelType.TILE, i, j, true, true)); }
            if (i == 21) { Assert.Equal(5, line.Length); } // row 16 is still missing: the line ends with row 15
        }
        Assert.Equal(35, line.Length);
        Assert.Equal(new Vector3(4.5f, 0.01f, 15.5f), line[4]);  // row 15 left to right,
        Assert.Equal(new Vector3(4.5f, 0.01f, 16.5f), line[5]);  // row 16 back from the same end,
        Assert.Equal(new Vector3(0.5f, 0.01f, 17.5f), line[10]); // row 17 from where row 16 ended
        field<Dictionary<int, List<int>>>(handler, "tutorialTileCoordinates")[16].Remove(2);
        call(handler, "evaluateTutorialLine");
        Assert.Equal(7, line.Length); // 15: 0..4, 16: 4, 3; column 1 is not next to 3
    }

    [Fact]
    public void AverageTimeFoldsEachFinishedTryIntoARunningMean()
    {
        TutorialGameModeHandler handler = new GameObject("Tutorial").AddComponent<TutorialGameModeHandler>();
        Dictionary<Constants.TutorialType, int> attempts = field<Dictionary<Constants.TutorialType, int>>(handler, "completedTutorialTypesAttempts");
        Dictionary<Constants.TutorialType, float> averages = field<Dictionary<Constants.TutorialType, float>>(handler, "completedTutorialTypesAverageTimes");
        FieldInfo started = typeof(TutorialGameModeHandler).GetField("currentTutorialTypeTimestamp", BindingFlags.NonPublic | BindingFlags.Instance);
        started.SetValue(handler, Utils.getTimestamp() - 10f);
        call(handler, "calculateCurrentTutorialTypeAverageTime", Constants.TutorialType.BOMB);
        Assert.Equal(0f, averages[Constants.TutorialType.BOMB]); // no try started yet: nothing folded in
        attempts[Constants.TutorialType.BOMB] = 2;
        averages[Constants.TutorialType.BOMB] = 4f;
        call(handler, "calculateCurrentTutorialTypeAverageTime", Constants.TutorialType.BOMB);
        Assert.Equal(7f, averages[Constants.TutorialType.BOMB], 1); // 4 + (10 - 4) / 2
    }
}
