using System.IO;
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

            Assert.Contains("Harmony patches applied: 10 ok, 0 failed. Loader reflection core resolved: True.", output);
            string config = Path.Combine(game, "BepInEx", "config");
            Assert.Contains("Harmony patches applied", File.ReadAllText(Path.Combine(config, "REPOLevelEditor", "leveleditor.log")));
            Assert.Contains("AskOnLevelLoad = True", File.ReadAllText(Path.Combine(config, "com.repolabeleditor.level_editor.cfg")));
        }
    }
}
