using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// One run of the example host, as a player starts it: its own game folder, a script of
    /// commands on standard input, and everything it printed.
    /// </summary>
    internal sealed class Game : IDisposable
    {
        private static readonly string ExampleDll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
            "..", "..", "..", "..", "example", "bin", new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net10.0", "Example.dll"));

        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();

        public string Dir { get; }

        private Game(string dir, string args, string[] script)
        {
            Dir = dir;
            var info = new ProcessStartInfo("dotnet", "\"" + ExampleDll + "\" --game \"" + dir + "\" " + args)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            _process = Process.Start(info);
            _process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_lines) _lines.Add(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            if (script == null) return;
            foreach (string line in script) _process.StandardInput.WriteLine(line);
            _process.StandardInput.Close();
        }

        /// <summary>Starts the host with standard input left open: feed it with Send, end it with End.</summary>
        public static Game StartLive(string args, string dir = null)
        {
            return new Game(dir ?? NewDir(), args, null);
        }

        /// <summary>Waits until this live process reads its commands, so what is started or sent next finds it in its room.</summary>
        public Game Running()
        {
            try
            {
                Send("wait 0.1");
                WaitFor("> wait 0.1");
            }
            catch
            {
                Dispose();
                throw;
            }
            return this;
        }

        public void Send(params string[] lines)
        {
            foreach (string line in lines) _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
        }

        /// <summary>Sends the last lines and closes standard input, so the host quits after them.</summary>
        public void End(params string[] lines)
        {
            Send(lines);
            _process.StandardInput.Close();
        }

        /// <summary>Waits until the host has printed this text (count times).</summary>
        public void WaitFor(string text, int count = 1)
        {
            for (int i = 0; i < 600; i++)
            {
                string output = Output;
                int seen = 0;
                for (int at = output.IndexOf(text); at >= 0; at = output.IndexOf(text, at + 1)) seen++;
                if (seen >= count) return;
                System.Threading.Thread.Sleep(50);
            }
            Assert.Fail("no \"" + text + "\" (x" + count + ") in:\n" + Output);
        }

        /// <summary>Starts the host on a fresh game folder (or the folder of an earlier run) with a script.</summary>
        public static Game Start(string args, params string[] script)
        {
            return StartIn(NewDir(), args, script);
        }

        public static Game StartIn(string dir, string args, params string[] script)
        {
            return new Game(dir, args, script);
        }

        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "sss-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Runs a script to its end on a fresh game and gives what it printed.</summary>
        public static Game Play(params string[] script)
        {
            Game g = Start(string.Empty, script);
            g.Finish();
            return g;
        }

        /// <summary>A fresh game folder whose plug-in .cfg already holds these lines.</summary>
        public static string NewDirWithConfig(string cfg)
        {
            string dir = NewDir();
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            System.IO.File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "telvedex.Summit_Supply_Shop.cfg"), cfg);
            return dir;
        }

        /// <summary>A script from lines and arrays of lines.</summary>
        public static string[] Script(params object[] parts)
        {
            return parts.SelectMany(p => p as string[] ?? new[] { (string)p }).ToArray();
        }

        /// <summary>Hosty hosts, Joey joins once the host's room is up; both run to the end.</summary>
        public static (Game Host, Game Joey) Pair(string[] host, string[] joey, Action<Game> during = null)
        {
            int port = FreePort();
            Game h = Start("--host " + port + " --name Hosty", host);
            for (int i = 0; i < 400 && !h.Output.Contains("> "); i++) System.Threading.Thread.Sleep(50);
            Game j = Start("--join " + port + " --name Joey", joey);
            try
            {
                during?.Invoke(h);
                j.Finish();
                h.Finish();
            }
            catch
            {
                j.Dispose();
                h.Dispose();
                throw;
            }
            return (h, j);
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public Game Finish()
        {
            Assert.True(_process.WaitForExit(60000), "the host did not quit:\n" + Output);
            _process.WaitForExit();
            return this;
        }

        public string Output
        {
            get { lock (_lines) return string.Join("\n", _lines); }
        }

        /// <summary>The lines, logs left out, printed by the Nth run (1 = first) of a command.</summary>
        public List<string> After(string command, int nth = 1)
        {
            List<string> lines;
            lock (_lines) lines = new List<string>(_lines);
            int start = -1;
            for (int i = 0, seen = 0; i < lines.Count; i++)
                if (lines[i] == "> " + command && ++seen == nth) { start = i + 1; break; }
            Assert.True(start >= 0, "no \"" + command + "\" #" + nth + " in:\n" + string.Join("\n", lines));
            return lines.Skip(start).TakeWhile(l => !l.StartsWith("> ")).Where(l => !IsLog(l)).ToList();
        }

        public List<string> Screen(int nth = 1)
        {
            return After("screen", nth);
        }

        private static bool IsLog(string line)
        {
            return line.StartsWith("[Info") || line.StartsWith("[Error") || line.StartsWith("[Warn") || line.StartsWith("[Debug") || line.StartsWith("[Message");
        }

        public string File(params string[] path)
        {
            return System.IO.File.ReadAllText(Path.Combine(new[] { Dir }.Concat(path).ToArray()));
        }

        public void Dispose()
        {
            if (!_process.HasExited) _process.Kill(true);
            _process.Dispose();
        }
    }
}
