// Jobs 15 (lobby and escape menu "Save Level to .repo") and 16 ("Select Repo Level" and the level
// shared with the room in chunks), and the chunking rules they rest on.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using Photon.Pun;
using Xunit;

namespace REPOLevelEditor.Tests
{
    /// <summary>
    /// Each test runs the host twice on one game folder, so whatever the first run writes, such as
    /// level files and the config, is what the second run reads.
    /// </summary>
    public class MenuTests
    {
        /// <summary>
        /// Reads the integer after "label: " at the start of a line. A missing label leaves the
        /// group empty, and int.Parse throws.
        /// </summary>
        static int Number(string text, string label) => int.Parse(Regex.Match(text, "\n" + label + @": (\d+)").Groups[1].Value);

        /// <summary>
        /// Keeps each valuable's name and pos text but drops the bracketed $ amount. Sorting
        /// ordinally makes two runs compare equal whatever their spawn order.
        /// </summary>
        static string[] Valuables(string level) => Regex.Matches(level, @"^  (Valuable .+?) \[valuable \$\d+\] (pos .*)$", RegexOptions.Multiline)
            .Select(m => m.Groups[1].Value + " " + m.Groups[2].Value).OrderBy(s => s, StringComparer.Ordinal).ToArray();

        [Fact]
        public void EscapeAndLobbyMenusSaveTheLiveLevelWhichThenPlaysTheSame()
        {
            string game = Play.NewGame("AskOnLevelLoad = false");

            string first = HostRun.Run(game, "run", "menu escape", "press Save Level to .repo", "menu lobby", "press Save Level to .repo");

            // One popup from the escape menu and one from the lobby menu, each naming the Levels
            // folder.
            Assert.Equal(2, Play.Count(first, "[popup] Level Saved\nSaved to:\n" + HostRun.LevelsDir(game)));
            // The last lobby_level_ file by ordinal name is the one replayed in the second run.
            string file = Directory.GetFiles(HostRun.LevelsDir(game), "lobby_level_*.repo").OrderBy(f => f, StringComparer.Ordinal).Last();
            string run = Play.Part(first, "run");
            string[] lines = File.ReadAllLines(file).Where(l => l.Length > 0).ToArray();
            Assert.StartsWith("REPO2 ", lines[0]);
            // Modules, valuables and enemies, and spawn points, one a line.
            Assert.Equal(Number(run, "modules") + Number(run, "props") + Number(run, "spawn points"), lines.Length - 1);
            // Spawn point lines are the only ones starting with "@ ".
            Assert.Equal(Number(run, "spawn points"), lines.Count(l => l.StartsWith("@ ")));

            string second = HostRun.Run(game, "menu lobby", "press Select Repo Level", "press " + Path.GetFileName(file), "run");

            string replay = Play.Part(second, "run");
            Assert.Contains("Custom level plan applied: " + Path.GetFileName(file), replay);
            // Replaying the saved file must give the same modules and the same valuables at the
            // same positions.
            Assert.Equal(Play.Modules(run), Play.Modules(replay));
            Assert.Equal(Valuables(run), Valuables(replay));
        }

        [Fact]
        public void SelectRepoLevelPublishesChunksByUtf8BytesAndIsKeptAcrossARestart()
        {
            // 27998 bytes, then two 3-byte characters: the first chunk must end before them.
            string head = "{\"version\":\"1.0\",\"objects\":[" + Play.O("Start Room - Manor Hall", 0f, 0f) + ",{\"prefabName\":\"";
            // Head plus padding is exactly 27998 UTF-8 bytes, and each "€" is 3. The first "€"
            // would reach 28001 bytes, over the 28000 limit, so chunk 0 stops before it.
            string big = head + new string('a', 27998 - Encoding.UTF8.GetByteCount(head)) + "€€\"}]}";
            string small = Play.Level(Play.O("Start Room - Manor Hall", 0f, 0f));
            string game = Play.NewGame(null, ("big.repo", big), ("small.repo", small));

            string first = HostRun.Run(game, "room create", "menu lobby", "press Select Repo Level", "press big.repo", "props",
                "press Select Repo Level", "press small.repo", "props");

            string popup = Play.Part(first, "press Select Repo Level");
            Play.Has(popup, "page \"Select Repo Level\":\n  [None (procedural) [current]]\n", "  [big.repo]", "  [small.repo]");
            string props = Play.Part(first, "props");
            // Props prints chunk 0 cut short with its byte count, and chunk 1 holds the two "€"
            // and the closing text.
            Play.Has(props, "repo_level = big.repo\n", "repo_data_n = 2\n");
            Assert.Matches(@"repo_data_0 = \{""version"".*\.\.\. \(27998 bytes\)", props);
            Assert.Contains("repo_data_1 = €€\"}]}\n", props);
            // A shorter payload takes the stale chunk away.
            props = Play.Part(first, "props", 2);
            Play.Has(props, "repo_level = small.repo\n", "repo_data_n = 1\n", "repo_data_0 = " + small.Substring(0, 80));
            Assert.DoesNotContain("repo_data_1", props);
            // The chosen file is stored in the config, which is what the second run reads.
            Assert.Contains("ActiveLevelFile = small.repo", File.ReadAllText(Play.Cfg(game)));

            // After the restart, small.repo is still current and marked with ">". Choosing None
            // then clears the level, leaves one empty chunk and empties ActiveLevelFile.
            string second = HostRun.Run(game, "room create", "menu lobby", "press Select Repo Level", "press None (procedural)", "props");

            popup = Play.Part(second, "press Select Repo Level");
            Play.Has(popup, "  [None (procedural)]", "  [> small.repo [current]]");
            props = Play.Part(second, "props");
            Play.Has(props, "repo_level = \n", "repo_data_n = 1\n", "repo_data_0 = \n");
            Assert.Matches(@"ActiveLevelFile = *\n", File.ReadAllText(Play.Cfg(game)));
        }
    }

    /// <summary>The chunk rules called directly, with the stand-in room in this process.</summary>
    public class SharedLevelChunkTests
    {
        /// <summary>
        /// Reflection reaches the private static method that joins the room's chunks; GetMethod
        /// returns null if no such method exists.
        /// </summary>
        static readonly MethodInfo Shared = typeof(CustomLevelLoader).GetMethod("GetSharedLevelData", BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>
        /// The ??= assignment keeps a log source that is already set.
        /// </summary>
        public SharedLevelChunkTests() { REPOLevelEditorPlugin.Log ??= new ManualLogSource("test"); }

        // As Photon sends them to the other players: each string in UTF-8.
        static string[] Sent()
        {
            var props = PhotonNetwork.CurrentRoom.CustomProperties;
            int n = int.Parse((string)props["repo_data_n"]);
            // Round-tripping each chunk through UTF-8 bytes turns a surrogate pair split between
            // chunks into replacement characters, so the join checks below would then fail.
            return Enumerable.Range(0, n).Select(i => Encoding.UTF8.GetString(Encoding.UTF8.GetBytes((string)props["repo_data_" + i]))).ToArray();
        }

        static void InRoom(Action test)
        {
            PhotonNetwork.CreateRoom("chunks");
            // Leaving in finally means a failed assertion does not leave the next test inside the
            // room.
            try { test(); } finally { PhotonNetwork.LeaveRoom(); }
        }

        [Fact]
        public void ChunksStayUnderTheByteLimitAndJoinBack()
        {
            InRoom(() =>
            {
                // Each line is 43 UTF-8 bytes ("€" is 3 bytes, "ü" is 2). 1500 lines plus the
                // 10-byte header make 64510 bytes, which needs three chunks of at most 28000.
                string payload = "REPO2 x 1\n" + string.Concat(Enumerable.Repeat("c1 -150 0 750 0 900 0 1000 1000 1000 €ü\n", 1500));
                REPOLevelEditorPlugin.SelectedRepoLevel = "long.repo";
                REPOLevelEditorPlugin.SyncRepoLevelData(payload);

                string[] sent = Sent();
                Assert.Equal(3, sent.Length);
                Assert.All(sent, c => Assert.InRange(Encoding.UTF8.GetByteCount(c), 1, 28000));
                Assert.Equal(payload, string.Concat(sent));
                // The private join must give back the exact payload that was published.
                Assert.Equal(payload, Shared.Invoke(null, null));
            });
        }
    }
}
