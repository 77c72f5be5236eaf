// The example start: reads the settings, builds the scene, then runs frames at about 60 a second
// (or the game's target frame rate, and at most --fps as a slower device runs) while it reads
// console commands from stdin.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using UnityEngine;

public static class Program
{
    public static void Main(string[] args)
    {
        string host = "localhost", prefs = "game.prefs.json";
        RuntimePlatform platform = RuntimePlatform.LinuxPlayer;
        int fps = 0;
        // Settings come in name-value pairs; a last name with no value is skipped, and an unknown
        // name throws before anything is built.
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--host": host = args[i + 1]; break;
                case "--platform": platform = (RuntimePlatform) Enum.Parse(typeof(RuntimePlatform), args[i + 1], true); break;
                case "--prefs": prefs = args[i + 1]; break;
                case "--fps": fps = int.Parse(args[i + 1]); break;
                default: throw new ArgumentException("unknown setting " + args[i]);
            }
        }
        // Platform and prefs are set before build, so the scene is built and woken with them.
        Application.platform = platform;
        PlayerPrefs.load(prefs);
        SceneBuilder.build(host);

        ConcurrentQueue<string> commands = new ConcurrentQueue<string>();
        Thread reader = new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(' ');
                // A wait sleeps on the reader thread, so later lines are read that many seconds
                // later while frames keep running; "wait 2" spaces commands two seconds apart.
                if (words[0] == "wait" && words.Length > 1) { Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1], CultureInfo.InvariantCulture))); }
                else { commands.Enqueue(line); }
            }
        }) { IsBackground = true };
        reader.Start();

        Stopwatch clock = Stopwatch.StartNew();
        double nextFrame = 0;
        while (!PlayerLoop.quitRequested)
        {
            string command;
            while (commands.TryDequeue(out command))
            {
                // A failing command prints its message, and the remaining commands still run.
                try
                {
                    string output = GameConsole.execute(command);
                    if (output != null) { Console.Write(output.EndsWith("\n") ? output : output + "\n"); }
                }
                catch (Exception e)
                {
                    Console.WriteLine("command failed: " + e.Message);
                }
            }
            // Keys that are due are released after the commands and before the frame runs.
            GameConsole.releaseKeys();
            PlayerLoop.runFrame();
            // Takes the longer of the game's frame time and the --fps one: a target of 0 with
            // --fps 20 gives max(1/60, 1/20) = 0.05 s.
            double period = Math.Max(1.0 / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 60), fps > 0 ? 1.0 / fps : 0);
            // Never lets nextFrame fall more than one period behind the clock, so a stall brings
            // no burst of catch-up frames: at clock 5.0 s, with nextFrame 1.0 and period 0.05,
            // this gives 4.95 and the frame runs without sleeping.
            nextFrame = Math.Max(nextFrame + period, clock.Elapsed.TotalSeconds - period);
            double rest = nextFrame - clock.Elapsed.TotalSeconds;
            if (rest > 0) { Thread.Sleep(TimeSpan.FromSeconds(rest)); }
        }
        Console.Out.Flush();
    }
}
