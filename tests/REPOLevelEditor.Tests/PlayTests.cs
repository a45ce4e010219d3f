// Jobs 17 (play a selected level) and 18 (the level choice prompt), driven through the host; with
// job 19, the level played is still the one chosen a few seconds after generation.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace REPOLevelEditor.Tests
{
    /// <summary>Game folders with config and level files, v1 JSON levels, and parts of the host's output.</summary>
    internal static class Play
    {
        /// <summary>
        /// The config file inside the game folder. NewGame writes it, and the prompt test reads it
        /// back to see the choice saved.
        /// </summary>
        internal static string Cfg(string game) => Path.Combine(game, "BepInEx", "config", "com.repolabeleditor.level_editor.cfg");

        /// <summary>A fresh game folder; config is the [Levels] section a user writes, files are level files.</summary>
        internal static string NewGame(string config, params (string name, string text)[] files)
        {
            string game = HostRun.NewGameDir();
            Directory.CreateDirectory(HostRun.LevelsDir(game));
            // With config null no file is written, so the plugin starts on its own defaults;
            // otherwise the text goes under a [Levels] header.
            if (config != null) File.WriteAllText(Cfg(game), "[Levels]\n" + config + "\n");
            // Level files go into the folder created just above, which must exist before any
            // write.
            foreach ((string name, string text) in files) File.WriteAllText(Path.Combine(HostRun.LevelsDir(game), name), text);
            return game;
        }

        /// <summary>
        /// A v1 JSON level; with no objects the array is empty.
        /// </summary>
        internal static string Level(params string[] objects) => "{\"version\":\"1.0\",\"objects\":[" + string.Join(",\n", objects) + "]}";

        /// <summary>
        /// InvariantCulture keeps a dot as decimal separator on any machine. py is always 0, one
        /// scale fills sx, sy and sz, and {{ }} are escaped braces. Example: O("A", 107.5f, 50f)
        /// gives px 107.5, pz 50, ry 0, scales 1.
        /// </summary>
        internal static string O(string name, float x, float z, float yaw = 0f, float scale = 1f) => string.Format(CultureInfo.InvariantCulture,
            "{{\"prefabName\":\"{0}\",\"px\":{1},\"py\":0,\"pz\":{2},\"ry\":{3},\"sx\":{4},\"sy\":{4},\"sz\":{4}}}", name, x, z, yaw, scale);

        /// <summary>What the nth action starting with these words printed, each line ending in a newline.</summary>
        internal static string Part(string output, string action, int nth = 1)
        {
            int at = -1;
            // at starts at -1 so the first search begins at 0, and each later search starts just
            // past the previous hit. The match is a prefix, so "run" also finds "run Level -
            // Academy".
            for (int i = 0; i < nth; i++) at = output.IndexOf("\n> " + action, at + 1, StringComparison.Ordinal);
            Assert.True(at >= 0, $"no action '{action}' #{nth} in:\n{output}");
            // The search for the next prompt starts past this action's own "\n> ". Taking end - at
            // + 1 keeps the final newline; with no later action the rest of the output is
            // returned.
            int end = output.IndexOf("\n> ", at + 3, StringComparison.Ordinal);
            return end < 0 ? output.Substring(at) : output.Substring(at, end - at + 1);
        }

        internal static void Has(string text, params string[] parts) { foreach (string part in parts) Assert.Contains(part, text); }

        /// <summary>
        /// Regex.Escape makes what literal; matches are counted without overlap.
        /// </summary>
        internal static int Count(string text, string what) => Regex.Matches(text, Regex.Escape(what)).Count;

        /// <summary>Module lines as "name pos yaw", sorted (tiles and links left out).</summary>
        internal static List<string> Modules(string level) => Regex.Matches(level, @"^  (.+?) \[\w+\] (?:start room|tile \d+,\d+) (pos \(.*?\) yaw \d+)", RegexOptions.Multiline)
            .Select(m => m.Groups[1].Value + " " + m.Groups[2].Value).OrderBy(s => s, StringComparer.Ordinal).ToList();

        // A level saved with its start room away from the origin and turned by 90 degrees: each
        // module's offset and yaw relative to the start room is what the plan keeps.
        internal static readonly string Turned = Level(
            O("Module - Manor - N - Library", 107.5f, 50f, 180f),   // in front of the start room: tile 2,0, yaw 90
            O("Start Room - Manor Hall", 100f, 50f, 90f),
            O("Module - Manor - P - Corridor", 107.5f, 35f, 90f),   // to its right: tile 3,0, yaw 0
            O("Module - Manor - E - Cellar", 122.5f, 50f, 270f),    // a row further: tile 2,1, yaw 180
            O("Module - Manor - DE - Pantry", 107.5f, 65f, 0f),     // to its left: tile 1,0, yaw 270
            O("Module - Manor - N - Gallery", 85f, 50f, 0f),        // behind it: dropped
            O("Valuable Vase", 110f, 47f, 135f),
            O("Item Cart Small", 108f, 50f, 90f, 2f),
            O("__SpawnPoint__", 95f, 49f, 90f));
    }

    public class PlayTests
    {
        const string NoPrompt = "AskOnLevelLoad = false";

        [Fact]
        public void SelectedLevelIsPlayedRelativeToItsStartRoom()
        {
            // A selected file with the prompt off, so "run" plays it without waiting.
            string game = Play.NewGame("ActiveLevelFile = turned.repo\n" + NoPrompt, ("turned.repo", Play.Turned));

            string output = HostRun.Run(game, "run", "wait 6", "level");

            string run = Play.Part(output, "run");
            // Traced from Turned: local x = -(pz - 50), local z = px - 100, yaw minus 90. For
            // example, the Corridor at (107.5, 35) becomes (15, 7.5) with yaw 0. "modules: 5\n"
            // ends in a newline so a larger count such as 50 cannot match.
            Play.Has(run, "environment level: Level - Manor \"Old Manor\"", "Module - Manor - N - Gallery is behind the start room and cannot be placed",
                "grid 4x2", "modules: 5\n", "Start Room - Manor Hall [StartRoom] start room pos (0.00, 0.00, 0.00) yaw 0",
                "N - Library [Normal] tile 2,0 pos (0.00, 0.00, 7.50) yaw 90", "P - Corridor [Passage] tile 3,0 pos (15.00, 0.00, 7.50) yaw 0",
                "E - Cellar [Extraction] tile 2,1 pos (0.00, 0.00, 22.50) yaw 180", "DE - Pantry [DeadEnd] tile 1,0 pos (-15.00, 0.00, 7.50) yaw 270",
                "Item Cart Small [item] pos (0.00, 0.00, 8.00) rot (0, 0, 0) scale (2.00, 2.00, 2.00)", "pos (1.00, 0.00, -5.00) yaw 0");
            // The vase at (110, 47) with yaw 135 becomes (3, 10) with yaw 45; its price may be any
            // digits.
            Assert.Matches(@"Valuable Vase \[valuable \$\d+\] pos \(3\.00, 0\.00, 10\.00\) rot \(0, 45, 0\)", run);
            // The director counts the saved valuable alone, its worth in thousands.
            Match vd = Regex.Match(run, @"target 1, total max 50, total current value ([\d.]+)k, cosmetic target 0, setup complete True; 1 valuables in the level worth \$(\d+)");
            Assert.True(vd.Success, run);
            // The dollar worth over 1000 must equal the k value to three places; for example,
            // $1234 should print 1.234k. Only group 1 has a decimal point, so only it needs
            // InvariantCulture.
            Assert.Equal(double.Parse(vd.Groups[2].Value) / 1000, double.Parse(vd.Groups[1].Value, CultureInfo.InvariantCulture), 3);
            string level = Play.Part(output, "level");
            Assert.Contains("loading screen: \"Custom Level\"", level);
            // Same module names, positions and yaws after the wait as at generation.
            Assert.Equal(Play.Modules(run), Play.Modules(level));
            Assert.Matches(@"Valuable Vase \[valuable \$\d+\] pos \(3\.00, 0\.00, 10\.00\) rot \(0, 45, 0\)", level);
        }

        [Fact]
        public void MultiplayerHostPlaysRoomObjectsWithoutSpareCopiesOnlyForASelectedLevel()
        {
            // No ActiveLevelFile, so the first run is procedural until turned.repo is picked from
            // the lobby menu.
            string game = Play.NewGame(NoPrompt, ("turned.repo", Play.Turned));

            string output = HostRun.Run(game, "multiplayer", "room create", "run", "wait 1", "level", "props",
                "menu lobby", "press Select Repo Level", "press turned.repo", "run", "scene", "props");

            // None selected: the level stays procedural, with the spare copies multiplayer prepares.
            string procedural = Play.Part(output, "run");
            // Case matters here: "Custom level" is the run message, while "Custom Level" on the
            // next line is the loading screen title.
            Assert.DoesNotContain("Custom level", procedural);
            // [1-9]\d* requires a nonzero count.
            Assert.Matches(@"[1-9]\d* spare copies", procedural);
            Assert.DoesNotContain("Custom Level", Play.Part(output, "level"));
            Assert.Contains("repo_custom_active = 0", Play.Part(output, "props"));

            string custom = Play.Part(output, "run", 2);
            // The leading space keeps " 0 spare copies" from matching a count such as 10.
            Play.Has(custom, "Custom level: skipping spare-copy preparation for prefab preload (multiplayer).", " 0 spare copies", "N - Library [Normal] tile 2,0 pos (0.00, 0.00, 7.50) yaw 90");
            // Room objects: each spawned object carries a PhotonView.
            string scene = Play.Part(output, "scene");
            Assert.DoesNotContain("Spare Prefabs", scene);
            foreach (string spawned in new[] { @"Start Room - Manor Hall\(Clone\) pos \(0\.00, 0\.00, 0\.00\)", @"P - Corridor\(Clone\) pos \(15\.00, 0\.00, 7\.50\)", @"Valuable Vase\(Clone\) pos \(3\.00, 0\.00, 10\.00\)" })
                Assert.Matches(spawned + ".*PhotonView]", scene);
            // The second props part comes after the custom run, so the flag has turned from 0 to
            // 1.
            Assert.Contains("repo_custom_active = 1", Play.Part(output, "props", 2));
        }

        [Fact]
        public void ViewIdPoolIsRaisedAboveTheEstimateAndRestoredOutOfARoom()
        {
            // Two modules in a row, 162 valuables: 400 + 2 * (4 + 2) + 1 neighbouring pair * 2 + 162 * 3 = 900 views.
            var objects = new List<string> { Play.O("Start Room - Manor Hall", 0f, 0f), Play.O("Module - Manor - N - Library", 0f, 7.5f), Play.O("Module - Manor - N - Gallery", 0f, 22.5f) };
            // Thirteen per row: i % 13 spans x -6 to 6 and i / 13 spans z 2 to 14, so the last row
            // holds 6.
            for (int i = 0; i < 162; i++) objects.Add(Play.O("Valuable Ring", -6f + i % 13, 2f + i / 13));
            string atLimit = Play.Level(objects.ToArray());
            // Append returns a new sequence and leaves objects unchanged; the extra spawn point
            // lifts the estimate from 900 to 901.
            string overLimit = Play.Level(objects.Append(Play.O("__SpawnPoint__", 0f, -5f)).ToArray());
            string game = Play.NewGame("ActiveLevelFile = a.repo\n" + NoPrompt, ("a.repo", atLimit), ("b.repo", overLimit));

            string output = HostRun.Run(game, "multiplayer", "room create", "run",
                "menu lobby", "press Select Repo Level", "press b.repo", "run", "room leave", "wait 1");

            string first = Play.Part(output, "run");
            Assert.Contains("(2 modules, 162 props, 0 spawn points, grid 2x2)", first);
            // At the 900 estimate the pool is left alone.
            Assert.DoesNotContain("MAX_VIEW_IDS", first);
            // More saved valuables than the director's maximum raise the maximum.
            Assert.Contains("valuable director: target 162, total max 162,", first);
            // The second run plays b.repo, whose 901 estimate raises the pool.
            Assert.Contains("MAX_VIEW_IDS 1000 -> 10000 (master hosting big custom level, est 901 views).", Play.Part(output, "run", 2));
            // After "room leave" the default pool comes back within the following wait.
            Assert.Contains("MAX_VIEW_IDS 10000 -> 1000 (out of room, restore default pool).", Play.Part(output, "wait 1"));
        }

        [Fact]
        public void ClientLoadingScreenFollowsTheHostsCustomFlag()
        {
            string game = Play.NewGame("ActiveLevelFile = turned.repo\n" + NoPrompt, ("turned.repo", Play.Turned));

            // The host plays the custom level (flag 1), then the same room is joined as a client with
            // nothing selected; then a new room's host plays a regular level (flag 0), joined likewise.
            string output = HostRun.Run(game, "multiplayer", "room create", "run", "room leave",
                "menu lobby", "press Select Repo Level", "press None (procedural)",
                "room join", "run Level - Academy", "wait 1", "level", "props",
                "room leave", "room create", "run Level - Station", "room leave", "room join", "run Level - Academy", "wait 1", "level");

            // The first props part is the client's view after joining, and it shows the host's
            // flag.
            Assert.Contains("repo_custom_active = 1", Play.Part(output, "props"));
            string flagged = Play.Part(output, "level");
            // The client shows the custom loading screen although it selected nothing itself.
            Play.Has(flagged, "environment level: Level - Academy", "loading screen: \"Custom Level\"");
            // The client applies no plan; it only follows the flag.
            Assert.DoesNotContain("Custom level plan applied", Play.Part(output, "run Level - Academy"));
            // The second level part follows the Station host, whose flag is 0, so the regular name
            // shows.
            Assert.Contains("loading screen: \"Wizard Academy\"", Play.Part(output, "level", 2));
        }

        [Fact]
        public void PromptPlaysRegularOrTheChosenFileAndSingleplayerSendsNoAnnouncement()
        {
            // AskOnLevelLoad is left unset, so the prompt is on and each run waits for a choice.
            string game = Play.NewGame("ActiveLevelFile = turned.repo", ("turned.repo", Play.Turned), ("zz.repo", Play.Level(Play.O("Start Room - Academy Gate", 0f, 0f), Play.O("Module - Academy - N - Classroom", 0f, 7.5f))));

            string output = HostRun.Run(game, "run Level - Academy", "screen", "gui Regular Level", "wait 6", "level", "run", "gui zz.repo", "wait 6", "level");

            // The prefix match picks the first command, "run Level - Academy".
            string run = Play.Part(output, "run");
            Play.Has(run, "waiting: window \"REPO Level Editor\" is shown", "[tts] Player says \"Selecting REPO level, please wait.\"");
            // The leading "> " marks the currently selected file.
            Play.Has(Play.Part(output, "screen"), "label \"Selected custom level: turned.repo\"", "button \"Regular Level\"", "button \"> turned.repo\"", "button \"zz.repo\"");
            Assert.Contains("host chose a regular generated level.", output);
            // Regular Level: a procedural level of the run's own environment.
            string regular = Play.Part(output, "level");
            Play.Has(regular, "environment level: Level - Academy \"Wizard Academy\"", "generated True");
            Assert.All(Play.Modules(regular), m => Assert.Contains("Academy", m));
            // The second "wait 6" follows the choice of zz.repo in the second prompt.
            Assert.Contains("Custom level plan applied: zz.repo", Play.Part(output, "wait 6", 2));
            // Ordinal sorting puts "Module" before "Start".
            Assert.Equal(new[] { "Module - Academy - N - Classroom pos (0.00, 0.00, 7.50) yaw 0", "Start Room - Academy Gate pos (0.00, 0.00, 0.00) yaw 0" }, Play.Modules(Play.Part(output, "level", 2)));
            // Picking a file in the prompt writes it back as the selected file.
            Assert.Contains("ActiveLevelFile = zz.repo", File.ReadAllText(Play.Cfg(game)));
            // In singleplayer no announcement reaches chat.
            Assert.DoesNotContain("[chat]", output);
        }

        [Fact]
        public void MultiplayerAnnouncementGoesThroughTheRecorderAndARemoteOneIsSpoken()
        {
            // No config file at all, so the defaults apply: the prompt is on and no file is
            // selected.
            string game = Play.NewGame(null, ("turned.repo", Play.Turned));

            string output = HostRun.Run(game, "multiplayer", "room create", "run", "wait 8", "chat hello", "chat Selecting REPO level, please wait.", "gui Regular Level", "wait 2");

            Play.Has(Play.Part(output, "run"), "waiting: window \"REPO Level Editor\" is shown", "[tts] Player says \"Selecting REPO level, please wait.\"");
            // The clip length must read between 2.5 and 3.99… seconds.
            Assert.Matches(@"\[voice\] .* sent audio clip ""SelectingAnnouncement"" to the room \((2\.[5-9]|3\.\d)\d* s\)", Play.Part(output, "wait 8"));
            // The announcement is sent as audio, not as chat text from the local player.
            Assert.DoesNotContain("[chat] Player:", output);
            // Chat that does not match the announcement is not spoken.
            Assert.DoesNotContain("[tts] Remote Player", Play.Part(output, "chat hello"));
            Assert.Contains("[tts] Remote Player says \"Selecting REPO level, please wait.\"", Play.Part(output, "chat Selecting"));
            Assert.Contains("host chose a regular generated level.", output);
        }

        [Fact]
        public void PromptDefaultAppliesAfterAnHour()
        {
            string game = Play.NewGame("ActiveLevelFile = turned.repo", ("turned.repo", Play.Turned));

            // With a level selected the default is that level; with none, the regular level.
            string output = HostRun.Run(game, "run", "wait 3590", "level", "wait 11",
                "menu lobby", "press Select Repo Level", "press None (procedural)", "run", "wait 3601", "level");

            // After 3590 s the prompt is still open and nothing has been generated.
            Assert.Contains("generated False", Play.Part(output, "level"));
            string first = Play.Part(output, "wait 11");
            // The next 11 s cross the hour, so the selected file is used.
            Play.Has(first, "1h safety timeout, using default choice.", "host chose custom level 'turned.repo'.", "Custom level plan applied: turned.repo");
            string second = Play.Part(output, "wait 3601");
            // With None picked, the hour default is the regular level.
            Play.Has(second, "1h safety timeout, using default choice.", "host chose a regular generated level.");
            Assert.Contains("generated True", Play.Part(output, "level", 2));
        }
    }
}
