using System;
using System.Diagnostics;
using System.IO;

namespace Backpack.Tests
{
    /// <summary>Runs an example (the host's part) as a child process with a stdin script.</summary>
    public sealed class ExampleRun : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "backpack-test-" + Guid.NewGuid().ToString("N"));
        public string Output { get; private set; } = "";

        public ExampleRun() => Directory.CreateDirectory(Dir);

        static string Dll(string game)
        {
            // tests/bin/<Configuration>/net10.0 -> examples/<game>/bin/<Configuration>/net10.0
            var here = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
            string config = here.Parent.Name, root = here.Parent.Parent.Parent.Parent.FullName;
            return Path.Combine(root, "examples", game, "bin", config, "net10.0", game + ".Example.dll");
        }

        /// <summary>Runs the example with --data pointing at this run's folder and returns what it printed.</summary>
        public string Run(string game, string args, string script, int seconds = 60)
        {
            var psi = new ProcessStartInfo("dotnet", $"\"{Dll(game)}\" --data \"{Dir}\" {args}")
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            using var p = Process.Start(psi);
            var err = p.StandardError.ReadToEndAsync();
            var outp = p.StandardOutput.ReadToEndAsync();
            p.StandardInput.Write(script.Replace("\r", ""));
            p.StandardInput.Close();
            if (!p.WaitForExit(seconds * 1000)) { p.Kill(true); throw new TimeoutException(outp.Result); }
            Output = outp.Result + err.Result;
            return Output;
        }

        public string File(string relative) => System.IO.File.ReadAllText(Path.Combine(Dir, relative));

        public void Dispose() { try { Directory.Delete(Dir, true); } catch (IOException) { } }
    }
}
