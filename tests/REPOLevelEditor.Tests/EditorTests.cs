// The editor's jobs 2 to 14 of jobs.md, driven through the host as a user does (F9 or the menu, GUI
// clicks, mouse, keys) and read back from the scene, the screen, the log and the files; then the
// rules they rest on. Screen points are for the starting camera at (0, 12, -18) pitched 30° on a
// 1920x1080 screen: "960 540" looks at the ground near (0, 0, 3).
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace REPOLevelEditor.Tests
{
    /// <summary>
    /// Each test writes one script of actions and runs it in a new host process through HostRun. It
    /// then asserts only on what that process printed or wrote to disk, so no plugin state carries
    /// over from one test to the next.
    /// </summary>
    public class EditorTests
    {
        /// <summary>
        /// A placed instance prints under its prefab name with Unity's "(Clone)" suffix, while the
        /// hovering ghost prints as "Preview". That suffix is how the tests tell placed objects
        /// from the palette entry and from the ghost.
        /// </summary>
        const string Lib = "Module - Manor - N - Library", LibClone = Lib + "(Clone)", Vase = "Valuable Vase", VaseClone = Vase + "(Clone)";
        /// <summary>
        /// These are ground points under the starting camera, named after the ground position they
        /// look at: At5_3 places the spawn at (5, 0.25, 3) in job 9, and At0_14 places the pasted
        /// vase at (0, 0, 14) in job 6.
        /// </summary>
        const string At0_3 = "960 540", At5_3 = "1153.35 544.16", At0_0 = "960 479.68", At0_14 = "960 695.58";
        // Selecting clicks a valuable, the vase at (0, 0, 3).
        const string SelectVase = "click 960 556";
        // Gizmo handles of an object at (0, 0, 3): the X move bar at (1, 0, 3), the Y rotate knob at
        // (0, 1.2, 3), the X scale knob at (1.2, 0, 3).
        const string MoveX = "998.69 545.0", RotateY = "960 585.48", ScaleX = "1006.48 546.69";
        /// <summary>
        /// These are the two status-box colours as the screen dump prints them. A test appends one
        /// to an expected status text to check that a message is shown as success (Ok) or failure
        /// (Err), not just that its words appear.
        /// </summary>
        const string Ok = "text RGBA(0.450, 0.950, 0.600, 1.000)", Err = "text RGBA(1.000, 0.450, 0.400, 1.000)";
        /// <summary>
        /// Picks the Valuables category, then the vase, then clicks the ground at (0, 0, 3),
        /// leaving one placed vase that the later SelectVase click hits.
        /// </summary>
        static readonly string[] PlaceVase = { "gui Valuables", "gui " + Vase, "click " + At0_3 };

        /// <summary>
        /// Every script starts with F9 and three frames so the editor scene exists before the
        /// test's own actions run. The test's actions follow unchanged, in order.
        /// </summary>
        static string EditIn(string game, params string[] actions) => HostRun.Run(game, new[] { "key F9", "frames 3" }.Concat(actions).ToArray());
        /// <summary>
        /// Same as EditIn, but in a fresh empty game folder, for tests that neither prepare files
        /// nor read them back.
        /// </summary>
        static string Edit(params string[] actions) => EditIn(HostRun.NewGameDir(), actions);
        /// <summary>
        /// Builds the full path of a file inside the game's Levels folder, where Save and Load
        /// .repo put and look for level files.
        /// </summary>
        static string Levels(string game, string file) => Path.Combine(HostRun.LevelsDir(game), file);
        /// <summary>
        /// Counts literal occurrences; Regex.Escape keeps characters such as "(" or "." in log
        /// messages from being read as pattern syntax.
        /// </summary>
        static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        /// <summary>What each run of an action (scene, screen, props) printed, in order.</summary>
        static string[] Blocks(string output, string action) => output.Split("\n> " + action + "\n").Skip(1)
            .Select(p => p.IndexOf("\n> ") is int end && end >= 0 ? p.Substring(0, end) : p).ToArray();
        /// <summary>
        /// Blocks splits the output on each echoed "&gt; action" line, drops the text before the
        /// first one and cuts each piece at the next echoed action. For example, "x\n&gt;
        /// scene\nA\n&gt; screen\nB" gives ["A"] for scene. Enumerable.Last throws when the action
        /// never ran.
        /// </summary>
        static string Last(string output, string action) => Blocks(output, action).Last();

        /// <summary>
        /// Off is true when the line carries " (inactive)", which is how hidden, deleted, cleared
        /// or undone objects still appear in a dump. Of rotation and scale only the yaw and X scale
        /// are kept.
        /// </summary>
        record Obj(bool Off, float X, float Y, float Z, float RotY, float ScaleX);

        /// <summary>
        /// The lazy name group stops before the optional " (inactive)" and " pos". For example, "
        /// Valuable Vase(Clone) pos (0.00, 0.00, 3.00) rot (0.00, 270.00, 0.00) scale (1.00, …"
        /// gives the name with "(Clone)", x 0, z 3, ry 270 and sx 1.
        /// </summary>
        static readonly Regex ObjLine = new Regex(@"^ *(?<n>.+?)(?<off> \(inactive\))? pos \((?<x>[-\d.]+), (?<y>[-\d.]+), (?<z>[-\d.]+)\) rot \([-\d.]+, (?<ry>[-\d.]+), [-\d.]+\) scale \((?<sx>[-\d.]+),", RegexOptions.Multiline);

        /// <summary>Every printed object of that name, in the order printed.</summary>
        static List<Obj> Objects(string text, string name) => ObjLine.Matches(text).Where(m => m.Groups["n"].Value == name)
            .Select(m => new Obj(m.Groups["off"].Success, F(m, "x"), F(m, "y"), F(m, "z"), F(m, "ry"), F(m, "sx"))).ToList();
        /// <summary>
        /// Uses the invariant culture so the printed dot is read as the decimal separator whatever
        /// the machine's locale is.
        /// </summary>
        static float F(Match m, string g) => float.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture);
        /// <summary>
        /// Rounds to one decimal, then adds 0f, which turns -0 into +0. A coordinate printed as
        /// "-0.00" then compares equal to 0 in the tuple checks: -0.04 rounds to -0, and -0 + 0 is
        /// 0.
        /// </summary>
        static float R(float v) => (float)System.Math.Round(v, 1) + 0f;
        /// <summary>
        /// Compares all three coordinates as one tuple, so a failure message shows the whole
        /// position. The tolerance is only what rounding to one decimal absorbs: 4.41 and 4 differ.
        /// </summary>
        static void At(Obj o, float x, float y, float z) => Assert.Equal((R(x), R(y), R(z)), (R(o.X), R(o.Y), R(o.Z)));

        /// <summary>The palette rows of a screen: the buttons in the main window's list.</summary>
        static List<string> PaletteRows(string screen) =>
            Regex.Matches(screen.Substring(0, screen.IndexOf("box \"Save / Load\"")), "^    button \"(.*)\"$", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToList();

        // Job 2
        [Fact]
        public void EnterByMenuOrF9BuildsSceneScansOnceAndFillsPalette()
        {
            string game = HostRun.NewGameDir();

            // Enters once through the main menu's Level Editor button, then leaves and re-enters
            // with F9. The editor is therefore entered twice in one process, which the scan-once
            // check relies on.
            string output = HostRun.Run(game, "menu main", "press Level Editor", "frames 3", "scene", "screen",
                "key F9", "frames 2", "key F9", "frames 3", "screen");

            string scene = Last(output, "scene");
            // The editor scene carries its own camera, light and ground objects.
            foreach (string part in new[] { "scene \"REPO Level Editor\"", "Editor Camera", "Editor Light", "Editor Ground" }) Assert.Contains(part, scene);
            // One entry comes from the menu and one from the second F9.
            Assert.Equal(2, Count(output, "Entering editor..."));
            // The placeable scan runs on the first entry only; a second entry in the same process
            // must reuse the result, so this line appears once in the whole output.
            Assert.Equal(1, Count(output, "Scanned: 33 rooms, 29 valuables, 34 monsters, 4 carts."));
            // The scan's catalogue in the plugin's config folder has one heading per category with
            // its count. Each room line names its level in brackets after two spaces.
            string tiles = File.ReadAllText(Path.Combine(game, "BepInEx", "config", "REPOLevelEditor", "AGENT_TILES.txt"));
            foreach (string part in new[] { "ROOMS (33)", "VALUABLES (29)", "MONSTERS (34)", "CARTS (4)", "Module - Manor - N - Library  (Level - Manor)" })
                Assert.Contains(part, tiles);
            // Both screens, after the first and after the second entry, must open on the Rooms
            // list with its count and the start room as the first row.
            Assert.All(Blocks(output, "screen"), screen => Assert.Matches("label \"Palette — 33 items\"\n  scroll\n    button \"Start Room - Manor Hall\"", screen));
        }

        // Job 3
        [Fact]
        public void PaletteCategoriesLevelFilterSearchAndSelectedTitle()
        {
            // Switches category with a screen after each switch. In Rooms, ">" is pressed twice to
            // step the level filter to Academy, then "Library" is typed into the empty search
            // field and the one match is clicked.
            string output = Edit("gui Valuables", "frames 1", "screen", "gui Monsters", "frames 1", "screen",
                "gui Spawns", "frames 1", "screen", "gui All", "frames 1", "screen", "gui Carts", "frames 1", "screen",
                "gui Rooms", "gui >", "gui >", "frames 1", "screen",
                "type => Library", "gui Module - Academy - M - Grand Library", "frames 1", "screen");

            string[] s = Blocks(output, "screen");
            Assert.Contains("Palette — 29 items", s[0]);
            Assert.Contains(Vase, PaletteRows(s[0]));
            Assert.Contains("Palette — 34 items", s[1]);
            Assert.Contains("Enemy - Duck", PaletteRows(s[1]));
            // The Spawns category has no list, only a hint label, and so no palette count.
            Assert.Contains("label \"Click in the scene to place a spawn-point marker.\"", s[2]);
            Assert.DoesNotContain("Palette —", s[2]);
            // All is the sum of the categories: 33 rooms + 29 valuables + 34 monsters + 4 carts =
            // 100.
            Assert.Contains("Palette — 100 items", s[3]);
            Assert.Equal(new[] { "Item Cart Small", "Item Cart Medium", "Item Cart Cannon", "Item Cart Laser" }, PaletteRows(s[4]));
            Assert.Contains("label \"Level - Academy\"", s[5]);
            // Enumerable.Repeat also fixes the row count, so this checks that there are exactly 11
            // rows and that each mentions Academy.
            Assert.Equal(Enumerable.Repeat(true, 11), PaletteRows(s[5]).Select(row => row.Contains("Academy")));
            Assert.Equal(new[] { "Module - Academy - M - Grand Library" }, PaletteRows(s[6]));
            // The search leaves one row, but the title still counts the category's 33 rooms and
            // names the clicked row as the selection.
            Assert.Contains("Palette — 33 items   ·   Selected: Module - Academy - M - Grand Library", s[6]);
        }

        // Job 4 (door snapping: DoorSnapUsesFreeTilesAndRotationsByRoomType)
        [Fact]
        public void GhostFollowsMouseSnapsRotatesAndClickPlacesItOrASpawn()
        {
            // Hovers the Library to show the ghost, then moves to another point. The snap step
            // field is changed from 1.00 to 2.5 and the mouse moved half a pixel before R turns
            // the ghost, and a click places it. Spawns then places a marker at a further ground
            // point.
            string output = Edit("gui " + Lib, "mouse " + At0_3, "scene", "mouse 1100 640", "scene",
                "type 1.00 => 2.5", "mouse 1100 640.5", "key R", "scene", "click",
                "gui Spawns", "click 460.43 618.52", "scene");

            // Objects searches the whole output, so this gives the ghost line of each of the three
            // dumps, in order.
            List<Obj> ghost = Objects(output, "Preview");
            At(ghost[0], 0, 0, 3);
            At(ghost[1], 4, 0, 9);      // the ground at (4.41, 0, 9.08), snapped by 1
            At(ghost[2], 5, 0, 10);     // snapped by 2.5, turned by R
            // The third argument of Assert.Equal is a precision of one decimal place.
            Assert.Equal(90, ghost[2].RotY, 1);
            string last = Last(output, "scene");
            // The click places the room exactly where the last ghost stood, with its snapped
            // position and yaw.
            Obj room = Assert.Single(Objects(last, LibClone));
            At(room, 5, 0, 10);
            Assert.Equal(90, room.RotY, 1);
            // The marker stands 0.25 above the ground, as the marker placed in job 9 does.
            At(Assert.Single(Objects(last, "SpawnPoint")), -15, 0.25f, 7.5f);
            // With Spawns chosen, no room ghost is left in the scene.
            Assert.Empty(Objects(last, "Preview"));
        }

        // Job 5
        [Fact]
        public void SelectionIsEditedByGizmoDragsAndInspector()
        {
            // Each gizmo drag runs from a handle to At5_3, the ground at (5, 0, 3), one frame
            // after its tool button. The dumps, in order, follow rotate, scale, world move, local
            // move, typed Y, Ground Y=0, Duplicate and the second Delete button.
            string output = Edit(PlaceVase.Concat(new[] { "gui Select", SelectVase, "screen",
                "gui Rotate", "frames 1", "drag " + RotateY + " " + At5_3, "scene",
                "gui Scale", "frames 1", "drag " + ScaleX + " " + At5_3, "scene",
                "gui Move", "frames 1", "drag " + MoveX + " " + At5_3, "scene",
                // Local gizmo: the Z bar follows the vase's yaw of 270°, so it lies along -X at (3, 0, 3).
                // The drag leaves Y a hair below 0, shown "-0.00".
                "gui Local gizmo", "frames 1", "drag 1076.07 545.0 " + At0_3, "scene",
                "type -0.00 => 2", "scene", "gui Ground Y=0", "scene",
                "gui Duplicate", "frames 1", "scene", "gui Copy prefab", "gui 2 Delete", "frames 1", "scene", "screen" }).ToArray());

            // The inspector must name the selected vase and hold a field reading 3.00.
            Assert.Matches("(?s)\"INSPECTOR\"\n[^\n]*\"Valuable Vase\".*field \"3.00\"", Blocks(output, "screen")[0]);
            string[] scenes = Blocks(output, "scene");
            // Takes the last vase line of each dump, so after Duplicate it is the copy; the Delete
            // dump's value is computed but not checked here.
            Obj[] s = scenes.Select(b => Objects(b, VaseClone).Last()).ToArray();
            // Dragging the Y rotate knob to (5, 0, 3) turns the vase to 270° and leaves the X
            // scale at 1.
            Assert.Equal((270f, 1f), (R(s[0].RotY), R(s[0].ScaleX)));
            Assert.Equal((270f, 4.8f), (R(s[1].RotY), R(s[1].ScaleX)));
            // The world X bar starts one unit right of the vase, at x 1, and ends at x 5, so the
            // vase moves 4 units to (4, 0, 3).
            At(s[2], 4, 0, 3);
            At(s[3], 1, 0, 3);          // moved 3 units along -X
            // Typing 2 into the Y field that read -0.00 lifts the vase to y 2, and Ground Y=0 then
            // puts it back at 0.
            At(s[4], 1, 2, 3);
            At(s[5], 1, 0, 3);
            At(s[6], 2, 0, 3);          // the duplicate, turned and scaled as its source
            Assert.Equal((270f, 4.8f), (R(s[6].RotY), R(s[6].ScaleX)));
            // Copy prefab logs the copied prefab's name.
            Assert.Contains("Copied: " + Vase, output);
            // "2 Delete" clicks the second button labelled Delete. After it the source stays
            // active and the duplicate, printed second, is inactive.
            Assert.Equal(new[] { false, true }, Objects(scenes[7], VaseClone).Select(o => o.Off));
            // With the selection gone, the inspector closes.
            Assert.DoesNotContain("INSPECTOR", Last(output, "screen"));
        }

        // Job 6
        [Fact]
        public void DeleteToolDeleteKeyDuplicateKeyAndCopyPaste()
        {
            // Places a vase and a globe and selects the vase. D duplicates it, Ctrl+C then Ctrl+V
            // arm the copied prefab, and the next click places it. The globe is then selected and
            // removed with the Delete key, and the Delete tool removes the vase it clicks.
            string output = Edit(PlaceVase.Concat(new[] { "gui Valuable Globe", "click " + At5_3,
                "gui Select", SelectVase, "key D", "hold LeftControl", "key C", "key V", "release LeftControl", "click " + At0_14, "scene",
                "gui Select", "click 1155.78 564.56", "key Delete", "gui Delete", SelectVase, "scene" }).ToArray());

            List<Obj> vases = Objects(Blocks(output, "scene")[0], VaseClone);
            // The original, the D copy and the pasted vase.
            Assert.Equal(3, vases.Count);
            At(vases[1], 1, 0, 3);      // D: a copy one unit along +X
            At(vases[2], 0, 0, 14);     // Ctrl+C, Ctrl+V, click: the same prefab placed again
            Assert.Contains("Copied: " + Vase, output);
            string after = Last(output, "scene");
            // A deleted object is still printed, but as inactive.
            Assert.True(Assert.Single(Objects(after, "Valuable Globe(Clone)")).Off);                    // Delete key
            // Only the first printed vase, the one at (0, 0, 3) that the Delete tool clicked, is
            // hidden.
            Assert.Equal(new[] { true, false, false }, Objects(after, VaseClone).Select(o => o.Off));   // Delete tool
        }

        // Job 7
        [Fact]
        public void UndoRedoByButtonsAndKeysKeepHundredSteps()
        {
            // Places two Library rooms, then undoes and redoes by button and by Ctrl+Z twice and
            // Ctrl+Y once, with a dump after each step. Spawns is then armed at another ground
            // point.
            var actions = new List<string> { "gui " + Lib, "click " + At0_3, "click " + At5_3,
                "gui Undo  Ctrl+Z", "scene", "gui Redo  Ctrl+Y", "scene",
                "hold LeftControl", "key Z", "key Z", "scene", "key Y", "release LeftControl", "scene", "gui Spawns", "mouse 1400 700" };
            // 101 clicks at the same point place 101 markers, one undo step each.
            actions.AddRange(Enumerable.Repeat("click", 101));
            actions.Add("hold LeftControl");
            // Presses Ctrl+Z 105 times, more than the 101 marker steps, so the history must run
            // dry.
            actions.AddRange(Enumerable.Repeat("key Z", 105));
            actions.AddRange(new[] { "release LeftControl", "scene", "screen" });

            string output = Edit(actions.ToArray());

            bool[][] rooms = Blocks(output, "scene").Select(b => Objects(b, LibClone).Select(o => o.Off).ToArray()).ToArray();
            // The active flags of the two rooms per dump are: Undo hides the second room, Redo
            // shows it, two Ctrl+Z hide both, and Ctrl+Y shows the first again. The marker undos
            // leave that last state as it was.
            Assert.Equal(new[] { new[] { false, true }, new[] { false, false }, new[] { true, true }, new[] { false, true }, new[] { false, true } }, rooms);
            // 101 markers: the oldest steps fell out of the 100 kept, so the first marker stays.
            List<Obj> markers = Objects(Last(output, "scene"), "SpawnPoint");
            Assert.Equal(101, markers.Count);
            // Each marker becomes its index when active and -1 when hidden, so [0] means that only
            // the first marker stayed.
            Assert.Equal(new[] { 0 }, markers.Select((m, i) => m.Off ? -1 : i).Where(i => i >= 0));
            // Once the history is empty, the Undo button is disabled.
            Assert.Contains("button \"Undo  Ctrl+Z\" (disabled)", Last(output, "screen"));
        }

        // Job 8
        [Fact]
        public void CameraKeysRightDragWheelAndViewButtons()
        {
            // Each camera input is followed by a dump: W for 1 s, Shift+A, E, Q for 0.5 s, a
            // right-button drag, five scroll notches, then Focus and the three view buttons.
            string output = Edit(PlaceVase.Concat(new[] { "gui Select", SelectVase,
                "hold W", "wait 1", "release W", "scene", "hold LeftShift", "hold A", "wait 1", "release A", "release LeftShift", "scene",
                "hold E", "wait 1", "release E", "scene", "hold Q", "wait 0.5", "release Q", "scene",
                "drag 960 540 1060 540 right", "scene", "scroll 5", "scene",
                "gui Focus", "frames 1", "scene", "gui Front view", "frames 1", "scene",
                "gui Top view", "frames 1", "scene", "gui Iso view", "frames 1", "scene" }).ToArray());

            // Takes the camera's position and rotation text, the part between "pos" and "scale" on
            // its line.
            string[] cam = Blocks(output, "scene").Select(b => Regex.Match(b, "Editor Camera pos (.*) scale").Groups[1].Value).ToArray();
            // Each step traces from the last. W for 1 s is 61 frames × 10/60 = 10.17 units along
            // flat ground, so z goes from -18 to -7.83. Q for 0.5 s is 31 frames × 10/60 = 5.17
            // down. Five notches move 10 units at yaw 30°: x + 10·sin30° = +5 and z + 10·cos30° =
            // +8.66. After Focus the camera sits at distance sqrt(8.66² + 10² + 15²) = 20 from the
            // vase at (0, 0, 3).
            Assert.Equal(new[]
            {
                "(0.00, 12.00, -7.83) rot (30.00, 0.00, 0.00)",        // 61 frames of 1/60 s at 10 units/s
                "(-25.42, 12.00, -7.83) rot (30.00, 0.00, 0.00)",      // or 25 with Shift
                "(-25.42, 22.17, -7.83) rot (30.00, 0.00, 0.00)",
                "(-25.42, 17.00, -7.83) rot (30.00, 0.00, 0.00)",
                "(-25.42, 17.00, -7.83) rot (30.00, 30.00, 0.00)",     // 100 px right: 30° of yaw
                "(-20.42, 17.00, 0.83) rot (30.00, 30.00, 0.00)",      // 5 notches: 10 units ahead
                "(-8.66, 10.00, -12.00) rot (30.00, 30.00, 0.00)",     // Focus and the views: the vase from 20 units
                "(0.00, 4.16, -16.56) rot (12.00, 0.00, 0.00)",
                "(0.00, 19.70, -0.47) rot (80.00, 0.00, 0.00)",
                "(-11.58, 11.47, -8.58) rot (35.00, 45.00, 0.00)",
            }, cam);
        }

        // Job 9
        [Fact]
        public void SaveLoadClearAllPlayAndStatusColours()
        {
            string game = HostRun.NewGameDir(), levels = HostRun.LevelsDir(game);

            // "room create" puts the host in a room first, and "props" later prints that room's
            // properties. The level is saved under the default name my_level, cleared and loaded,
            // then saved and loaded again as other before Play and a load of a missing name.
            string output = HostRun.Run(game, "room create", "key F9", "frames 3",
                "gui " + Lib, "click " + At0_3, "gui Spawns", "click " + At5_3, "gui Save", "screen",
                "gui Clear All", "scene", "gui Load", "scene", "screen",
                "type my_level => other", "gui Save .repo", "gui Clear All", "gui Load .repo", "scene",
                "gui Play This Level", "frames 1", "screen", "props", "type other => nope", "gui Load .repo", "screen");

            string[] screens = Blocks(output, "screen"), scenes = Blocks(output, "scene");
            // The status gives the full path and counts both placed objects, the room and the
            // spawn marker.
            Assert.Contains($"box \"Saved: {levels}/my_level.repo (2 objs)\" {Ok}", screens[0]);
            // Clear All hides every placed object, and the hidden ones are still printed.
            Assert.All(Objects(scenes[0], LibClone).Concat(Objects(scenes[0], "SpawnPoint")), o => Assert.True(o.Off));   // Clear All
            // Hidden objects from before a load may still be printed, so each load is checked for
            // exactly one active room and one active marker at their placed positions.
            foreach (string scene in scenes.Skip(1))
            {
                At(Objects(scene, LibClone).Single(o => !o.Off), 0, 0, 3);
                At(Objects(scene, "SpawnPoint").Single(o => !o.Off), 5, 0.25f, 3);
            }
            Assert.Contains($"box \"Loaded: {levels}/my_level.repo (2 objs)\" {Ok}", screens[1]);
            // Play This Level makes other.repo the active level, publishes it as one chunk in the
            // room properties and stores it as ActiveLevelFile in the plugin's config file.
            Assert.Contains($"box \"Level ready. Exit editor, join a lobby, then start the game.\" {Ok}", screens[2]);
            Assert.Contains("label \"Active level: other.repo\"", screens[2]);
            Assert.Matches("(?s)repo_data_0 = REPO2 .*\nrepo_data_n = 1\nrepo_level = other.repo", Last(output, "props"));
            Assert.Contains("ActiveLevelFile = other.repo", File.ReadAllText(Path.Combine(game, "BepInEx", "config", "com.repolabeleditor.level_editor.cfg")));
            // Loading a name with no file reports the full path looked for, in the Err colour.
            Assert.Contains($"box \"File not found: {levels}/nope.repo\" {Err}", screens[3]);
        }

        // Job 10
        [Fact]
        public void LevelListsPickFilesAndRestoreAutosaveLoadsIt()
        {
            // The 31 s wait lets the autosave write both rooms. alpha is saved with Save and beta
            // with Save .repo. After Clear All, the Levels tab must list the three files.
            string output = Edit("gui " + Lib, "click " + At0_3, "click " + At5_3, "wait 31",   // both rooms autosaved
                "type my_level => alpha", "gui Save", "type alpha => beta", "gui Save .repo", "gui Clear All", "wait 2.5",
                "gui Levels", "frames 1", "screen", "gui alpha", "frames 1", "screen", "gui 2 beta", "frames 1", "screen",
                "gui Settings", "gui Restore autosave", "frames 1", "screen", "gui Build", "gui Load", "scene", "screen");

            string[] s = Blocks(output, "screen");
            Assert.Contains("label \"3 level file(s) in your Levels folder\"", s[0]);
            // Each file name appears as two buttons, so "gui 2 beta" clicks the second one.
            foreach (string name in new[] { "autosave", "alpha", "beta" }) Assert.Equal(2, Count(s[0], $"    button \"{name}\""));
            Assert.Contains("box \"Selected: alpha\"", s[1]);
            // The second list's button puts the name into the name field instead of showing a
            // Selected box.
            Assert.Contains("field \"beta\"", s[2]);
            Assert.Contains("field \"autosave\"", s[3]);
            // Restore autosave fills the name field, and Load from the Build tab then brings back
            // both rooms, at x 0 and x 5.
            Assert.Equal(new[] { 0f, 5f }, Objects(Last(output, "scene"), LibClone).Where(o => !o.Off).Select(o => R(o.X)));
            Assert.Contains("/autosave.repo (2 objs)\"", s[4]);
        }

        // Job 11
        [Fact]
        public void SettingsShowSpeedStatsShortcutsAndDump()
        {
            string game = HostRun.NewGameDir(), config = Path.Combine(game, "BepInEx", "config");
            Directory.CreateDirectory(config);
            // The config is written before the first run, so the editor reads MoveSpeed 20 instead
            // of the 10 units/s used in job 8.
            File.WriteAllText(Path.Combine(config, "com.repolabeleditor.level_editor.cfg"), "[Editor]\nMoveSpeed = 20\n");

            // Places one object of each kind the stats line counts: the start room, a Library
            // room, a vase and a spawn marker.
            string output = EditIn(game, "gui Start Room - Manor Hall", "click " + At0_0, "gui " + Lib, "click " + At0_3,
                "gui Valuables", "gui " + Vase, "click " + At5_3, "gui Spawns", "click 1400 700",
                "gui Settings", "frames 1", "screen", "gui Dump placeables to AGENT_TILES.txt", "hold W", "wait 1", "release W", "scene");

            string screen = Last(output, "screen");
            Assert.Contains("label \"Camera speed (config): 20.0\"", screen);
            Assert.Contains("label \"Scene: 1 rooms, 1 start, 1 props, 1 spawns (4 total)\"", screen);
            foreach (string row in new[] { "box \"F9\"", "label \"Toggle editor\"", "box \"Hold Ctrl\"" }) Assert.Contains(row, screen);
            // One press of the dump button is followed by two "Dumped placeables" lines in the
            // output, both naming the same file.
            Assert.Equal(2, Count(output, "Dumped placeables: " + Path.Combine(config, "REPOLevelEditor", "AGENT_TILES.txt")));
            // 61 frames × 20/60 = 20.33 units forward, so z goes from -18 to 2.33.
            Assert.Contains("Editor Camera pos (0.00, 12.00, 2.33)", Last(output, "scene"));   // 61 frames at 20 units/s
        }

        // Job 12
        [Fact]
        public void AutosaveSavesEditsAtMostEvery30Seconds()
        {
            string game = HostRun.NewGameDir();

            // Two rooms, then 31 s in which the autosave writes them. The third room is placed
            // right after and only 5 s pass, which is under the 30 s interval, so it is not
            // written.
            EditIn(game, "gui " + Lib, "click " + At0_3, "click " + At5_3, "wait 31", "click " + At0_14, "wait 5");
            EditIn(game, "wait 1");   // the next start's empty editor leaves the autosave alone

            string[] lines = File.ReadAllLines(Levels(game, "autosave.repo"));
            // Object lines store positions as whole hundredths. The rooms at x 0 and x 5, both at
            // z 3, give fields 1 and 3 as "0 300" and "500 300".
            Assert.StartsWith("REPO2 ", lines[0]);
            // The two rooms placed together are saved; the third, placed just after that save, waits.
            Assert.Equal(new[] { "0 300", "500 300" }, lines.Skip(1).Select(l => l.Split(' ')).Select(f => f[1] + " " + f[3]));
        }

        // Job 13
        [Fact]
        public void WindowsResizeByCornerAndMoveByTitleBar()
        {
            // Each drag adds its offset. The main window grows by (100, 100) from its corner at
            // (385, 620) and moves by (100, 100) from its title at (200, 20). The Save / Load
            // window grows by (100, 50) and moves by (100, 500).
            string output = Edit("guidrag 385 620 485 720", "guidrag 770 385 870 435", "guidrag 200 20 300 120", "guidrag 600 20 700 520", "screen");

            Assert.Contains("window (x:110, y:110, width:484, height:720) \"REPO Level Editor\"", Last(output, "screen"));
            Assert.Contains("window (x:504, y:510, width:472, height:430) \"Save / Load\"", Last(output, "screen"));
        }

        // Job 14
        [Fact]
        public void ExitByButtonOrF9RestoresPreviousSceneAndClearsAll()
        {
            string output = HostRun.Run(HostRun.NewGameDir(), "menu main", "press Level Editor", "frames 3",
                "gui " + Lib, "click " + At0_3, "gui Exit Editor", "frames 2", "scene",
                "key F9", "frames 3", "scene", "screen", "key F9", "frames 2", "scene");

            // The dumps are, in order: after Exit Editor, after re-entering with F9, and after
            // leaving again with F9.
            string[] scenes = Blocks(output, "scene");
            foreach (string main in new[] { scenes[0], scenes[2] })
            {
                Assert.Contains("scene \"Main\"", main);
                // Leaving restores the Main scene without any placed clone in it.
                Assert.DoesNotContain("(Clone)", main);
            }
            // Re-entering starts empty: the Library room placed in the first session is gone.
            Assert.Empty(Objects(scenes[1], LibClone));
            Assert.Contains("button \"Undo  Ctrl+Z\" (disabled)", Last(output, "screen"));
            // The undo history and the placed count also start over.
            Assert.Contains("label \"Placed objects: 0\"", Last(output, "screen"));
        }

        // Rule: grid snapping rounds a gizmo move to whole snap steps, or not at all when it is off.
        [Fact]
        public void GizmoMoveSnapsOnlyWhileGridSnappingIsOn()
        {
            const string drag = "drag " + MoveX + " 1087.61 544.16";   // 2.3 units along +X
            // Snapping starts on, so the first toggle turns it off and the first drag leaves x at
            // 2.3. After the undo and reselect, the second toggle turns it on and the same drag
            // rounds 2.3 to the nearest 2.5 step.
            string output = Edit(PlaceVase.Concat(new[] { "gui Select", SelectVase,
                "type 1.00 => 2.5", "gui Grid snapping", drag, "scene",
                "gui Undo  Ctrl+Z", SelectVase, "gui Grid snapping", drag, "scene" }).ToArray());

            Assert.Equal(new[] { 2.3f, 2.5f }, Blocks(output, "scene").Select(b => R(Objects(b, VaseClone).Single().X)));
        }

        // Rule (job 4): door snapping puts a room on the free tile nearest the cursor beside placed rooms,
        // a mega room on the free 2x2 block nearest it, and R cycles only through the rotations its type
        // allows there.
        [Fact]
        public void DoorSnapUsesFreeTilesAndRotationsByRoomType()
        {
            // Five dumps per room: before any R and after each of four presses, so a full cycle
            // must come back to the first yaw.
            static IEnumerable<string> Cycle(string room, string mouse) =>
                new[] { "gui " + room, "mouse " + mouse, "scene", "key R", "scene", "key R", "scene", "key R", "scene", "key R", "scene" };
            // LeftControl stays held through every ghost below, and all the positions expected
            // here are the door-snapped ones.
            var actions = new List<string> { "gui Start Room - Manor Hall", "click " + At0_0, "hold LeftControl" };
            actions.AddRange(Cycle(Lib, "1025.6 625.5"));                             // near tile (0, 0) in front of the start room
            actions.AddRange(Cycle("Module - Manor - P - Corridor", "1025.6 625.6"));
            actions.AddRange(Cycle("Module - Manor - DE - Pantry", "1025.6 625.5"));
            // The click places the pantry on tile (0, 0), so the stairwell's free tile is beside
            // it.
            actions.Add("click");
            actions.AddRange(Cycle("Module - Manor - P - Stairwell", "1405.6 639"));   // near tile (1, 0), east of the pantry
            actions.AddRange(Cycle("Module - Manor - M - Great Hall", "1143.6 797.3"));   // near (9, 0, 28), by the block of tiles (0, 1) to (1, 2)

            string output = Edit(actions.ToArray());

            List<Obj> ghost = Objects(output, "Preview");
            int[] Yaws(int group) => ghost.Skip(group * 5).Take(5).Select(o => (int)R(o.RotY)).ToArray();
            // Tile (0, 0) is at (0, 0, 7.5) and tile (1, 0) lies 15 units east of it. The 2x2
            // block from (0, 1) to (1, 2) has its middle at (7.5, 0, 30).
            Assert.All(ghost.Take(15), o => At(o, 0, 0, 7.5f));
            Assert.All(ghost.Skip(15).Take(5), o => At(o, 15, 0, 7.5f));
            Assert.All(ghost.Skip(20), o => At(o, 7.5f, 0, 30));
            Assert.Equal(new[] { 0, 90, 180, 270, 0 }, Yaws(0));   // Normal: any side
            Assert.Equal(new[] { 0, 180, 0, 180, 0 }, Yaws(1));    // Passage: along its one axis
            Assert.Equal(new[] { 0, 0, 0, 0, 0 }, Yaws(2));        // DeadEnd: facing its neighbour
            // The stairwell, east of the pantry, only alternates 90 and 270.
            Assert.Equal(new[] { 90, 270, 90, 270, 90 }, Yaws(3));
            Assert.Equal(new[] { 0, 90, 180, 270, 0 }, Yaws(4));   // Mega: any side
            // The pantry placed by the click keeps tile (0, 0).
            At(Assert.Single(Objects(Last(output, "scene"), "Module - Manor - DE - Pantry(Clone)")), 0, 0, 7.5f);
        }

        // Rule: a gizmo drag is one undo step when it moved the object and none when it did not.
        [Fact]
        public void GizmoDragIsAnUndoStepOnlyWhenItMoved()
        {
            // A plain click on the move bar comes first, then a real drag from the bar to (5, 0,
            // 3).
            string output = Edit(PlaceVase.Concat(new[] { "gui Select", SelectVase, "click " + MoveX, "drag " + MoveX + " " + At5_3, "scene",
                "gui Undo  Ctrl+Z", "scene", "gui Undo  Ctrl+Z", "frames 1", "scene", "screen" }).ToArray());

            Obj[] s = Blocks(output, "scene").Select(b => Objects(b, VaseClone).Single()).ToArray();
            At(s[0], 4, 0, 3);
            At(s[1], 0, 0, 3);
            // The click added no step. The first undo takes the vase from 4 back to 0, and the
            // second hides the vase, which empties the history.
            Assert.Equal(new[] { false, false, true }, s.Select(o => o.Off));   // the second undo takes back the placement
            Assert.Contains("button \"Undo  Ctrl+Z\" (disabled)", Last(output, "screen"));
        }

        // Rule: every file button cleans the file name the same way; an empty name becomes "level".
        [Fact]
        public void FileNamesAreCleanedAndEmptyBecomesLevel()
        {
            string game = HostRun.NewGameDir();

            // Saves under "a/b", clears, and loads by the same typed name. The name field is then
            // emptied and the level saved again.
            string output = EditIn(game, "gui " + Lib, "click " + At0_3, "type my_level => a/b", "gui Save .repo",
                "gui Clear All", "gui Load .repo", "scene", "screen", "type a/b => ", "gui Save", "frames 1", "screen");

            // The slash is saved as an underscore, and Load .repo finds the same file because it
            // cleans the typed name the same way.
            Assert.True(File.Exists(Levels(game, "a_b.repo")));
            Assert.Contains($"Loaded: {HostRun.LevelsDir(game)}/a_b.repo", Blocks(output, "screen")[0]);
            Assert.Single(Objects(Last(output, "scene"), LibClone), o => !o.Off);
            // Saving with an empty name writes level.repo and makes it the active level.
            Assert.True(File.Exists(Levels(game, "level.repo")));
            Assert.Contains("label \"Active level: level.repo\"", Last(output, "screen"));
        }

        // Rule: Load and Load .repo skip a prefab this install lacks, build the rest of the file and
        // say what was missing.
        [Fact]
        public void LoadSkipsAMissingPrefab()
        {
            string game = HostRun.NewGameDir();
            Directory.CreateDirectory(HostRun.LevelsDir(game));
            // The file is JSON with one unknown prefab and the Library with only pz set. Fields
            // left out load as 0, which puts the Library at (0, 0, 3).
            File.WriteAllText(Levels(game, "mixed.repo"), "{\"objects\":[{\"prefabName\":\"Module - Nowhere\",\"px\":4},{\"prefabName\":\"" + Lib + "\",\"pz\":3}]}");

            // Both Load and Load .repo read mixed.repo, with a dump after Load and a screen after
            // each.
            string output = EditIn(game, "type my_level => mixed", "gui Load", "scene", "screen", "gui Load .repo", "frames 1", "screen");

            At(Objects(Last(output, "scene"), LibClone).Single(), 0, 0, 3);
            Assert.DoesNotContain("Module - Nowhere", Last(output, "scene"));
            string[] screens = Blocks(output, "screen");
            // Load counts both entries of the file, though it builds only one, and still reports
            // the missing name in the Err colour. Load .repo's message has no count.
            Assert.Contains($"box \"Loaded: {HostRun.LevelsDir(game)}/mixed.repo (2 objs), missing prefab: Module - Nowhere\" {Err}", screens[0]);
            Assert.Contains($"box \"Loaded: {HostRun.LevelsDir(game)}/mixed.repo, missing prefab: Module - Nowhere\" {Err}", screens[1]);
        }

        // Rule: with nothing placed, Save takes the content root's active children (not the vase
        // that Clear All hid), and with no content at all the scene scan, which skips the editor's
        // own camera, light and ground.
        [Fact]
        public void SaveFallsBackToContentThenToTheSceneScan()
        {
            string game = HostRun.NewGameDir();

            // Saves three times: with nothing ever placed (empty), with Save after Clear All has
            // hidden the vase (cleared), and with Save .repo (cleared2).
            EditIn(game, new[] { "type my_level => empty", "gui Save" }.Concat(PlaceVase).Concat(new[] { "gui Clear All", "type empty => cleared", "gui Save", "type cleared => cleared2", "gui Save .repo" }).ToArray());

            // Keeps the lines that are not blank, not the REPO2 header and do not start with "L",
            // leaving only object lines.
            static string[] ObjectLines(string file) => File.ReadAllLines(file).Where(l => l.Length > 0 && !l.StartsWith("REPO2") && !l.StartsWith("L")).ToArray();
            Assert.Empty(ObjectLines(Levels(game, "empty.repo")));
            Assert.Empty(ObjectLines(Levels(game, "cleared.repo")));
            Assert.Empty(ObjectLines(Levels(game, "cleared2.repo")));
        }
    }
}
