/*
 * A BepInEx plugin entry point. On Awake it copies its log to a file, binds its config entries,
 * creates a persistent LevelEditorManager, applies the Harmony patch classes nested in
 * CustomLevelLoader one at a time, and adds buttons to the main, lobby and escape menus through
 * MenuLib. The save buttons capture the scene's modules, valuables, enemies and spawn points as
 * LevelData and write it as a timestamped .repo file. Choosing a level records the file name in
 * static state and in config, invalidates CustomLevelLoader, and publishes the file's text to the
 * Photon room properties in byte-limited chunks. Two coroutines run alongside: one lowers Photon's
 * view ID pool to 1000 outside a room, and one waits for the run's level list before writing the
 * converter HTML.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using MenuLib;
using MenuLib.MonoBehaviors;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;

namespace REPOLevelEditor
{
    /// <summary>
    /// The dependency attribute makes MenuLib, at this version or newer, a hard requirement, so
    /// BepInEx skips loading this plugin without it.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("nickklmao.menulib", "2.6.0")]
    public class REPOLevelEditorPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.repolabeleditor.level_editor";
        public const string PluginName = "REPO Level Editor";
        public const string PluginVersion = "2.5.0";

        /// <summary>
        /// Holds the chosen level's file name, not a full path, or null for procedural generation.
        /// SetSelectedRepoLevel keeps it in step with ActiveLevelFile.
        /// </summary>
        public static string SelectedRepoLevel;
        /// <summary>
        /// Persisted copy of SelectedRepoLevel. An empty string means no custom level.
        /// </summary>
        public static ConfigEntry<string> ActiveLevelFile;

        internal static ManualLogSource Log;
        public static ConfigEntry<float> MainMenuButtonX;
        public static ConfigEntry<float> MainMenuButtonY;
        public static ConfigEntry<float> LobbyButtonX;
        public static ConfigEntry<float> LobbyButtonY;
        public static ConfigEntry<float> EditorMoveSpeed;
        public static ConfigEntry<float> EditorFastSpeed;
        public static ConfigEntry<bool> AutosaveEnabled;
        public static ConfigEntry<bool> AskOnLevelLoad;

        /// <summary>
        /// Created in Awake and used by the main menu button to open the editor.
        /// </summary>
        private LevelEditorManager manager;

        private void Awake()
        {
            Log = Logger;
            // Started first, so the pool check runs for the plugin's whole lifetime whether or not
            // the later setup steps fail.
            StartCoroutine(ViewIdPoolWatcher());

            // Start logging to BepInEx/config/REPOLevelEditor/leveleditor.log before
            // anything else, so every later Log call lands in the file.
            try
            {
                string logPath = GetLogFilePath();
                // The directory must exist before the listener is built, because its constructor
                // appends a header line right away.
                Directory.CreateDirectory(Path.GetDirectoryName(logPath));
                FileLogListener fileListener = new FileLogListener(logPath);
                // The handler is attached to this plugin's own log source, so only messages logged
                // through Log or Logger reach the file.
                Logger.LogEvent += fileListener.LogEvent;
                Log.LogInfo("leveleditor.log enabled: " + logPath);
            }
            catch (Exception ex)
            {
                // If setup fails, messages still go to the normal BepInEx log and the rest of
                // Awake goes on.
                Logger.LogError("Failed to enable leveleditor.log: " + ex.Message);
            }

            MainMenuButtonX = Config.Bind("UI", "MainMenuButtonX", 0f, "Main menu button X position");
            MainMenuButtonY = Config.Bind("UI", "MainMenuButtonY", 0f, "Main menu button Y position");
            LobbyButtonX = Config.Bind("UI", "LobbyButtonX", 0f, "Lobby menu button X position");
            LobbyButtonY = Config.Bind("UI", "LobbyButtonY", 0f, "Lobby menu button Y position");
            EditorMoveSpeed = Config.Bind("Editor", "MoveSpeed", 10f, "Editor camera move speed");
            EditorFastSpeed = Config.Bind("Editor", "FastSpeed", 25f, "Editor camera fast move speed");
            AutosaveEnabled = Config.Bind("Editor", "Autosave", true, "Automatically save dirty editor edits to autosave.repo every 30 seconds");
            ActiveLevelFile = Config.Bind("Levels", "ActiveLevelFile", "", "Level file to load when starting a game");
            AskOnLevelLoad = Config.Bind("Levels", "AskOnLevelLoad", true, "Ask on the loading screen whether to play the selected custom level or a regular generated level");

            // The empty config value is turned into null, so "no level" has the same form here as
            // after SetSelectedRepoLevel.
            SelectedRepoLevel = string.IsNullOrEmpty(ActiveLevelFile.Value) ? null : ActiveLevelFile.Value;

            GameObject go = new GameObject("REPOLevelEditorManager");
            // The manager must outlive scene loads, since the main menu button calls into it from
            // later scenes.
            DontDestroyOnLoad(go);
            manager = go.AddComponent<LevelEditorManager>();

            try
            {
                Harmony harmony = new Harmony("com.repolabeleditor.level_editor.harmony");
                // Iterate all nested types with patch attributes instead of the auto
                // PatchAll(): one patch class that fails to resolve on a game version
                // does not take down the whole plugin (fail-safe for game updates).
                int ok = 0, failed = 0;
                // Only nested types of CustomLevelLoader are scanned. A patch class declared
                // anywhere else is never applied by this loop.
                foreach (Type t in typeof(CustomLevelLoader).GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (!System.Attribute.IsDefined(t, typeof(HarmonyPatch))) continue;
                    try
                    {
                        // Patches this one class alone. If it throws, the classes already patched
                        // stay active and the loop moves on.
                        harmony.PatchAll(t);
                        ok++;
                    }
                    catch (Exception patchEx)
                    {
                        failed++;
                        Logger.LogError("Patch class " + t.Name + " failed (game update? feature disabled): " + patchEx.Message);
                    }
                }
                // Gives one summary line, so a partly broken game version can be spotted in the
                // log file.
                Log.LogInfo("Harmony patches applied: " + ok + " ok, " + failed + " failed. Loader reflection core resolved: " + CustomLevelLoader.CoreReflectionResolved + ".");
                // Only reached when the patch loop itself did not throw, so the converter is not
                // written if Harmony setup failed outright.
                StartCoroutine(WriteConverterWhenReady());
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to apply Harmony patches: " + ex);
            }

            try
            {
                // The lambda captures the instance field manager, which is set a few lines earlier
                // and so is never null when clicked.
                MenuLib.MenuAPI.AddElementToMainMenu(parent =>
                {
                    MenuLib.MenuAPI.CreateREPOButton("Level Editor", () =>
                    {
                        manager.EnterEditor();
                    }, parent, Vector2.zero);
                });
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to add main menu button: " + ex);
            }

            try
            {
                MenuLib.MenuAPI.AddElementToLobbyMenu(parent =>
                {
                    // Both lobby buttons share one row, so they sit side by side in the top-right
                    // corner.
                    RectTransform buttonRow = CreateLobbyButtonRow(parent);
                    AddLobbyButton(buttonRow, "Save Level to .repo", () =>
                    {
                        SaveLobbyLevel();
                    });
                    AddLobbyButton(buttonRow, "Select Repo Level", () =>
                    {
                        ShowLevelSelection();
                    });
                });
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to add lobby menu button: " + ex);
            }

            try
            {
                MenuLib.MenuAPI.AddElementToEscapeMenu(parent =>
                {
                    MenuLib.MenuAPI.CreateREPOButton("Save Level to .repo", () =>
                    {
                        SaveLobbyLevel();
                    }, parent, Vector2.zero);
                });
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to add pause menu button: " + ex);
            }
        }

        /// <summary>
        /// Anchors a row to the parent's top-right corner, 18 units in from each edge. Its width of
        /// 386 fits two 188-wide buttons plus the 10-unit gap (188 + 10 + 188). With child control
        /// turned off, the layout group only places the buttons and does not resize them.
        /// </summary>
        private static RectTransform CreateLobbyButtonRow(Transform parent)
        {
            GameObject rowObj = new GameObject("REPO Level Editor Buttons", typeof(RectTransform));
            RectTransform rowRect = rowObj.GetComponent<RectTransform>();
            rowRect.SetParent(parent, false);
            rowRect.anchorMin = new Vector2(1f, 1f);
            rowRect.anchorMax = new Vector2(1f, 1f);
            rowRect.pivot = new Vector2(1f, 1f);
            rowRect.anchoredPosition = new Vector2(-18f, -18f);
            rowRect.sizeDelta = new Vector2(386f, 44f);

            HorizontalLayoutGroup layout = rowObj.AddComponent<HorizontalLayoutGroup>();
            layout.childAlignment = TextAnchor.MiddleRight;
            layout.spacing = 10f;
            layout.padding = new RectOffset(0, 0, 0, 0);
            layout.childControlWidth = false;
            layout.childControlHeight = false;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            return rowRect;
        }

        /// <summary>
        /// Sets a fixed 188x40 size to match the row width. The label auto-sizes between 9 and 18
        /// points so longer captions still fit.
        /// </summary>
        private static void AddLobbyButton(RectTransform row, string text, Action onClick)
        {
            REPOButton button = MenuLib.MenuAPI.CreateREPOButton(text, onClick, row, Vector2.zero);
            button.overrideButtonSize = new Vector2(188f, 40f);
            if (button.labelTMP != null)
            {
                button.labelTMP.fontSize = 16f;
                button.labelTMP.enableAutoSizing = true;
                button.labelTMP.fontSizeMin = 9f;
                button.labelTMP.fontSizeMax = 18f;
            }
        }

        /// <summary>
        /// Writes the current scene as a new .repo file in the levels directory. The name has a
        /// timestamp to the second, so two saves in the same second write the same path and the
        /// later one replaces the earlier.
        /// </summary>
        private void SaveLobbyLevel()
        {
            try
            {
                string dir = GetLevelsDirectory();
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "lobby_level_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".repo");
                // The level is captured at click time from whatever level objects are in the
                // scene, not from the editor's own data.
                File.WriteAllText(path, RepoSerializer.Serialize(CaptureSceneLevel()));
                Log.LogInfo("Saved lobby level to " + path);
                try
                {
                    MenuLib.MenuAPI.OpenPopup("Level Saved", Color.green, "Saved to:\n" + path, () => { }, null);
                }
                catch { }
            }
            catch (Exception ex)
            {
                Log.LogError("Lobby save failed: " + ex);
            }
        }

        /// <summary>
        /// Builds a new popup on each call. It has a "None" option and one button for each .repo
        /// file found now, and the current choice is marked. Each button changes the local
        /// selection and then publishes it to the room.
        /// </summary>
        internal static void ShowLevelSelection()
        {
            try
            {
                REPOPopupPage page = MenuAPI.CreateREPOPopupPage("Select Repo Level", REPOPopupPage.PresetSide.Left, false, true, 1.5f);
                page.AddElement(parent =>
                {
                    MenuAPI.CreateREPOButton(string.IsNullOrEmpty(SelectedRepoLevel) ? "None (procedural) [current]" : "None (procedural)", () =>
                    {
                        SetSelectedRepoLevel(null);
                        // Choosing procedural publishes an empty payload, so the room's chunk keys
                        // drop to a single empty chunk.
                        SyncRepoLevelData("");
                        page.ClosePage(false);
                    }, parent, Vector2.zero);
                });
                string dir = GetLevelsDirectory();
                if (Directory.Exists(dir))
                {
                    foreach (string file in Directory.GetFiles(dir, "*.repo"))
                    {
                        string fileName = Path.GetFileName(file);
                        // The foreach variables are fresh on each pass, so each button's lambda
                        // keeps its own file and fileName.
                        page.AddElementToScrollView(scrollView =>
                        {
                            return MenuAPI.CreateREPOButton(string.Equals(fileName, SelectedRepoLevel) ? "> " + fileName + " [current]" : fileName, () =>
                            {
                                string data = "";
                                // The file is read when clicked, not when listed. If the read
                                // fails, it is logged and nothing is selected or sent.
                                try { data = File.ReadAllText(file); } catch (Exception ex) { Log.LogWarning("Could not read " + file + ": " + ex.Message); return; }
                                SetSelectedRepoLevel(fileName);
                                SyncRepoLevelData(data);
                                page.ClosePage(false);
                            }, scrollView, Vector2.zero).rectTransform;
                        }, 0f, 0f);
                    }
                }
                page.OpenPage(false);
            }
            catch (Exception ex)
            {
                Log.LogError("ShowLevelSelection failed: " + ex);
            }
        }

        /// <summary>
        /// Normalises an empty name to null, saves it to config if config has been bound, and tells
        /// CustomLevelLoader the selection changed. The null check lets this run before Awake has
        /// bound ActiveLevelFile.
        /// </summary>
        internal static void SetSelectedRepoLevel(string file)
        {
            SelectedRepoLevel = string.IsNullOrEmpty(file) ? null : file;
            if (ActiveLevelFile != null)
            {
                ActiveLevelFile.Value = SelectedRepoLevel ?? "";
            }
            CustomLevelLoader.Invalidate(SelectedRepoLevel);
        }

        /// <summary>
        /// Passing null publishes the level name with an empty payload, which clears any level data
        /// shared earlier.
        /// </summary>
        internal static void SyncRepoLevel()
        {
            SyncRepoLevelData(null);
        }

        /// <summary>
        /// Only acts while in a room. It writes repo_level (the file name), repo_data_n (chunk
        /// count as a string) and repo_data_0 and up (the chunks). For example, if the old payload
        /// had 3 chunks and the new one has 1, it sets repo_data_0 and sets repo_data_1 and
        /// repo_data_2 to null. Null values remove room properties in Photon, which is also how the
        /// single-key repo_data is cleared.
        /// </summary>
        internal static void SyncRepoLevelData(string data)
        {
            try
            {
                if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
                {
                    ExitGames.Client.Photon.Hashtable ht = new ExitGames.Client.Photon.Hashtable();
                    string payload = data;
                    if (payload == null) payload = "";
                    int oldCount = 0;
                    ExitGames.Client.Photon.Hashtable roomProperties = PhotonNetwork.CurrentRoom.CustomProperties;
                    // The count is stored as a string, so a value of any other type is ignored and
                    // oldCount stays 0.
                    string oldCountStr = roomProperties.ContainsKey("repo_data_n") ? (roomProperties["repo_data_n"] as string) : null;
                    if (oldCountStr != null)
                        int.TryParse(oldCountStr, out oldCount);

                    // Each chunk is kept to at most 28000 UTF-8 bytes.
                    List<string> chunks = ChunkByUtf8Bytes(payload, 28000);
                    ht["repo_level"] = SelectedRepoLevel ?? "";
                    ht["repo_data"] = null;
                    ht["repo_data_n"] = chunks.Count.ToString();
                    for (int i = 0; i < chunks.Count; i++)
                        ht["repo_data_" + i] = chunks[i];
                    for (int i = chunks.Count; i < oldCount; i++)
                        ht["repo_data_" + i] = null; // clear stale keys from a longer previous payload
                    PhotonNetwork.CurrentRoom.SetCustomProperties(ht);
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("SyncRepoLevel failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Splits the string into pieces whose UTF-8 size stays within maxBytes, measuring one char
        /// at a time and never splitting a char. For example, 30000 ASCII chars with a limit of
        /// 28000 give chunks of 28000 and 2000. Null or empty input gives one empty chunk, so there
        /// is always at least one.
        /// </summary>
        private static List<string> ChunkByUtf8Bytes(string s, int maxBytes)
        {
            List<string> chunks = new List<string>();
            if (string.IsNullOrEmpty(s))
            {
                chunks.Add("");
                return chunks;
            }
            System.Text.StringBuilder current = new System.Text.StringBuilder();
            int currentBytes = 0;
            foreach (char ch in s)
            {
                int byteCount = System.Text.Encoding.UTF8.GetByteCount(new[] { ch });
                // The current.Length check means a char wider than maxBytes still goes into a
                // chunk of its own, instead of producing an empty chunk.
                if (currentBytes + byteCount > maxBytes && current.Length > 0)
                {
                    chunks.Add(current.ToString());
                    current.Clear();
                    currentBytes = 0;
                }
                current.Append(ch);
                currentBytes += byteCount;
            }
            if (current.Length > 0 || chunks.Count == 0)
            {
                chunks.Add(current.ToString());
            }
            return chunks;
        }

        /// <summary>
        /// Uses the BepInEx config folder, or Unity's persistent data path if that is empty.
        /// GetLogFilePath uses the same root.
        /// </summary>
        internal static string GetLevelsDirectory()
        {
            string root = Paths.ConfigPath;
            if (string.IsNullOrEmpty(root))
            {
                root = Application.persistentDataPath;
            }

            return Path.Combine(root, "REPOLevelEditor", "Levels");
        }

        /// <summary>
        /// Checks every 0.5 seconds for up to 120 real-time seconds until RunManager has a level
        /// list. After the timeout it writes the converter anyway and lets WriteConverterHtml
        /// handle whatever state it finds.
        /// </summary>
        private IEnumerator WriteConverterWhenReady()
        {
            float deadline = Time.realtimeSinceStartup + 120f;
            while (Time.realtimeSinceStartup < deadline)
            {
                if (RunManager.instance != null && RunManager.instance.levels != null)
                {
                    break;
                }

                yield return new WaitForSeconds(0.5f);
            }

            try
            {
                CustomLevelLoader.WriteConverterHtml();
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Converter generation failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Cached lookup of PhotonNetwork's public static MAX_VIEW_IDS field. While the field is
        /// not found, the lookup is repeated on every call.
        /// </summary>
        private static FieldInfo maxViewIdsField;

        private static FieldInfo GetMaxViewIdsField()
        {
            if (maxViewIdsField == null)
            {
                maxViewIdsField = typeof(PhotonNetwork).GetField("MAX_VIEW_IDS", BindingFlags.Public | BindingFlags.Static);
            }
            return maxViewIdsField;
        }

        /// <summary>
        /// Returns -1 if the field is missing or cannot be read. The watcher compares against 1000,
        /// so -1 never triggers a change.
        /// </summary>
        internal static int GetMaxViewIds()
        {
            try
            {
                FieldInfo fi = GetMaxViewIdsField();
                return fi == null ? -1 : (int)fi.GetValue(null);
            }
            catch { return -1; }
        }

        /// <summary>
        /// Writes MAX_VIEW_IDS by reflection, with the reason written into the log. It does nothing
        /// when the value already matches, then reads the field back and warns if the stored value
        /// differs from the one requested.
        /// </summary>
        internal static void SetMaxViewIds(int value, string why)
        {
            try
            {
                FieldInfo fi = GetMaxViewIdsField();
                if (fi == null)
                {
                    Log.LogWarning("MAX_VIEW_IDS field not found, cannot adjust view ID pool (" + why + ").");
                    return;
                }
                int cur = (int)fi.GetValue(null);
                if (cur == value) return;
                fi.SetValue(null, value);
                int after = (int)fi.GetValue(null);
                Log.LogInfo("MAX_VIEW_IDS " + cur + " -> " + after + " (" + why + ").");
                if (after != value)
                {
                    Log.LogWarning("MAX_VIEW_IDS set did not stick (wanted " + value + ", got " + after + ").");
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("Failed to set MAX_VIEW_IDS (" + why + "): " + ex.Message);
            }
        }

        /// <summary>
        /// Every 0.5 seconds, while not in a room, lowers a pool larger than 1000 back to 1000. The
        /// try/catch wraps only the check, so an exception never ends the loop.
        /// </summary>
        private IEnumerator ViewIdPoolWatcher()
        {
            while (true)
            {
                yield return new WaitForSeconds(0.5f);
                try
                {
                    if (!PhotonNetwork.InRoom && GetMaxViewIds() > 1000)
                    {
                        SetMaxViewIds(1000, "out of room, restore default pool");
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Same root lookup as GetLevelsDirectory, so the log sits next to the Levels folder.
        /// </summary>
        internal static string GetLogFilePath()
        {
            string root = Paths.ConfigPath;
            if (string.IsNullOrEmpty(root))
            {
                root = Application.persistentDataPath;
            }
            return Path.Combine(root, "REPOLevelEditor", "leveleditor.log");
        }

        // Appends every BepInEx log line to a file, flushed per line.
        private sealed class FileLogListener : ILogListener
        {
            private readonly string filePath;
            /// <summary>
            /// Serialises appends, so log events from different threads do not interleave inside
            /// the file.
            /// </summary>
            private readonly object gate = new object();

            internal FileLogListener(string path)
            {
                filePath = path;
                try
                {
                    // A header line marks the start of each session in the appended file. If it
                    // fails, the listener is still used.
                    File.AppendAllText(filePath, "\r\n===== REPO Level Editor log started " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " =====\r\n");
                }
                catch { }
            }

            public void LogEvent(object sender, LogEventArgs eventArgs)
            {
                try
                {
                    // Each line has a millisecond timestamp, then the level in brackets, then the
                    // message. A null message is written as an empty string.
                    string line = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "] [" + eventArgs.Level + "] " + (eventArgs.Data == null ? "" : eventArgs.Data.ToString()) + "\r\n";
                    lock (gate)
                    {
                        File.AppendAllText(filePath, line);
                    }
                }
                catch { }
            }

            /// <summary>
            /// Nothing to release, because each write opens and closes the file.
            /// </summary>
            public void Dispose() { }
        }

        /// <summary>
        /// Collects level objects in the scene in a fixed order: modules, valuables, enemies, then
        /// spawn points. Each object is recorded once, by instance ID, under the first pass that
        /// finds it. Position and rotation are world values, while scale is the local scale. Spawn
        /// points are saved under the name __SpawnPoint__.
        /// </summary>
        internal static LevelData CaptureSceneLevel()
        {
            LevelData data = new LevelData();
            data.version = "1.0";
            HashSet<string> seen = new HashSet<string>();

            // Shared recorder. It skips null and already-seen objects, and uses the object's name
            // without "(Clone)" when no name is given.
            Action<GameObject, string> add = (GameObject go, string name) =>
            {
                if (go == null) return;
                string id = go.GetInstanceID().ToString();
                if (seen.Contains(id)) return;
                seen.Add(id);
                data.objects.Add(new PlacedObjectData
                {
                    prefabName = string.IsNullOrEmpty(name) ? go.name.Replace("(Clone)", "").Trim() : name,
                    px = go.transform.position.x,
                    py = go.transform.position.y,
                    pz = go.transform.position.z,
                    rx = go.transform.rotation.eulerAngles.x,
                    ry = go.transform.rotation.eulerAngles.y,
                    rz = go.transform.rotation.eulerAngles.z,
                    sx = go.transform.localScale.x,
                    sy = go.transform.localScale.y,
                    sz = go.transform.localScale.z
                });
            };

            foreach (Module m in FindObjectsOfType<Module>())
            {
                if (m != null) add(m.gameObject, m.gameObject.name.Replace("(Clone)", "").Trim());
            }

            foreach (ValuableObject v in FindObjectsOfType<ValuableObject>())
            {
                if (v != null) add(v.gameObject, v.gameObject.name.Replace("(Clone)", "").Trim());
            }

            foreach (Enemy e in FindObjectsOfType<Enemy>())
            {
                if (e != null) add(e.gameObject, e.gameObject.name.Replace("(Clone)", "").Trim());
            }

            foreach (SpawnPoint sp in FindObjectsOfType<SpawnPoint>())
            {
                if (sp != null) add(sp.gameObject, "__SpawnPoint__");
            }

            // Only runs if no component pass found anything. It then takes every instantiated
            // "(Clone)" object except those named like gizmos or previews.
            if (data.objects.Count == 0)
            {
                foreach (GameObject go in FindObjectsOfType<GameObject>())
                {
                    if (go == null) continue;
                    if (go.name.IndexOf("(Clone)", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (go.name.IndexOf("Gizmo", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        go.name.IndexOf("Preview", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                    add(go, go.name.Replace("(Clone)", "").Trim());
                }
            }

            // Final fallback: any object carrying one of the level components.
            if (data.objects.Count == 0)
            {
                foreach (GameObject go in FindObjectsOfType<GameObject>())
                {
                    if (go == null) continue;
                    if (go.GetComponent<Module>() == null &&
                        go.GetComponent<ValuableObject>() == null &&
                        go.GetComponent<Enemy>() == null &&
                        go.GetComponent<SpawnPoint>() == null)
                    {
                        continue;
                    }

                    // An object with a SpawnPoint component is always saved as __SpawnPoint__,
                    // even if it also carries another level component.
                    string fallbackName = "__SpawnPoint__";
                    if (go.GetComponent<SpawnPoint>() == null)
                    {
                        fallbackName = go.name.Replace("(Clone)", "").Trim();
                    }

                    add(go, fallbackName);
                }
            }

            return data;
        }
    }
}
