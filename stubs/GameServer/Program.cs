// The stand-in game server: the console program. Usage:
//   dotnet run --project stubs/GameServer -- [--port 8888] [--min-version 0] [--overtime 60] [--seed N]
// It runs until Ctrl+C or SIGTERM.
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;

namespace GameServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 8888;
            string minVersion = "0";
            float overtime = 60f;
            int? seed = null;
            for (int k = 0; k < args.Length; k++)
            {
                string name = args[k], value = null;
                int equals = name.IndexOf('=');
                if (equals > 0) { value = name.Substring(equals + 1); name = name.Substring(0, equals); }
                else if (k + 1 < args.Length) value = args[++k];
                int number;
                float seconds;
                if (name == "--port" && int.TryParse(value, out number) && number >= 0 && number <= 65535) port = number;
                else if (name == "--min-version" && value != null) minVersion = value;
                else if (name == "--overtime" && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds)) overtime = seconds;
                else if (name == "--seed" && int.TryParse(value, out number)) seed = number;
                else
                {
                    Console.Error.WriteLine("usage: GameServer [--port N] [--min-version V] [--overtime SECONDS] [--seed N]");
                    return 2;
                }
            }

            var server = new Server(port, minVersion, overtime, seed);
            server.Start();
            var done = new ManualResetEventSlim();
            using (PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; done.Set(); }))
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; done.Set(); }))
            {
                done.Wait();
            }
            server.Stop();
            return 0;
        }
    }
}
