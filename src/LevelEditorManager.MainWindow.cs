/*
 * Draws the editor's main window as three tabs. Build holds the tools, undo and redo, gizmo mode,
 * camera presets, the filtered palette, grid snapping and save, load and clear. Levels lists the
 * saved level files, and Settings shows the config speed, scene statistics and the shortcut list.
 * The window reads and writes state kept on the manager: the palette and its selection, the
 * `placed` list of handles with its version counter, the undo and redo lists, `contentRoot` and
 * the status text. Save and load meet in a `.repo` file under the plugin's levels directory, and
 * both record the file as the selected level.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using REPOLevelEditor;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;

namespace REPOLevelEditor
{
    public partial class LevelEditorManager : MonoBehaviour
    {
        /// <summary>
        /// Window function given the window id; each pass draws only the tab chosen by `uiTab`,
        /// then the resize handle, and finally makes the window draggable.
        /// </summary>
        void DrawMainWindow(int id)
        {
            pointerOverUI = true;
            GUILayout.BeginVertical();
            GUILayout.Box("", styleAccentBar, GUILayout.Height(3), GUILayout.ExpandWidth(true));
            GUILayout.Space(7);

            GUILayout.Label("REPO LEVEL EDITOR", styleHeader);
            GUILayout.Label("Active level: " + (string.IsNullOrEmpty(REPOLevelEditorPlugin.SelectedRepoLevel) ? "Procedural" : REPOLevelEditorPlugin.SelectedRepoLevel), styleLabelDim);
            GUILayout.Space(7);

            uiTab = Segmented(uiTab, new string[] { "Build", "Levels", "Settings" }, 28f);
            GUILayout.Space(9);

            if (uiTab == 0)
            {
                SectionHeader("Tools");
                toolIndex = Segmented(toolIndex, new string[] { "Place", "Select", "Delete" }, 30f);
                GUILayout.Space(5);

                GUILayout.BeginHorizontal();
                // Undo and Redo are greyed out while their lists are empty; `GUI.enabled` is reset
                // to true straight after so the rest of the window stays clickable.
                GUI.enabled = undoList.Count > 0;
                if (GUILayout.Button("Undo  Ctrl+Z", styleButton, GUILayout.Height(26))) UndoOnce();
                GUI.enabled = redoList.Count > 0;
                if (GUILayout.Button("Redo  Ctrl+Y", styleButton, GUILayout.Height(26))) RedoOnce();
                GUI.enabled = true;
                GUILayout.EndHorizontal();

                GUILayout.Space(7);
                GUILayout.Label("Gizmo mode", styleLabelDim);
                int newGizmoMode = Segmented(gizmoMode, new string[] { "Move", "Rotate", "Scale" }, 26f);
                // The existing gizmo is destroyed only when the mode actually changes, not on
                // every repaint.
                if (newGizmoMode != gizmoMode)
                {
                    gizmoMode = newGizmoMode;
                    DestroyGizmo();
                }

                GUILayout.Space(4);
                GUILayout.BeginHorizontal();
                // Top view keeps the current yaw and only changes the first argument; Focus passes
                // the current pitch and yaw back unchanged with the same zero third argument.
                if (GUILayout.Button("Top view", styleButton, GUILayout.Height(24))) FrameCamera(80f, yaw, 0f);
                if (GUILayout.Button("Front view", styleButton, GUILayout.Height(24))) FrameCamera(12f, 0f, 0f);
                if (GUILayout.Button("Iso view", styleButton, GUILayout.Height(24))) FrameCamera(35f, 45f, 0f);
                if (GUILayout.Button("Focus", styleButton, GUILayout.Height(24))) FrameCamera(pitch, yaw, 0f);
                GUILayout.EndHorizontal();

                GUILayout.Space(9);
                SectionHeader("Palette");
                GUILayout.Label("Category", styleLabelDim);
                string[] cats = new string[] { "Rooms", "Valuables", "Monsters", "Spawns", "All", "Carts" };
                int newCat = SegmentedGrid(categoryIndex, cats, 3, 24f);
                // On a category change the palette is rebuilt and the selection reset, because
                // `selectedPalette` is an index into the old `currentPalette` and could point at a
                // different or missing entry.
                if (newCat != categoryIndex)
                {
                    categoryIndex = newCat;
                    RefreshPalette();
                    selectedPalette = -1;
                }

                // The level filter cycles through `levelNames.Count + 1` slots, where slot 0 means
                // all levels and slot k means `levelNames[k - 1]`; it is only shown when there are
                // at least two names.
                if (levelNames.Count > 1)
                {
                    GUILayout.Space(5);
                    GUILayout.BeginHorizontal();
                    // Adding the slot count before the modulo keeps the result non-negative; with
                    // 3 names there are 4 slots, and stepping back from 0 gives (0 - 1 + 4) % 4 =
                    // 3, the last name.
                    if (GUILayout.Button("<", styleButton, GUILayout.Width(28), GUILayout.Height(24))) levelFilterIndex = (levelFilterIndex - 1 + (levelNames.Count + 1)) % (levelNames.Count + 1);
                    GUILayout.Label(levelFilterIndex == 0 ? "All Levels" : levelNames[Mathf.Clamp(levelFilterIndex - 1, 0, levelNames.Count - 1)], styleLabelCenter, GUILayout.ExpandWidth(true));
                    if (GUILayout.Button(">", styleButton, GUILayout.Width(28), GUILayout.Height(24))) levelFilterIndex = (levelFilterIndex + 1) % (levelNames.Count + 1);
                    GUILayout.EndHorizontal();
                }

                GUILayout.Space(6);
                GUILayout.BeginHorizontal();
                snapEnabled = GUILayout.Toggle(snapEnabled, "Grid snapping", styleToggle, GUILayout.ExpandWidth(true));
                gizmoLocal = GUILayout.Toggle(gizmoLocal, "Local gizmo", styleToggle, GUILayout.ExpandWidth(true));
                GUILayout.EndHorizontal();

                if (snapEnabled)
                {
                    GUILayout.BeginHorizontal();
                    GUILayout.Label("Snap size", styleLabelDim, GUILayout.Width(64));
                    float newSnap;
                    // The field is rebuilt from `snapSize` formatted to two decimals each pass, so
                    // text that does not parse, or parses to 0.01 or less, is dropped and the old
                    // size stays.
                    if (float.TryParse(GUILayout.TextField(snapSize.ToString("F2"), styleField, GUILayout.Width(64), GUILayout.Height(22)), out newSnap) && newSnap > 0.01f) snapSize = newSnap;
                    GUILayout.Label("world units", styleLabelDim);
                    GUILayout.EndHorizontal();
                }

                // Category index 3 is "Spawns", which has no palette; clicks in the scene place a
                // marker instead, so the search and list are replaced by a hint.
                if (categoryIndex != 3)
                {
                    GUILayout.Space(5);
                    GUILayout.BeginHorizontal();
                    GUILayout.Label("Search", styleLabelDim, GUILayout.Width(46));
                    paletteSearch = GUILayout.TextField(paletteSearch, styleField, GUILayout.Height(24), GUILayout.ExpandWidth(true));
                    if (!string.IsNullOrEmpty(paletteSearch) && GUILayout.Button("×", styleButton, GUILayout.Width(26), GUILayout.Height(24))) paletteSearch = "";
                    GUILayout.EndHorizontal();

                    GUILayout.Space(4);
                    string palTitle = $"Palette — {currentPalette.Count} items";
                    // The title shows the selected prefab only when the index is in range and the
                    // entry is not null; names over 42 characters are cut to 42 and given an
                    // ellipsis.
                    if (selectedPalette >= 0 && selectedPalette < currentPalette.Count && currentPalette[selectedPalette] != null)
                    {
                        string name = currentPalette[selectedPalette].PrefabName;
                        if (name.Length > 42) name = name.Substring(0, 42) + "…";
                        palTitle += "   ·   Selected: " + name;
                    }
                    GUILayout.Label(palTitle, styleLabelDim);

                    paletteScroll = GUILayout.BeginScrollView(paletteScroll, GUILayout.Height(224));
                    // The visible list is rebuilt every pass from the current filter and search,
                    // so it always matches the text in the search field.
                    paletteVisibleIndices.Clear();
                    for (int idx = 0; idx < currentPalette.Count; idx++)
                    {
                        PrefabRef r = currentPalette[idx];
                        if (r == null) continue;
                        // With a level filter active, a prefab is kept only if `prefabLevel` maps
                        // its name to exactly the chosen level; prefabs with no entry in the map
                        // are hidden.
                        if (levelFilterIndex > 0)
                        {
                            string wanted = levelNames[Mathf.Clamp(levelFilterIndex - 1, 0, levelNames.Count - 1)];
                            if (!prefabLevel.TryGetValue(r.PrefabName, out string owner) || owner != wanted) continue;
                        }
                        // Search is a case-insensitive substring match on the prefab name; an
                        // empty search keeps everything.
                        if (!(string.IsNullOrEmpty(paletteSearch) || r.PrefabName.IndexOf(paletteSearch, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                        paletteVisibleIndices.Add(idx);
                    }

                    // Only visible rows are drawn, taking each row as 30 pixels and padding the
                    // rows above and below with blank space so the scroll height stays right. With
                    // 20 matches and scroll y = 95, the first row is floor(95 / 30) = 3, 90 pixels
                    // are left blank above, 12 rows are drawn and (20 - 3 - 12) * 30 = 150 pixels
                    // are left blank below.
                    int firstVisible = Mathf.Clamp(Mathf.FloorToInt(paletteScroll.y / 30f), 0, paletteVisibleIndices.Count);
                    int visibleCount = Mathf.Min(paletteVisibleIndices.Count - firstVisible, 12);
                    GUILayout.Space(firstVisible * 30f);
                    for (int row = firstVisible; row < firstVisible + visibleCount; row++)
                    {
                        int i = paletteVisibleIndices[row];
                        // The highlight style marks the selected entry; otherwise the style
                        // alternates by the entry's palette index, not by its row on screen, so
                        // filtered lists may repeat a shade.
                        GUIStyle s = (i == selectedPalette) ? stylePaletteItemActive : ((i % 2 == 0) ? stylePaletteItem : stylePaletteItemAlt);
                        // Clicking stores the palette index, not the row, so the selection
                        // survives changes to the filter or search.
                        if (GUILayout.Button(currentPalette[i].PrefabName, s, GUILayout.Height(26))) selectedPalette = i;
                    }
                    GUILayout.Space(Mathf.Max(0, paletteVisibleIndices.Count - firstVisible - visibleCount) * 30f);
                    GUILayout.EndScrollView();
                }
                else
                {
                    GUILayout.Space(4);
                    GUILayout.Label("Click in the scene to place a spawn-point marker.", styleLabel);
                }

                GUILayout.Space(4);
                GUILayout.Space(9);
                SectionHeader("Save / Load");
                GUILayout.Label("File name", styleLabelDim);
                fileName = GUILayout.TextField(fileName, styleField, GUILayout.Height(26));

                GUILayout.Space(5);
                GUILayout.BeginHorizontal();
                if (GUILayout.Button("Save", styleButtonAccent, GUILayout.ExpandWidth(true), GUILayout.Height(30)))
                {
                    try
                    {
                        string levelsDir = REPOLevelEditorPlugin.GetLevelsDirectory();
                        Directory.CreateDirectory(levelsDir);
                        // An empty name falls back to "level", and every character not allowed in
                        // a file name becomes '_'; "my:level" is saved as "my_level.repo".
                        string safeName = string.IsNullOrEmpty(fileName) ? "level" : fileName;
                        foreach (char c in Path.GetInvalidFileNameChars()) safeName = safeName.Replace(c, '_');
                        string path = Path.Combine(levelsDir, safeName + ".repo");
                        LevelData data = new LevelData { version = "1.0" };
                        // The objects to save come from the first source that has any: tracked
                        // handles with live objects, then the active children of `contentRoot`,
                        // and otherwise a scan of every GameObject in the scene.
                        if (placed.Count > 0 && placed.Exists(h => h.go != null))
                        {
                            foreach (var h in placed)
                            {
                                if (h.go == null) continue;
                                data.objects.Add(new PlacedObjectData
                                {
                                    prefabName = h.prefabName,
                                    px = h.go.transform.position.x, py = h.go.transform.position.y, pz = h.go.transform.position.z,
                                    rx = h.go.transform.rotation.eulerAngles.x, ry = h.go.transform.rotation.eulerAngles.y, rz = h.go.transform.rotation.eulerAngles.z,
                                    sx = h.go.transform.localScale.x, sy = h.go.transform.localScale.y, sz = h.go.transform.localScale.z
                                });
                            }
                        }
                        else if (contentRoot != null && contentRoot.transform.childCount > 0)
                        {
                            foreach (Transform child in contentRoot.transform)
                            {
                                // Children hidden by Clear All, Delete or Load are not saved.
                                if (child == null || !child.gameObject.activeSelf) continue;
                                // "(Clone)" is stripped so the saved name matches the prefab name
                                // that Load looks up.
                                string name = child.name.Replace("(Clone)", "").Trim();
                                data.objects.Add(new PlacedObjectData
                                {
                                    prefabName = name,
                                    px = child.position.x, py = child.position.y, pz = child.position.z,
                                    rx = child.rotation.eulerAngles.x, ry = child.rotation.eulerAngles.y, rz = child.rotation.eulerAngles.z,
                                    sx = child.localScale.x, sy = child.localScale.y, sz = child.localScale.z
                                });
                            }
                        }
                        else
                        {
                            // Fallback
                            GameObject[] all = FindObjectsOfType<GameObject>();
                            foreach (var o in all)
                            {
                                if (o == null) continue;
                                string n = o.name;
                                // Objects whose names contain Gizmo, Preview or Editor, in any
                                // case, are skipped. The rest are saved if their name contains
                                // "(Clone)" or they carry a Module, ValuableObject, Enemy or
                                // SpawnPoint component.
                                if (n.IndexOf("Gizmo", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("Preview", StringComparison.OrdinalIgnoreCase) >= 0 || n.IndexOf("Editor", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                                bool isPlaceable = false;
                                if (n.IndexOf("(Clone)", StringComparison.OrdinalIgnoreCase) >= 0) isPlaceable = true;
                                if (o.GetComponent<Module>() != null) isPlaceable = true;
                                if (o.GetComponent<ValuableObject>() != null) isPlaceable = true;
                                if (o.GetComponent<Enemy>() != null) isPlaceable = true;
                                if (o.GetComponent<SpawnPoint>() != null) isPlaceable = true;
                                if (isPlaceable)
                                {
                                    data.objects.Add(new PlacedObjectData
                                    {
                                        prefabName = o.name.Replace("(Clone)", "").Trim(),
                                        px = o.transform.position.x, py = o.transform.position.y, pz = o.transform.position.z,
                                        rx = o.transform.rotation.eulerAngles.x, ry = o.transform.rotation.eulerAngles.y, rz = o.transform.rotation.eulerAngles.z,
                                        sx = o.transform.localScale.x, sy = o.transform.localScale.y, sz = o.transform.localScale.z
                                    });
                                }
                            }
                        }
                        // File.WriteAllText replaces an existing file of the same name without
                        // asking.
                        string json = RepoSerializer.Serialize(data);
                        File.WriteAllText(path, json);
                        // The saved file becomes the selected level shown as "Active level" at the
                        // top of the window.
                        REPOLevelEditorPlugin.SetSelectedRepoLevel(safeName + ".repo");
                        status = $"Saved: {path} ({data.objects.Count} objs)";
                    }
                    catch (Exception ex) { status = "Save failed: " + ex.Message; }
                }
                if (GUILayout.Button("Load", styleButton, GUILayout.ExpandWidth(true), GUILayout.Height(30)))
                {
                    try
                    {
                        string levelsDir = REPOLevelEditorPlugin.GetLevelsDirectory();
                        string safeName = string.IsNullOrEmpty(fileName) ? "level" : fileName;
                        foreach (char c in Path.GetInvalidFileNameChars()) safeName = safeName.Replace(c, '_');
                        string path = Path.Combine(levelsDir, safeName + ".repo");
                        // Returning here skips the rest of the window for this pass, so the open
                        // groups are closed and the window made draggable first.
                        if (!File.Exists(path)) { status = "File not found: " + path; GUILayout.EndHorizontal(); GUILayout.EndVertical(); GUI.DragWindow(); return; }
                        string json = File.ReadAllText(path);
                        LevelData data = RepoSerializer.Deserialize(json);
                        // The undo snapshot is pushed before anything is cleared, so the level as
                        // it was before loading can be brought back with Undo.
                        PushUndoBeforeAction();
                        // The old objects are deactivated rather than destroyed, and
                        // `placedVersion` is bumped because the list is replaced.
                        foreach (var h in placed) { if (h.go != null) h.go.SetActive(false); }
                        placed.Clear();
                        placedVersion++;
                        selectedPlaced = -1;
                        string missing = "";
                        foreach (var entry in data.objects)
                        {
                            // The "__SpawnPoint__" name marks a spawn marker, not a prefab. It is
                            // rebuilt as an empty object with a SpawnPoint component and a yellow
                            // sphere of half size whose collider is removed.
                            if (entry.prefabName == "__SpawnPoint__")
                            {
                                // Restore spawn point marker
                                GameObject spawnGo = new GameObject("SpawnPoint");
                                spawnGo.AddComponent<SpawnPoint>();
                                GameObject visual = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                                visual.transform.SetParent(spawnGo.transform, false);
                                visual.transform.localScale = Vector3.one * 0.5f;
                                Renderer renderer = visual.GetComponent<Renderer>();
                                if (renderer != null) renderer.material.color = Color.yellow;
                                Destroy(visual.GetComponent<Collider>());

                                // The marker is parented with its world position kept, then given
                                // the saved world position and rotation, so the values in the file
                                // apply whatever the parent's transform is.
                                if (contentRoot != null) spawnGo.transform.SetParent(contentRoot.transform, true);
                                spawnGo.transform.position = new Vector3(entry.px, entry.py, entry.pz);
                                spawnGo.transform.rotation = Quaternion.Euler(entry.rx, entry.ry, entry.rz);
                                spawnGo.transform.localScale = new Vector3(entry.sx, entry.sy, entry.sz);

                                placed.Add(new PlacedHandle { go = spawnGo, prefabName = "__SpawnPoint__" });
                                continue;
                            }

                            PrefabRef r;
                            GameObject prefabGO = null;
                            // Prefabs are found first through `prefabRefByName`, then through
                            // Resources.Load; an entry neither can resolve is skipped and its name
                            // is added to the status text.
                            if (prefabRefByName.TryGetValue(entry.prefabName, out r) && r != null) prefabGO = r.Prefab;
                            if (prefabGO == null) prefabGO = Resources.Load<GameObject>(entry.prefabName);
                            if (prefabGO == null) { missing = ", missing prefab: " + entry.prefabName; continue; }
                            Vector3 pos = new Vector3(entry.px, entry.py, entry.pz);
                            Quaternion rot = Quaternion.Euler(entry.rx, entry.ry, entry.rz);
                            GameObject go = Instantiate(prefabGO, pos, rot);
                            // The name is reset to prefab name plus "(Clone)" so the other two
                            // save paths, which strip that suffix, recover the same prefab name.
                            go.name = entry.prefabName + "(Clone)";
                            DisablePhysics(go);
                            if (contentRoot != null) go.transform.SetParent(contentRoot.transform, true);
                            // Scale is set after parenting because the file holds `localScale`,
                            // which only matches once the object sits under the same parent it was
                            // saved from.
                            go.transform.localScale = new Vector3(entry.sx, entry.sy, entry.sz);
                            // The module type is read from the prefab, and `hasModuleType` records
                            // whether one was found, since `default(Module.Type)` would otherwise
                            // look like a real type.
                            Module moduleComp = prefabGO.GetComponent<Module>();
                            placed.Add(new PlacedHandle
                            {
                                go = go,
                                prefabName = entry.prefabName,
                                moduleType = moduleComp != null ? moduleComp.type : default(Module.Type),
                                hasModuleType = moduleComp != null
                            });
                        }
                        REPOLevelEditorPlugin.SetSelectedRepoLevel(safeName + ".repo");
                        // The count shown is the number of entries in the file, including any that
                        // were skipped as missing; the last missing name follows it.
                        status = $"Loaded: {path} ({data.objects.Count} objs)" + missing;
                    }
                    catch (Exception ex) { status = "Load failed: " + ex.Message; }
                }
                GUILayout.EndHorizontal();

                GUILayout.Space(7);
                GUILayout.BeginHorizontal();
                GUILayout.Label("Placed objects: " + placed.Count, styleLabelDim, GUILayout.ExpandWidth(true));
                GUILayout.EndHorizontal();

                GUILayout.Space(4);
                if (GUILayout.Button("Clear All", styleButtonDanger, GUILayout.Height(28), GUILayout.ExpandWidth(true)))
                {
                    // Clear All uses the same steps as Load: undo snapshot first, then deactivate,
                    // empty the list, bump the version and drop the selection.
                    PushUndoBeforeAction();
                    foreach (var h in placed) { if (h.go != null) h.go.SetActive(false); }
                    placed.Clear();
                    placedVersion++;
                    selectedPlaced = -1;
                }

                GUILayout.Space(6);
                // The status box style is chosen from the status text itself.
                GUILayout.Box(status, StatusStyleFor(status), GUILayout.ExpandWidth(true));
            }

            if (uiTab == 1)
            {
                SectionHeader("Level Files");
                string[] files = GetCachedLevelFiles();
                if (files.Length > 0)
                {
                    GUILayout.Label($"{files.Length} level file(s) in your Levels folder", styleLabelDim);
                    GUILayout.Space(4);
                    levelFileScroll = GUILayout.BeginScrollView(levelFileScroll, GUILayout.Height(240));
                    for (int i = 0; i < files.Length; i++)
                    {
                        string name = Path.GetFileNameWithoutExtension(files[i]);
                        // The entry whose name matches `fileName` is highlighted. Clicking a file
                        // only sets the name, and the Load button on the Build tab does the actual
                        // loading.
                        GUIStyle s = (name == fileName) ? stylePaletteItemActive : ((i % 2 == 0) ? stylePaletteItem : stylePaletteItemAlt);
                        if (GUILayout.Button(name, s, GUILayout.Height(26))) { fileName = name; status = "Selected: " + name; }
                    }
                    GUILayout.EndScrollView();
                }
                else GUILayout.Label("No Levels folder yet — save a level first.", styleLabel);

                GUILayout.Space(6);
                GUILayout.Label("Modded levels are supported via the game's level registry. Place their rooms and valuables from the Build tab.", styleLabel);
            }

            if (uiTab == 2)
            {
                SectionHeader("Settings");
                // The config entry is checked for null, so the tab still draws when the setting is
                // absent.
                if (REPOLevelEditorPlugin.EditorMoveSpeed != null)
                    GUILayout.Label("Camera speed (config): " + REPOLevelEditorPlugin.EditorMoveSpeed.Value.ToString("F1"), styleLabel);
                GUILayout.Label(GetSceneStatsText(), styleLabelDim);

                GUILayout.Space(6);
                SectionHeader("Shortcuts");
                ShortcutRow("F9", "Toggle editor");
                ShortcutRow("Hold Ctrl", "Door-snap rooms to neighbours");
                ShortcutRow("R", "Rotate preview / cycle door rotation");
                ShortcutRow("Ctrl+Z", "Undo");
                ShortcutRow("Ctrl+Y", "Redo");
                ShortcutRow("Delete", "Delete selected object");
                ShortcutRow("D", "Duplicate selected object");
                ShortcutRow("W A S D", "Move camera");
                ShortcutRow("Q / E", "Move camera down / up");
                ShortcutRow("Right-drag", "Look around");
                ShortcutRow("Wheel", "Zoom (viewport only)");

                GUILayout.Space(6);
                GUILayout.Label("Placeables dump", styleLabelDim);
                if (GUILayout.Button("Dump placeables to AGENT_TILES.txt", styleButtonAccent, GUILayout.Height(30))) DumpPlaceables();
                GUILayout.Space(4);
                if (GUILayout.Button("Restore autosave", styleButton, GUILayout.Height(28)))
                {
                    // This only fills in "autosave" as the file name; pressing Load on the Build
                    // tab then reads "autosave.repo" like any other file.
                    fileName = "autosave";
                    status = "Autosave ready: press Load to restore it.";
                }
            }

            GUILayout.EndVertical();
            // The resize handle is drawn before `GUI.DragWindow`, and dragging is set up after
            // every other control in the window.
            DrawResizeHandle(ref windowRect, 0);
            GUI.DragWindow();
        }
    }
}
