/*
 * Starts the plugin in a fresh game folder through HostRun and checks what it leaves on disk: the
 * patch summary, a log, a config file with the prompt on by default, and a converter page whose
 * codebook id and prefab count match the load message. The second test starts twice on one folder
 * and edits the config in between. It shows that edits survive the restart and that the log gains
 * a second start header instead of being replaced.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace REPOLevelEditor.Tests
{
    public class PluginLoadTests
    {
        [Fact]
        public void LoadWritesLogAndConfigAndAppliesEveryPatch()
        {
            string game = HostRun.NewGameDir();

            string output = HostRun.Run(game, "frames 5");

            // All ten patches must apply with none failing, and the loader reflection core must be
            // resolved, all in one summary line.
            Assert.Contains("Harmony patches applied: 10 ok, 0 failed. Loader reflection core resolved: True.", output);
            string config = Path.Combine(game, "BepInEx", "config");
            Assert.Contains("Harmony patches applied", File.ReadAllText(Path.Combine(config, "REPOLevelEditor", "leveleditor.log")));
            Assert.Contains("AskOnLevelLoad = True", File.ReadAllText(Path.Combine(config, "com.repolabeleditor.level_editor.cfg")));
        }

        [Fact]
        public void ConfigAndLogAreKeptAcrossStartsAndTheConverterIsWritten()
        {
            string game = HostRun.NewGameDir();
            string config = Path.Combine(game, "BepInEx", "config");
            string cfg = Path.Combine(config, "com.repolabeleditor.level_editor.cfg");

            string first = HostRun.Run(game, "frames 5");
            // The codebook id must be exactly eight lowercase hex digits. Groups 2 and 3 are then
            // looked up verbatim in the written page, so the page and the log line must agree.
            Match written = Regex.Match(first, @"Converter written: (.+converter\.html) \(codebook ([0-9a-f]{8}), (\d+) prefabs\)");
            Assert.True(written.Success, first);
            string html = File.ReadAllText(Path.Combine(config, "REPOLevelEditor", "converter.html"));
            Assert.Contains("var FP = \"" + written.Groups[2].Value + "\";", html);
            Assert.Contains("with " + written.Groups[3].Value + " prefabs", html);
            // The user edits the config between starts; a level file would make a prompt wait.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("AskOnLevelLoad = True", "AskOnLevelLoad = false").Replace("MoveSpeed = 10", "MoveSpeed = 42"));
            Directory.CreateDirectory(HostRun.LevelsDir(game));
            File.WriteAllText(Path.Combine(HostRun.LevelsDir(game), "a.repo"), Play.Level(Play.O("Start Room - Manor Hall", 0f, 0f), Play.O("Module - Manor - N - Library", 0f, 7.5f)));

            string second = HostRun.Run(game, "run");

            Assert.Contains("generated:", second);
            Assert.DoesNotContain("waiting: window", second);
            string kept = File.ReadAllText(cfg);
            Assert.Contains("MoveSpeed = 42", kept);
            // The value is matched case-insensitively, so the plugin may write it back as false or
            // False.
            Assert.Matches("AskOnLevelLoad = (?i:false)", kept);
            // Two start headers mean the second start appended to the log rather than truncating
            // it.
            Assert.Equal(2, Play.Count(File.ReadAllText(Path.Combine(config, "REPOLevelEditor", "leveleditor.log")), "===== REPO Level Editor log started"));
        }
    }
}
