/*
 * Checks the main menu with no server given: a typed name is written to the prefs file and shown
 * again by a new Harness loading that file, a login that finds no server ends in a quit, and the
 * desktop sound button toggles the stored flag and AudioListener.volume.
 */
using UnityEngine;
using Xunit;

public class MainMenuTests
{
    [Fact]
    public void TypedNameIsStoredAndShownAgainAfterRestart()
    {
        using Harness game = new Harness();
        game.run("type UsernameField alice");
        Assert.Contains("\"username\": \"alice\"", System.IO.File.ReadAllText(game.prefsPath));

        using Harness restarted = new Harness(prefs: game.prefsPath);
        Assert.Contains("UsernameField: [alice]", restarted.dump("Canvas/MainMenu"));
    }

    [Fact]
    public void FailedLoginSaysServerUnavailableAndQuits()
    {
        using Harness game = new Harness();
        game.run("click LoginButton");
        // The log lines are checked only after PlayerLoop.quitRequested is set, so the whole
        // failed attempt has already run.
        game.until(() => PlayerLoop.quitRequested);
        Assert.True(game.logged("connection initiated; canProceed=True"));
        Assert.True(game.logged("server unavailable"));
        Assert.True(game.logged("disconnected from server; reason=SERVER_UNAVAILABLE"));
    }

    [Fact]
    public void DesktopSoundButtonFlipsStoredFlagAndVolume()
    {
        using Harness game = new Harness();
        Assert.DoesNotContain("MobileContainer", game.dump("Canvas/MainMenu"));
        game.run("click Canvas/MainMenu/DesktopContainer/SoundDisableButton");
        game.frames(0.1f);
        Assert.Equal(1, PlayerPrefs.GetInt(PersistenceHandler.KEY_SOUND_DISABLED));
        Assert.Equal(0, AudioListener.volume);
        game.run("click Canvas/MainMenu/DesktopContainer/SoundDisableButton");
        game.frames(0.1f);
        Assert.Equal(1, AudioListener.volume);
    }
}
