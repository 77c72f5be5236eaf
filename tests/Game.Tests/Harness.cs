using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the example's scene in this process, with the real scripts, a fresh prefs file and, when
/// asked, the stand-in server on 127.0.0.1:8888 (stopped on Dispose).
/// </summary>
public class Harness : IDisposable
{
    public readonly List<string> lines = new List<string>();
    public readonly string prefsPath;
    public GameServer.Server server;
    private readonly List<ExampleProcess> processes = new List<ExampleProcess>();

    public Harness(RuntimePlatform platform = RuntimePlatform.LinuxPlayer, string prefs = null, bool tutorialCompleted = true, GameServer.Server server = null)
    {
        this.server = server;
        if (server != null) { server.Start(); }
        prefsPath = prefs ?? newPrefs(tutorialCompleted);
        Application.platform = platform;
        PlayerPrefs.load(prefsPath);
        UnityEngine.Debug.onLine += line => { lock (lines) { lines.Add(line); } };
        SceneBuilder.build("127.0.0.1");
        frames(0.1f);
    }

    /// <summary>A prefs file of its own, with the tutorial completed unless told otherwise.</summary>
    public static string newPrefs(bool tutorialCompleted = true)
    {
        string path = Path.Combine(Path.GetTempPath(), "game-test-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(path, tutorialCompleted ? "{\"tutorialCompleted\": 1}" : "{}");
        return path;
    }

    public void Dispose()
    {
        foreach (ExampleProcess process in processes) { process.Dispose(); }
        if (server != null) { server.Stop(); }
        frames(0.05f);
    }

    public string run(string command) { return GameConsole.execute(command); }

    public string dump(string path = null) { return GameConsole.dump(path == null ? null : GameConsole.find(path).transform); }

    /// <summary>The paths of the objects that dump lists, without their texts and screen values.</summary>
    public string[] paths(string path) { return Array.ConvertAll(dump(path).Split('\n'), l => l.Split(':', ' ')[0]); }

    public bool logged(string text)
    {
        lock (lines) { return lines.Exists(l => l.Contains(text)); }
    }

    /// <summary>Types a name and clicks Login, then waits until the room is joined.</summary>
    public void login(string name = "alice")
    {
        run("type UsernameField " + name);
        run("click LoginButton");
        until(() => logged("room initialized"));
    }

    /// <summary>A second player: the example started as a process with its own prefs.</summary>
    public ExampleProcess second(string name = "bob", string platform = "LinuxPlayer")
    {
        ExampleProcess process = new ExampleProcess(newPrefs(), platform);
        processes.Add(process);
        process.send("type UsernameField " + name);
        process.send("click LoginButton");
        until(() => process.printed("room initialized"), 20);
        return process;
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

/// <summary>The example run as its own process, driven through its console.</summary>
public class ExampleProcess : IDisposable
{
    private readonly Process process;
    private readonly List<string> output = new List<string>();

    public ExampleProcess(string prefs, string platform = "LinuxPlayer")
    {
        ProcessStartInfo info = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "Example.dll") + "\" --prefs \"" + prefs + "\" --platform " + platform);
        info.RedirectStandardInput = info.RedirectStandardOutput = true;
        process = Process.Start(info);
        process.OutputDataReceived += (sender, e) => { if (e.Data != null) { lock (output) { output.Add(e.Data); } } };
        process.BeginOutputReadLine();
    }

    public void send(string command) { process.StandardInput.WriteLine(command); process.StandardInput.Flush(); }

    public bool printed(string text)
    {
        lock (output) { return output.Exists(l => l.Contains(text)); }
    }

    public void Dispose()
    {
        try
        {
            send("quit");
            if (!process.WaitForExit(3000)) { process.Kill(); }
        }
        catch (Exception)
        {
        }
    }
}
