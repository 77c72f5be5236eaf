/*
 * Runs the client as Android or iPhone through Harness and checks several things: the settings
 * panel and its saved toggles, touch steering and the commands it sends to a GameServer.Server,
 * and quality stepping under slow frames. The direction rules are tested with no touch at all:
 * directions sets MobileInputContainer's private shouldMove and diff fields by reflection and
 * calls evaluateDirection. Restarts pass the earlier harness's prefsPath, so the new one loads
 * what was saved.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Xunit;

/// <summary>Issue 8: the mobile settings, the touch controls and the quality stepping down.</summary>
public class MobileTests
{
    private static RectTransform rect(string path) { return (RectTransform) GameConsole.find(path).transform; }

    private static int count(Harness game, string text) { lock (game.lines) { return count(game.lines, text); } }

    private static int count(List<string> lines, string text) { return lines.FindAll(l => l.Contains(text)).Count; }

    [Fact]
    public void SettingsPanelTogglesFlipAndPersistAfterRestart()
    {
        // The iPhone menu has a restore-purchases button and puts OrientationReverseButton at y
        // -80; the Android menu has neither.
        using (Harness iphone = new Harness(RuntimePlatform.IPhonePlayer))
        {
            Assert.Contains("SettingsContainer/RestorePurchasesButton", iphone.dump("Canvas/MainMenu"));
            Assert.Equal(-80, rect("OrientationReverseButton").anchoredPosition.y);
        }
        using Harness game = new Harness(RuntimePlatform.Android);
        Assert.DoesNotContain("RestorePurchasesButton", game.dump("Canvas/MainMenu"));
        Assert.Equal(0, rect("OrientationReverseButton").anchoredPosition.y);
        // The panel starts at x 90 and has slid to 0 within 0.6 s of the click, and the settings
        // button gives way to a close button.
        Assert.Equal(90, rect("SettingsContainer").anchoredPosition.x);
        game.run("click SettingsButton");
        game.frames(0.6f);
        Assert.Equal(0, rect("SettingsContainer").anchoredPosition.x);
        Assert.Contains(game.paths("Canvas/MainMenu"), l => l.EndsWith("MobileContainer/SettingsCloseButton"));
        Assert.DoesNotContain(game.paths("Canvas/MainMenu"), l => l.EndsWith("MobileContainer/SettingsButton"));

        // With battery saving on, the target is 30 fps, the decorations go and the theme camera
        // turns black; quality starts at 0 and is 3 after 1.5 s more.
        foreach (string button in new string[] { "SoundDisableButton", "OrientationReverseButton", "BatterySavingButton" }) { game.run("click " + button); }
        game.frames(0.1f);
        Camera themeCamera = GameConsole.find("World/ThemeCamera").GetComponent<Camera>();
        Assert.Equal(30, Application.targetFrameRate);
        Assert.Equal(0, QualitySettings.GetQualityLevel());
        game.frames(1.5f);
        Assert.Equal(3, QualitySettings.GetQualityLevel());
        Assert.DoesNotContain("Decorations", game.dump("World/Theme"));
        Assert.Equal(Color.black, themeCamera.backgroundColor);
        // Switching battery saving off restores 60 fps, level 0 and the decorations; the last
        // click turns it on again, so all three toggles are saved as on.
        game.run("click BatterySavingButton");
        game.frames(1.6f);
        Assert.Equal(60, Application.targetFrameRate);
        Assert.Equal(0, QualitySettings.GetQualityLevel());
        Assert.Contains("Decorations", game.dump("World/Theme"));
        Assert.NotEqual(Color.black, themeCamera.backgroundColor);
        game.run("click BatterySavingButton");
        game.frames(0.1f);

        using Harness restarted = new Harness(RuntimePlatform.Android, game.prefsPath);
        string settings = restarted.dump("Canvas/MainMenu/MobileContainer/SettingsContainer");
        // After restart the prefs alone bring back each On state, the muted audio, the reversed
        // control layout (bomb button and powerups anchored right, joystick at x 70), 30 fps and
        // no decorations.
        foreach (string button in new string[] { "SoundDisableButton", "OrientationReverseButton", "BatterySavingButton" }) { Assert.Contains(button + " <" + button + "On>", settings); }
        Assert.Equal(0, AudioListener.volume);
        Assert.Equal(new Vector2(1, 0), rect("Canvas/MobileInput/BombPlaceButton").anchorMin);
        Assert.Equal(70, rect("Canvas/MobileInput/Joystick").anchoredPosition.x);
        Assert.Equal(1, rect("Canvas/Powerups").anchorMin.x);
        Assert.Equal(30, Application.targetFrameRate);
        Assert.DoesNotContain("Decorations", restarted.dump("World/Theme"));
        restarted.frames(1.5f);
        Assert.Equal(3, QualitySettings.GetQualityLevel());
    }

    [Fact]
    public void TouchDragSteersBombButtonPlacesTapSwitchesObservedAndControlsHide()
    {
        using (Harness game = new Harness(RuntimePlatform.Android, server: new GameServer.Server()))
        {
            // Bob and carol are in a round before alice logs in, so she first watches it; a tap
            // then switches the watched player, which shows as a second current=False line.
            ExampleProcess bob = game.second("bob"), carol = game.second("carol");
            game.until(() => carol.printed("current player model found"));
            game.run("click OrientationReverseButton");
            game.run("click OrientationReverseButton"); // the layout changes and back before the round
            game.login("alice");
            game.until(() => count(game, "current=False") == 1);
            game.frames(0.6f);
            Assert.Equal(0, rect("Canvas/HUD/TopLetterbox").anchoredPosition.y, 1); // shown while watching
            game.run("touch down 600 300");
            game.run("touch up 600 300");
            game.until(() => count(game, "current=False") == 2);

            game.until(() => game.logged("current=True"));
            game.frames(0.6f);
            Assert.Equal(new Vector2(1210, 70), rect("Canvas/MobileInput/Joystick").anchoredPosition);
            Assert.Equal(Vector2.zero, rect("Canvas/MobileInput/BombPlaceButton").anchoredPosition);
            // A 3 px move stays inside the dead zone, so no DIRECTION_CHANGE is sent and no
            // pointer appears; a 100 px drag to the right sends direction=4, the value
            // ProtocolTests shows for RIGHT.
            game.run("touch down 600 300");
            game.run("touch move 603 301");
            game.frames(0.2f);
            Assert.DoesNotContain(game.server.Printed(), l => l.Contains("DIRECTION_CHANGE"));
            Assert.DoesNotContain("Direction", game.dump("Canvas/MobileInput"));
            game.run("touch move 700 300");
            game.until(() => game.server.Printed().Exists(l => l.Contains("DIRECTION_CHANGE direction=4")));
            Assert.Contains("Direction/Plane/Pointer", game.dump("Canvas/MobileInput"));
            // The joystick follows the touch but sits 19.2 short of it along the drag.
            Assert.Equal(new Vector2(700 - 19.2f, 300), rect("Canvas/MobileInput/Joystick").anchoredPosition);
            game.run("touch up 700 300");
            game.until(() => game.server.Printed().Exists(l => l.Contains("DIRECTION_CHANGE direction=0")));
            Assert.DoesNotContain("Direction", game.dump("Canvas/MobileInput"));
            game.run("touch down 600 300");
            game.run("touch move 700 300");
            // The target counts are 2 because the first drag's lines stay in server.Printed(); a
            // canceled touch must reset to direction=0 just as lifting does.
            game.until(() => count(game.server.Printed(), "DIRECTION_CHANGE direction=4") == 2);
            Input.touch(TouchPhase.Canceled, new Vector2(700, 300)); // the system takes the touch away
            game.until(() => count(game.server.Printed(), "DIRECTION_CHANGE direction=0") == 2);
            game.run("click Canvas/MobileInput/BombPlaceButton");
            game.until(() => game.server.Printed().Exists(l => l.Contains("BOMB_PLACE")));

            // Closing the other players' processes ends the round, and the controls then slide
            // below the screen to y -130 and -200.
            bob.Dispose();
            carol.Dispose();
            game.until(() => game.server.Printed().Exists(l => l.Contains("ROOM_END")));
            game.frames(0.6f);
            Assert.Equal(-130, rect("Canvas/MobileInput/Joystick").anchoredPosition.y, 1);
            Assert.Equal(-200, rect("Canvas/MobileInput/BombPlaceButton").anchoredPosition.y, 1);
        }

        using Harness tutorial = new Harness(RuntimePlatform.Android, tutorialCompleted: false, server: new GameServer.Server());
        tutorial.login("alice");
        // An unfinished tutorial adds a MoveHint to the joystick, whose alpha alternates between 1
        // and 0.33.
        tutorial.until(() => tutorial.dump("Canvas/MobileInput").Contains("Joystick/MoveHint"), 15);
        UnityEngine.UI.Image joystick = GameConsole.find("Canvas/MobileInput/Joystick").GetComponent<UnityEngine.UI.Image>();
        HashSet<float> alphas = new HashSet<float>();
        // Each poll adds the current alpha, and a repeat makes Add return false; the wait ends
        // once a second distinct value appears, which must happen within a second.
        tutorial.until(() => alphas.Add(joystick.color.a) && alphas.Count == 2, 1);
        Assert.Equal(new HashSet<float> { 1, 0.33f }, alphas);
    }

    /// <summary>Runs frames about 25 a second, as a slow device does.</summary>
    private static void slowFrames(float seconds)
    {
        // The real clock, not a frame count, ends the loop, and each frame's own work adds to the
        // 40 ms sleep.
        for (Stopwatch clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < seconds; Thread.Sleep(40)) { PlayerLoop.runFrame(); }
    }

    [Fact]
    public void LowFrameRateStepsQualityDownOnceNotPastTheLastLevelNorWhileBatterySaving()
    {
        // The prefs start at level 2 with battery saving on. The first 7 s of slow frames give no
        // low-fps reaction; with saving off, 8.3 s step quality once to 3, which is both saved and
        // applied.
        string prefs = Harness.newPrefs();
        File.WriteAllText(prefs, "{\"qualityLevelIndex\": 2, \"batterySavingEnabled\": 1}");
        using Harness game = new Harness(RuntimePlatform.Android, prefs);
        slowFrames(7);
        Assert.False(game.logged("FPS unsatisfactionary"));
        game.run("click BatterySavingButton");
        slowFrames(8.3f);
        Assert.True(game.logged("going to worse quality level=3"));
        Assert.Equal(3, PlayerPrefs.GetInt(PersistenceHandler.KEY_QUALITY_LEVEL_INDEX));
        Assert.Equal(3, QualitySettings.GetQualityLevel());
        // Another 5.5 s of slow frames must not log a second step.
        slowFrames(5.5f);
        Assert.Equal(1, count(game, "FPS unsatisfactionary"));
    }

    /// <summary>Feeds drag offsets (x, y pairs) to the scene's MobileInputContainer and returns the directions it sent.</summary>
    private static string directions(params float[] offsets)
    {
        using Harness game = new Harness(RuntimePlatform.Android);
        MobileInputContainer input = GameConsole.find("Canvas/MobileInput").GetComponent<MobileInputContainer>();
        // shouldMove is forced on so that evaluateDirection acts without a touch; each (x, y) pair
        // is written to diff and evaluated once.
        typeof(AbstractInputHandler).GetField("shouldMove", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(input, true);
        List<string> sent = new List<string>();
        AbstractInputHandler.onNextDirectionChanged += direction => sent.Add(direction.ToString());
        for (int i = 0; i < offsets.Length; i += 2)
        {
            typeof(MobileInputContainer).GetField("diff", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(input, new Vector2(offsets[i], offsets[i + 1]));
            typeof(MobileInputContainer).GetMethod("evaluateDirection", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(input, null);
        }
        return string.Join(" ", sent);
    }

    [Fact]
    public void DragInsideTheDeadZoneSendsNoneOrNothing()
    {
        // Screen.dpi 96: a dead zone of 4.8 px.
        Assert.Equal("", directions(3, 2));
        Assert.Equal("RIGHT NONE", directions(20, 0, 3, 2));
    }

    [Fact]
    public void FirstTouchTurnsEvenNearTheDiagonal()
    {
        // With no current direction, the larger component decides even near the diagonal: (10, 8)
        // is RIGHT and (8, 10) is UP.
        Assert.Equal("RIGHT", directions(10, 8));
        Assert.Equal("UP", directions(8, 10));
    }

    [Fact]
    public void TurnNearTheDiagonalIsSuppressedUntilTheDragLeavesIt()
    {
        // Once moving RIGHT, (10, 12) keeps RIGHT, while (2, 20) is far enough off the diagonal to
        // turn UP; after NONE, (8, -10) turns DOWN as a first direction.
        Assert.Equal("RIGHT", directions(20, 0, 10, 12));
        Assert.Equal("RIGHT UP", directions(20, 0, 10, 12, 2, 20));
        Assert.Equal("RIGHT NONE DOWN", directions(20, 0, 3, 2, 8, -10));
    }
}
