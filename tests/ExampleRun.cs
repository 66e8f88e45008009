/*
 * Launches a built example program under `dotnet` as a child process whose `--data` folder is a
 * fresh temp directory, created by the constructor and deleted recursively by Dispose. Run feeds a
 * whole stdin script, closes input and waits for exit, returning stdout followed by stderr. Start
 * instead returns a Live process that keeps running, so a test can send commands bit by bit and
 * poll the combined output. Dll finds the example's assembly from the test's own output folder.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Backpack.Tests
{
    /// <summary>Runs an example (the host's part) as a child process with a stdin script.</summary>
    public sealed class ExampleRun : IDisposable
    {
        /// <summary>
        /// The "N" format gives the Guid without dashes, so every instance, and every concurrent
        /// test, gets its own data folder.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "backpack-test-" + Guid.NewGuid().ToString("N"));
        public string Output { get; private set; } = "";

        public ExampleRun() => Directory.CreateDirectory(Dir);

        static string Dll(string game)
        {
            // tests/bin/<Configuration>/net10.0 -> examples/<game>/bin/<Configuration>/net10.0
            var here = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
            // For tests/bin/Release/net10.0, config is "Release" and root is the folder that holds
            // both tests and examples.
            string config = here.Parent.Name, root = here.Parent.Parent.Parent.Parent.FullName;
            return Path.Combine(root, "examples", game, "bin", config, "net10.0", game + ".Example.dll");
        }

        /// <summary>Runs the example with --data pointing at this run's folder and returns what it printed.</summary>
        public string Run(string game, string args, string script, int seconds = 60)
        {
            var psi = new ProcessStartInfo("dotnet", $"\"{Dll(game)}\" --data \"{Dir}\" {args}")
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            using var p = Process.Start(psi);
            // Both output streams are drained asynchronously before the script is written, so the
            // child cannot stall on a full pipe while the test is still writing or waiting.
            var err = p.StandardError.ReadToEndAsync();
            var outp = p.StandardOutput.ReadToEndAsync();
            // Carriage returns are stripped so that scripts with Windows line endings still arrive
            // as plain '\n' lines. Closing stdin then gives the child end of input.
            p.StandardInput.Write(script.Replace("\r", ""));
            p.StandardInput.Close();
            // On timeout the whole process tree is killed, and the output printed so far becomes
            // the exception message.
            if (!p.WaitForExit(seconds * 1000)) { p.Kill(true); throw new TimeoutException(outp.Result); }
            // Stderr is appended after stdout, so the relative order of lines across the two
            // streams is not kept.
            Output = outp.Result + err.Result;
            return Output;
        }

        /// <summary>Starts the example and keeps it running: the test writes commands with Send and
        /// waits for what it prints with WaitFor (two-player tests run two of these).</summary>
        public Live Start(string game, string args) => new Live(new ProcessStartInfo("dotnet", $"\"{Dll(game)}\" --data \"{Dir}\" {args}")
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false });

        /// <summary>
        /// Both streams feed one StringBuilder line by line through events. _seen is the offset up
        /// to which WaitFor has already consumed the output.
        /// </summary>
        public sealed class Live : IDisposable
        {
            readonly Process _p;
            readonly System.Text.StringBuilder _out = new System.Text.StringBuilder();
            int _seen;

            internal Live(ProcessStartInfo psi)
            {
                _p = new Process { StartInfo = psi };
                // The handlers run on other threads while the test reads Output, hence the lock. A
                // null Data marks the end of a stream and is skipped.
                _p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_out) _out.AppendLine(e.Data); };
                _p.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_out) _out.AppendLine(e.Data); };
                _p.Start();
                _p.BeginOutputReadLine();
                _p.BeginErrorReadLine();
            }

            public string Output { get { lock (_out) return _out.ToString(); } }

            /// <summary>
            /// A newline is added and stdin is flushed, so the child sees the command at once.
            /// </summary>
            public void Send(string lines) { _p.StandardInput.Write(lines.Replace("\r", "") + "\n"); _p.StandardInput.Flush(); }

            /// <summary>Waits until the output printed since the last WaitFor holds text; returns that part.</summary>
            public string WaitFor(string text, int seconds = 30)
            {
                var until = DateTime.UtcNow.AddSeconds(seconds);
                while (DateTime.UtcNow < until)
                {
                    string all = Output;
                    int at = all.IndexOf(text, _seen, StringComparison.Ordinal);
                    if (at >= 0) { string part = all.Substring(_seen, at + text.Length - _seen); _seen = at + text.Length; return part; }
                    System.Threading.Thread.Sleep(20);
                }
                throw new TimeoutException($"no '{text}' in:\n{Output}");
            }

            /// <summary>
            /// Kill throws InvalidOperationException when the process exits between the HasExited
            /// check and the call; that exception is ignored.
            /// </summary>
            public void Dispose() { try { if (!_p.HasExited) _p.Kill(true); } catch (InvalidOperationException) { } _p.Dispose(); }
        }

        public string File(string relative) => System.IO.File.ReadAllText(Path.Combine(Dir, relative));

        /// <summary>
        /// IOException during the recursive delete is swallowed, so Dispose does not throw for a
        /// folder it cannot remove.
        /// </summary>
        public void Dispose() { try { Directory.Delete(Dir, true); } catch (IOException) { } }
    }
}
