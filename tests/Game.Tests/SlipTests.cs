/*
 * Two scene checks after login: the board is built from all four brick prefabs, and the bomb
 * tutorial toggle adds exactly one bar to the HUD panel.
 */
using System;
using System.Reflection;
using UnityEngine;
using Xunit;

public class SlipTests
{
    [Fact]
    public void BoardUsesAllFourBrickPrefabs()
    {
        using Harness game = new Harness(server: new GameServer.Server());
        game.login();
        string board = game.dump("World/Board");
        for (int brick = 1; brick <= 4; brick++) { Assert.Contains("Brick" + brick + "(Clone)", board); }
    }

    [Fact]
    public void OneBombTutorialToggleAddsOneHitpointsBar()
    {
        using Harness game = new Harness(server: new GameServer.Server());
        game.login();
        game.until(() => game.logged("active model=PlayerModel; current=True"));
        Transform hudPanel = GameConsole.find("Canvas/HUD/Main").transform;
        int barsBefore = hudPanel.childCount;
        // onTutorialToggle is a private static delegate, so it is read by reflection and called
        // with BOMB and true.
        Delegate toggle = (Delegate) typeof(TutorialGameModeHandler).GetField("onTutorialToggle", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        toggle.DynamicInvoke(Constants.TutorialType.BOMB, true);
        Assert.Equal(barsBefore + 1, hudPanel.childCount);
    }
}
