// Runs the host example (stubs/Host) in a process of its own, as a user runs it, with a game folder
// and the actions of a script, and returns what it printed. Each run is a fresh game: the plugin's
// Harmony patches and static state live as long as the process.
using System;
using System.Diagnostics;
using System.IO;

namespace REPOLevelEditor.Tests
{
    internal static class HostRun
    {
        internal static string NewGameDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "repo-host-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        internal static string LevelsDir(string game) => Path.Combine(game, "BepInEx", "config", "REPOLevelEditor", "Levels");

        internal static string Run(string game, params string[] actions)
        {
            string script = Path.Combine(game, "script.txt");
            File.WriteAllLines(script, actions);
            var psi = new ProcessStartInfo("dotnet")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            psi.ArgumentList.Add("--game");
            psi.ArgumentList.Add(game);
            psi.ArgumentList.Add(script);
            using Process p = Process.Start(psi);
            var stderr = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output + stderr.Result;
        }
    }
}
