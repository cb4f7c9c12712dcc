using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PvPMod.Tests
{
    /// <summary>
    /// One running game (the runner in stubs/Host with the mod loaded) with its own Steam identity.
    /// Players that share a Steam folder are each other's Steam.
    /// </summary>
    internal sealed class Runner : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();
        private int _read;

        public string Name { get; }

        public Runner(string steamDir, ulong steamId, string name)
        {
            Name = name;
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Host.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                WorkingDirectory = AppContext.BaseDirectory,
            };
            start.Environment["STEAM_STANDIN_DIR"] = steamDir;
            start.Environment["STEAM_STANDIN_ID"] = steamId.ToString();
            start.Environment["STEAM_STANDIN_NAME"] = name;
            _process = Process.Start(start);
            _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_lines) { _lines.Add(e.Data); Monitor.PulseAll(_lines); } };
            _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_lines) { _lines.Add("ERR " + e.Data); Monitor.PulseAll(_lines); } };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public static string NewSteamDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "pvp-steam-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public void Send(string command)
        {
            _process.StandardInput.WriteLine(command);
            _process.StandardInput.Flush();
        }

        /// <summary>Waits for an output line, after the last one matched, that matches the pattern.</summary>
        public Match Expect(string pattern, double seconds = 20)
        {
            lock (_lines) return Expect(pattern, seconds, _read, true);
        }

        private Match Expect(string pattern, double seconds, int from, bool advance)
        {
            var regex = new Regex(pattern);
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            lock (_lines)
            {
                while (true)
                {
                    for (; from < _lines.Count; from++)
                    {
                        var m = regex.Match(_lines[from]);
                        if (m.Success)
                        {
                            if (advance) _read = from + 1;
                            return m;
                        }
                    }
                    var left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                        throw new Xunit.Sdk.XunitException($"{Name}: no line matching /{pattern}/ in {seconds}s. Last lines:\n" + string.Join("\n", _lines.GetRange(Math.Max(0, _lines.Count - 40), Math.Min(40, _lines.Count))));
                    Monitor.Wait(_lines, left);
                }
            }
        }

        /// <summary>
        /// Sends a command and waits for its answer line. Lines printed from the moment it was sent
        /// stay open for the next Expect, since the game may answer before the runner does.
        /// </summary>
        public Match Do(string command, string pattern = @"^\[Host\] ", double seconds = 20)
        {
            int from;
            lock (_lines) from = _read = _lines.Count;
            Send(command);
            return Expect(pattern, seconds, from, false);
        }

        /// <summary>The active UI tree, as the `ui` command prints it.</summary>
        public string Ui()
        {
            int from;
            lock (_lines) from = _read = _lines.Count;
            Send("ui");
            Expect(@"^\(end of ui\)", 20, from, true);
            lock (_lines) return string.Join("\n", _lines.GetRange(from, _read - from));
        }

        public void Dispose()
        {
            try
            {
                if (!_process.HasExited)
                {
                    Send("exit");
                    if (!_process.WaitForExit(5000)) _process.Kill(true);
                }
            }
            catch { }
            _process.Dispose();
        }
    }
}
