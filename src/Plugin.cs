/*
 * Adds a "Level Editor" button to the main menu that opens the editor on a manager object kept
 * across scene loads, and two lobby buttons. One lobby button writes every module, valuable, enemy
 * and spawn point in the open scenes to a timestamped .repo JSON file in a levels folder. The
 * other lists the .repo files in that folder in a popup. Picking one stores its file name in a
 * static field and, inside a Photon room, publishes it as the "repo_level" room property.
 * LevelData and PlacedObjectData are the shapes that JsonUtility writes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using MenuLib;
using MenuLib.MonoBehaviors;
using UnityEngine;

namespace REPOLevelEditor
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("nickklmao.menulib", "2.6.0")]
    public class REPOLevelEditorPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.repolabeleditor.level_editor";
        public const string PluginName = "REPO Level Editor";
        public const string PluginVersion = "1.0.0";

        internal static ManualLogSource Log;
        /// <summary>
        /// Holds a bare file name such as "my_level.repo", not a full path; null means no file is
        /// chosen and the level stays procedural.
        /// </summary>
        public static string SelectedRepoLevel = null;

        // Configurable UI positions and editor settings
        public static ConfigEntry<float> MainMenuButtonX;
        public static ConfigEntry<float> MainMenuButtonY;
        public static ConfigEntry<float> LobbyButtonX;
        public static ConfigEntry<float> LobbyButtonY;
        public static ConfigEntry<float> EditorMoveSpeed;
        public static ConfigEntry<float> EditorFastSpeed;

        private LevelEditorManager manager;

        private void Awake()
        {
            // Assigned first so the static helpers below can log, including from menu callbacks
            // that run later.
            Log = Logger;

            MainMenuButtonX = Config.Bind("UI", "MainMenuButtonX", 0f, "Main menu button X position");
            MainMenuButtonY = Config.Bind("UI", "MainMenuButtonY", 0f, "Main menu button Y position");
            LobbyButtonX = Config.Bind("UI", "LobbyButtonX", 0f, "Lobby menu button X position");
            LobbyButtonY = Config.Bind("UI", "LobbyButtonY", 0f, "Lobby menu button Y position");
            EditorMoveSpeed = Config.Bind("Editor", "MoveSpeed", 10f, "Editor camera move speed");
            EditorFastSpeed = Config.Bind("Editor", "FastSpeed", 25f, "Editor camera fast move speed");

            GameObject go = new GameObject("REPOLevelEditorManager");
            // Without DontDestroyOnLoad the manager would be destroyed on the next scene change,
            // and the main menu button would then call a dead component.
            DontDestroyOnLoad(go);
            manager = go.AddComponent<LevelEditorManager>();

            // Add our button to the main menu
            try
            {
                // MenuLib runs this callback when it builds the menu, so the button position comes
                // from the config values at that moment, not the values seen at Awake.
                MenuAPI.AddElementToMainMenu(parent =>
                {
                    MenuAPI.CreateREPOButton("Level Editor", () => 
                    {
                        manager.EnterEditor();
                    }, parent, new Vector2(MainMenuButtonX.Value, MainMenuButtonY.Value));
                });
            }
            catch (Exception ex)
            {
                // Each menu uses its own try block, so a failure here is only logged and the lobby
                // buttons are still added.
                Logger.LogError("Failed to add main menu button: " + ex.ToString());
            }

            // Add button to lobby menu
            try
            {
                MenuAPI.AddElementToLobbyMenu(parent =>
                {
                    // "Save Level to .repo" — exports the live scene to a .repo JSON file
                    MenuAPI.CreateREPOButton("Save Level to .repo", () =>
                    {
                        SaveLobbyLevel();
                    }, parent, new Vector2(LobbyButtonX.Value, LobbyButtonY.Value));

                    // "Select Repo Level" — opens popup to pick one of the .repo files
                    MenuAPI.CreateREPOButton("Select Repo Level", () =>
                    {
                        ShowLevelSelection();
                    }, parent, new Vector2(LobbyButtonX.Value, LobbyButtonY.Value + 40f));
                });
            }
            catch (Exception ex)
            {
                Logger.LogError("Failed to add lobby menu button: " + ex.ToString());
            }
        }

        private void SaveLobbyLevel()
        {
            try
            {
                string dir = GetLevelsDirectory();
                Directory.CreateDirectory(dir);
                // The timestamp is local time to the second, giving names like
                // lobby_level_yyyyMMdd_HHmmss.repo; two saves in the same second get the same
                // name, and WriteAllText overwrites the first.
                string path = Path.Combine(dir, "lobby_level_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".repo");
                var data = CaptureSceneLevel();
                // The second argument turns on pretty printing, so the file is indented, readable
                // JSON.
                string json = JsonUtility.ToJson(data, true);
                File.WriteAllText(path, json);
                Log.LogInfo("Saved lobby level to " + path);

                // Also notify the player
                try
                {
                    MenuAPI.OpenPopup("Level Saved", Color.green, "Saved to:\n" + path, () => 
                    {
                    }, null);
                }
                catch { }
            }
            catch (Exception ex)
            {
                Log.LogError("Lobby save failed: " + ex);
            }
        }

        internal static void ShowLevelSelection()
        {
            try
            {
                REPOPopupPage popup = MenuAPI.CreateREPOPopupPage(
                    "Select Repo Level",
                    REPOPopupPage.PresetSide.Left,
                    false,
                    true,
                    1.5f);

                popup.AddElement(parent =>
                {
                    // The "None" entry is always added first, so the popup has one choice even
                    // when the folder is missing or empty.
                    MenuAPI.CreateREPOButton("None (procedural)", () =>
                    {
                        SelectedRepoLevel = null;
                        SyncRepoLevel();
                        popup.ClosePage(false);
                    }, parent, Vector2.zero);
                });

                string dir = GetLevelsDirectory();
                if (Directory.Exists(dir))
                {
                    foreach (string file in Directory.GetFiles(dir, "*.repo"))
                    {
                        // name is declared inside the loop, so each button's closure captures its
                        // own file name and not the last one.
                        string name = Path.GetFileName(file);
                        popup.AddElementToScrollView(scrollView =>
                        {
                            return MenuAPI.CreateREPOButton(name, () =>
                            {
                                SelectedRepoLevel = name;
                                SyncRepoLevel();
                                popup.ClosePage(false);
                            }, scrollView, Vector2.zero).rectTransform;
                        }, 0f, 0f);
                    }
                }

                // Opened only after all elements are added, so the page shows the full list.
                popup.OpenPage(false);
            }
            catch (Exception ex)
            {
                Log.LogError("ShowLevelSelection failed: " + ex);
            }
        }

        internal static void SyncRepoLevel()
        {
            try
            {
                // Outside a room nothing is sent, and the choice lives only in the static field on
                // this client.
                if (Photon.Pun.PhotonNetwork.InRoom && Photon.Pun.PhotonNetwork.CurrentRoom != null)
                {
                    ExitGames.Client.Photon.Hashtable props = new ExitGames.Client.Photon.Hashtable();
                    // A null selection is sent as an empty string, so "None" still overwrites an
                    // earlier file name on the room.
                    props["repo_level"] = SelectedRepoLevel ?? "";
                    Photon.Pun.PhotonNetwork.CurrentRoom.SetCustomProperties(props);
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged, as a warning, and the local selection is kept.
                Log.LogWarning("SyncRepoLevel failed: " + ex.Message);
            }
        }

        internal static string GetLevelsDirectory()
        {
            // This is BepInEx's config folder; if it is empty, Unity's persistent data path is
            // used, giving <root>/REPOLevelEditor/Levels in both cases.
            string root = Paths.ConfigPath;
            if (string.IsNullOrEmpty(root))
            {
                root = Application.persistentDataPath;
            }
            return Path.Combine(root, "REPOLevelEditor", "Levels");
        }

        internal static LevelData CaptureSceneLevel()
        {
            var data = new LevelData();
            data.version = "1.0";

            // The four passes run in a fixed order: modules, valuables, enemies, then spawn
            // points, which is the order they appear in the objects list.
            var modules = UnityEngine.Object.FindObjectsOfType<Module>();
            foreach (var m in modules)
            {
                // Destroyed Unity objects compare equal to null, so this check skips any that are
                // still returned.
                if (m == null) continue;
                data.objects.Add(new PlacedObjectData {
                    prefabName = m.gameObject.name.Replace("(Clone)", "").Trim(),
                    px = m.transform.position.x, py = m.transform.position.y, pz = m.transform.position.z,
                    rx = m.transform.rotation.eulerAngles.x, ry = m.transform.rotation.eulerAngles.y, rz = m.transform.rotation.eulerAngles.z,
                    sx = m.transform.localScale.x, sy = m.transform.localScale.y, sz = m.transform.localScale.z
                });
            }

            var valuables = UnityEngine.Object.FindObjectsOfType<ValuableObject>();
            foreach (var v in valuables)
            {
                if (v == null) continue;
                data.objects.Add(new PlacedObjectData {
                    prefabName = v.gameObject.name.Replace("(Clone)", "").Trim(),
                    px = v.transform.position.x, py = v.transform.position.y, pz = v.transform.position.z,
                    rx = v.transform.rotation.eulerAngles.x, ry = v.transform.rotation.eulerAngles.y, rz = v.transform.rotation.eulerAngles.z,
                    sx = v.transform.localScale.x, sy = v.transform.localScale.y, sz = v.transform.localScale.z
                });
            }

            var enemies = UnityEngine.Object.FindObjectsOfType<Enemy>();
            foreach (var e in enemies)
            {
                if (e == null) continue;
                data.objects.Add(new PlacedObjectData {
                    prefabName = e.gameObject.name.Replace("(Clone)", "").Trim(),
                    px = e.transform.position.x, py = e.transform.position.y, pz = e.transform.position.z,
                    rx = e.transform.rotation.eulerAngles.x, ry = e.transform.rotation.eulerAngles.y, rz = e.transform.rotation.eulerAngles.z,
                    sx = e.transform.localScale.x, sy = e.transform.localScale.y, sz = e.transform.localScale.z
                });
            }

            var spawns = UnityEngine.Object.FindObjectsOfType<SpawnPoint>();
            foreach (var s in spawns)
            {
                if (s == null) continue;
                data.objects.Add(new PlacedObjectData {
                    prefabName = "__SpawnPoint__",
                    px = s.transform.position.x, py = s.transform.position.y, pz = s.transform.position.z,
                    rx = s.transform.rotation.eulerAngles.x, ry = s.transform.rotation.eulerAngles.y, rz = s.transform.rotation.eulerAngles.z,
                    sx = s.transform.localScale.x, sy = s.transform.localScale.y, sz = s.transform.localScale.z
                });
            }

            return data;
        }
    }

    [Serializable]
    public class PlacedObjectData
    {
        public string prefabName;
        public float px;
        public float py;
        public float pz;
        public float rx;
        public float ry;
        public float rz;
        /// <summary>
        /// Scale defaults to 1, so an entry without sx, sy and sz loads at unit scale and not at
        /// zero scale.
        /// </summary>
        public float sx = 1f;
        public float sy = 1f;
        public float sz = 1f;
    }

    [Serializable]
    public class LevelData
    {
        public string version = "1.0";
        /// <summary>
        /// Set up front so CaptureSceneLevel can add entries without a null check; an empty scene
        /// gives an empty array.
        /// </summary>
        public List<PlacedObjectData> objects = new List<PlacedObjectData>();
    }
}
