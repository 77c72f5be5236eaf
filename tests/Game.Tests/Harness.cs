using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Runs the example's scene in this process, with the real scripts and a fresh prefs file.</summary>
public class Harness
{
    public readonly List<string> lines = new List<string>();
    public readonly string prefsPath;

    public Harness(RuntimePlatform platform = RuntimePlatform.LinuxPlayer, string prefs = null)
    {
        prefsPath = prefs ?? Path.Combine(Path.GetTempPath(), "game-test-" + Guid.NewGuid().ToString("N") + ".json");
        Application.platform = platform;
        PlayerPrefs.load(prefsPath);
        UnityEngine.Debug.onLine += line => { lock (lines) { lines.Add(line); } };
        SceneBuilder.build("127.0.0.1");
        frames(0.1f);
    }

    public static void setPref(string prefs, string key, int value)
    {
        PlayerPrefs.load(prefs);
        PlayerPrefs.SetInt(key, value);
    }

    public string run(string command) { return GameConsole.execute(command); }

    public string dump(string path = null) { return GameConsole.dump(path == null ? null : GameConsole.find(path).transform); }

    public bool logged(string text)
    {
        lock (lines) { return lines.Exists(l => l.Contains(text)); }
    }

    /// <summary>Runs frames at about 60 a second for the given time.</summary>
    public void frames(float seconds)
    {
        until(() => false, seconds, false);
    }

    /// <summary>Runs frames until the condition holds; fails after the timeout.</summary>
    public void until(Func<bool> condition, float timeout = 10, bool mustHold = true)
    {
        Stopwatch clock = Stopwatch.StartNew();
        while (clock.Elapsed.TotalSeconds < timeout)
        {
            GameConsole.releaseKeys();
            PlayerLoop.runFrame();
            if (condition()) { return; }
            Thread.Sleep(15);
        }
        if (mustHold) { Assert.Fail("condition not met in " + timeout + " s"); }
    }
}
