using System;
using System.Linq;
using UnityEngine;
using Xunit;

public class TutorialTests
{
    [Fact]
    public void FirstLoginRunsTheTutorialToTheMenuAndYesJoinsAClassicRoom()
    {
        using Harness game = new Harness(tutorialCompleted: false, server: new GameServer.Server());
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
        game.run("type UsernameField alice");
        game.run("click LoginButton");
        label("WelcomeTutorial alice");
        label("IntroTutorial");
        label("MoveDesktopTutorialLabel");
        game.until(() => game.dump("World/Board").Contains("Line(Clone)"));
        Assert.Equal(35, GameConsole.find("World/Board/Line(Clone)").GetComponent<LineRenderer>().positionCount); // rows 15..21
        walk(32);
        Assert.True(game.logged("tutorialCompleted move"));
        Assert.Equal(2, game.dump("World/Board").Split('\n').Count(l => l.EndsWith("Line(Clone)"))); // the line and the tile marker
        label("BombDesktopTutorialLabel");
        game.run("key Space");
        label("RunAwayFromBombTutorial");
        walk(28);
        label("GoToGreenTileTutorialLabel");
        walk(34);
        game.run("key Space");
        walk(30);
        label("ContinueForwardTutorialLabel");
        seen.Clear();
        walk(38);
        game.until(() => game.logged("highlighted type=FOE"));
        label("GoToGreenTileTutorialLabel");
        walk(44);
        game.run("key Space");
        walk(40);
        game.until(() => game.logged("tutorialCompleted bomb"));
        label("BombTheOtherPlayerTutorialLabel");
        walk(44);
        game.run("key Space");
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
        Assert.True(game.logged("tutorialMenuClosed"));
    }
}
