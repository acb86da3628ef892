using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Miririx.Tests
{
    /// <summary>
    /// One start of the game as the README starts it: the program, its flags, and a key script on
    /// standard input. Each run has a home folder of its own, so its data folder is its own too.
    /// </summary>
    sealed class GameRun : IDisposable
    {
        public readonly string Home;
        private readonly StringBuilder _out = new StringBuilder();
        private Process _p;
        private Thread _feeder;
        private bool _listening;

        /// <summary>Environment variables for the game's process (ALSOFT_DRIVERS=null: OpenAL opens on a silent device).</summary>
        public readonly System.Collections.Generic.Dictionary<string, string> Environment = new();

        public GameRun(string home = null)
        {
            Home = home ?? Directory.CreateTempSubdirectory("miririx-").FullName;
            Directory.CreateDirectory(Data);
        }

        /// <summary>A returning player: the first-launch answers (voice on, gentle pace) already given;
        /// with screenReader, speech set to the screen reader, so every line reaches it.</summary>
        public GameRun Settled(bool screenReader = false)
        {
            System.IO.File.WriteAllText(File("voice_settings.json"), "{\"voiceEnabled\":true}");
            System.IO.File.WriteAllText(File("pace_settings.json"), "{\"pace\":\"gentle\"}");
            if (screenReader) System.IO.File.WriteAllText(File("speech_mode.txt"), "screenreader");
            return this;
        }

        /// <summary>The game's data folder (persistentDataPath) under this run's home.</summary>
        public string Data => Path.Combine(Home, "AppData", "LocalLow", "DefaultCompany", "PathwayToMiririx");

        public string Output { get { lock (_out) return _out.ToString(); } }

        /// <summary>The lines the screen reader was given, as the Tolk stand-in prints them.</summary>
        public string[] Spoken => Output.Split('\n').Where(l => l.StartsWith("[TOLK] ")).Select(l => l[7..].Replace("(interrupt) ", "").TrimEnd()).ToArray();

        public int ExitCode => _p.ExitCode;

        /// <summary>Starts the game; the script's lines are fed in as they are, and its end closes the window.</summary>
        public GameRun Start(string script, params string[] flags)
        {
            var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Miririx"))
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Home,
            };
            foreach (var f in flags) psi.ArgumentList.Add(f);
            psi.Environment["HOME"] = Home;
            foreach (var e in Environment) psi.Environment[e.Key] = e.Value;
            _p = new Process { StartInfo = psi };
            _p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_out) _out.Append(e.Data).Append('\n'); };
            _p.ErrorDataReceived += (_, e) => { };
            _p.Start();
            _p.BeginOutputReadLine();
            _p.BeginErrorReadLine();
            _feeder = new Thread(() => Feed(script)) { IsBackground = true };
            _feeder.Start();
            return this;
        }

        /// <summary>Keeps standard input open after the script, for a test that goes on playing
        /// (Send) by what it hears; the game then ends when the run is disposed.</summary>
        public GameRun Listening() { _listening = true; return this; }

        /// <summary>Sends more commands once the script has been fed, and returns when they are sent.</summary>
        public void Send(string script)
        {
            _feeder.Join();
            Feed(script);
        }

        /// <summary>The first capture of the pattern printed after the mark, or null after the wait.</summary>
        public string Next(string pattern, int mark, double seconds = 10)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            do
            {
                var m = System.Text.RegularExpressions.Regex.Match(Output[mark..], pattern);
                if (m.Success) return m.Groups[1].Value;
                Thread.Sleep(50);
            } while (DateTime.UtcNow < until);
            return null;
        }

        /// <summary>
        /// Feeds the script's commands (split at ';') to the game. "until TEXT" is the test's own: the
        /// commands after it wait until the game has printed TEXT since the last key was sent, so a
        /// slow scene load does not swallow the keys meant for the scene.
        /// </summary>
        private void Feed(string script)
        {
            int mark = 0;
            try
            {
                foreach (string raw in script.Split(';', '\n'))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("until "))
                    {
                        var until = DateTime.UtcNow.AddSeconds(300);
                        while (Output.IndexOf(line[6..], mark, StringComparison.Ordinal) < 0 && DateTime.UtcNow < until) Thread.Sleep(50);
                        continue;
                    }
                    if (!line.StartsWith("wait ")) mark = Output.Length;
                    _p.StandardInput.WriteLine(line);
                    _p.StandardInput.Flush();
                }
                if (!_listening) _p.StandardInput.Close();
            }
            catch (IOException) { }   // the game ended first
        }

        /// <summary>Starts the game and waits for it to end by itself (at the end of the script, the close request).</summary>
        public GameRun Play(string script, params string[] flags)
        {
            Start(script, flags);
            if (!_p.WaitForExit(TimeSpan.FromSeconds(180))) { _p.Kill(true); throw new TimeoutException("the game did not end:\n" + Tail); }
            _p.WaitForExit();
            return this;
        }

        /// <summary>True once the game has printed the text; false after the wait.</summary>
        public bool WaitFor(string text, double seconds = 60)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                if (Output.Contains(text)) return true;
                Thread.Sleep(50);
            }
            return false;
        }

        /// <summary>Ends the program at once, as a crash or SIGKILL would.</summary>
        public void Kill() { _p.Kill(true); _p.WaitForExit(); }

        public string File(string name) => Path.Combine(Data, name);

        public string Tail => string.Join("\n", Output.Split('\n').TakeLast(40));

        public void Dispose()
        {
            if (_p != null && !_p.HasExited) Kill();
            try { Directory.Delete(Home, true); } catch (IOException) { }
        }
    }
}
