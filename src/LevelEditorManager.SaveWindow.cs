/*
 * Holds the editor's shared state and draws its save window, which turns the current scene into a
 * LevelData record and back. Save and Play build one list of objects, each with a prefab name, a
 * world position, Euler angles and a local scale. They take the objects from the first source that
 * has any: live entries in placed, then children of contentRoot, then a filtered scan of the
 * scene. Load reads a file, hides the current objects, clears placed and rebuilds it from the
 * records, so placed is the state any later save reads. Every button that touches a file first
 * cleans up fileName the same way, so all three reach the same path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
namespace REPOLevelEditor;
public partial class LevelEditorManager : MonoBehaviour
{
    /// <summary>
    /// The three door tables share one index: it picks a grid step (DX, DY) and a matching yaw in
    /// degrees. For example, index 1 gives a step of -1 in X, 0 in Y and a yaw of 90.
    /// </summary>
    private static readonly int[] DoorDirDX = new int[4] { 0, -1, 0, 1 };

    private static readonly int[] DoorDirDY = new int[4] { -1, 0, 1, 0 };

    private static readonly int[] DoorDirRy = new int[4] { 0, 90, 180, 270 };

    /// <summary>
    /// Default camera tilt in degrees and its starting position, above and behind the origin.
    /// </summary>
    private float pitch = 30f;
    private Vector3 camPosition = new Vector3(0f, 12f, -18f);
    private readonly List<PrefabRef> roomRefs = new List<PrefabRef>();
    private readonly List<PrefabRef> valuableRefs = new List<PrefabRef>();
    private readonly List<PrefabRef> monsterRefs = new List<PrefabRef>();
    private readonly List<PrefabRef> cartRefs = new List<PrefabRef>();
    /// <summary>
    /// Maps a saved prefab name to its palette entry; Load checks it first and falls back to
    /// Resources.Load only when the name is missing or maps to null.
    /// </summary>
    private readonly Dictionary<string, PrefabRef> prefabRefByName = new Dictionary<string, PrefabRef>();
    private readonly Dictionary<string, string> roomTypeByName = new Dictionary<string, string>();
    private readonly Dictionary<string, string> prefabLevel = new Dictionary<string, string>();
    private readonly List<string> levelNames = new List<string>();

    /// <summary>
    /// -1 means no palette entry is chosen.
    /// </summary>
    private int selectedPalette = -1;
    private List<PrefabRef> currentPalette = new List<PrefabRef>();
    /// <summary>
    /// Every object placed in the editor, in placement order; Save and Play read it first, and Load
    /// clears and refills it.
    /// </summary>
    private readonly List<PlacedHandle> placed = new List<PlacedHandle>();
    /// <summary>
    /// Index into placed, or -1 for no selection; Load resets it because the list it pointed into
    /// is cleared.
    /// </summary>
    private int selectedPlaced = -1;
    private int dragAxis = -1;
    private Rect windowRect = new Rect(10f, 10f, 360f, 520f);
    /// <summary>
    /// The save window starts just under the main window: 10 + 520 high ends at 530, leaving a
    /// 10-pixel gap before y = 540.
    /// </summary>
    private Rect saveRect = new Rect(10f, 540f, 360f, 180f);
    /// <summary>
    /// Base name for the file; the buttons add ".repo" and replace characters not allowed in file
    /// names.
    /// </summary>
    private string fileName = "my_level";
    /// <summary>
    /// Last result message, shown in the box at the bottom of the save window.
    /// </summary>
    private string status = "";
    private readonly List<int> paletteVisibleIndices = new List<int>();
    private int previewPaletteIndex = -1;
    private readonly List<Material> previewMats = new List<Material>();
    private readonly List<Color> previewBaseColors = new List<Color>();
    private int previewTintState = -1;
    private int resizingWindowId = -1;
    private string paletteSearch = "";
    private bool snapEnabled = true;
    private float snapSize = 1f;
    private Vector3 dragAxisDir = Vector3.right;
    private Quaternion previewRotation = Quaternion.identity;
    private string doorSnapKey = "";
    /// <summary>
    /// Undo and redo stacks of whole-scene snapshots; Load pushes one before it clears the scene.
    /// </summary>
    private readonly List<EditorSnapshot> undoList = new List<EditorSnapshot>();
    private readonly List<EditorSnapshot> redoList = new List<EditorSnapshot>();
    /// <summary>
    /// These fields store the version or value last seen; the -1, int.MinValue and -999 start
    /// values let the first comparison count as a change. -999 also differs from -1, which is the
    /// "nothing selected" value.
    /// </summary>
    private int doorCacheVersion = -1;
    private int lastPreviewPlacedVersion = -1;
    private int lastPreviewDoorRot = int.MinValue;
    private int lastPreviewPalette = -999;
    private Quaternion lastPreviewRotation = Quaternion.identity;
    private int cachedStatsVersion = -1;
    private int lastSavedVersion = -1;

    /// <summary>
    /// Links a scene object to the prefab name it is saved under. Load sets this name, even when
    /// the object's own name changes.
    /// </summary>
    private class PlacedHandle
    {
        public GameObject go;
        public string prefabName;
        /// <summary>
        /// Module.Type has no "none" value, so hasModuleType records whether moduleType was really
        /// read from a Module. Spawn points and non-module prefabs leave it false.
        /// </summary>
        public Module.Type moduleType;
        public bool hasModuleType;
    }

    /// <summary>
    /// Copy of one placed entry with its transform split into separate fields, so the object can be
    /// put back where it was after later moves.
    /// </summary>
    private sealed class PlacedSnapshotItem
    {
        public GameObject go;
        public string prefabName;
        public Vector3 pos;
        public Quaternion rot;
        public Vector3 scale;
        public Module.Type moduleType;
        public bool hasModuleType;
    }

    /// <summary>
    /// One undo or redo step: the full list of placed entries at that moment.
    /// </summary>
    private sealed class EditorSnapshot
    {
        public readonly List<PlacedSnapshotItem> items = new List<PlacedSnapshotItem>();
    }

    /// <summary>
    /// Window function for the file panel; id is the IMGUI window id. Marks the pointer as over UI
    /// so clicks here are handled by the window and not by the scene.
    /// </summary>
    private void DrawSaveWindow(int id)
    {
        pointerOverUI = true;
        GUILayout.BeginVertical();
        GUILayout.Label("File name", styleLabelDim);
        fileName = GUILayout.TextField(fileName, styleField, GUILayout.Height(26f));
        GUILayout.Space(2f);
        GUILayout.Label(REPOLevelEditorPlugin.GetLevelsDirectory(), styleLabelDim);
        GUILayout.Space(6f);
        SectionHeader("Available Levels");
        // Each listed level becomes a button that copies its base name into fileName. The entry
        // that matches the current name is highlighted, and the other rows alternate styles by
        // even or odd index.
        string[] cachedLevelFiles = GetCachedLevelFiles();
        if (cachedLevelFiles.Length > 0)
        {
            saveWindowScroll = GUILayout.BeginScrollView(saveWindowScroll, GUILayout.Height(110f));
            for (int i = 0; i < cachedLevelFiles.Length; i++)
            {
                string fileNameBase = Path.GetFileNameWithoutExtension(cachedLevelFiles[i]);
                GUIStyle style = ((fileNameBase == fileName) ? stylePaletteItemActive : ((i % 2 == 0) ? stylePaletteItem : stylePaletteItemAlt));
                if (GUILayout.Button(fileNameBase, style, GUILayout.Height(26f)))
                {
                    fileName = fileNameBase;
                }
            }

            GUILayout.EndScrollView();
        }
        GUILayout.Space(6f);
        if (GUILayout.Button("Save .repo", styleButtonAccent, GUILayout.Height(30f)))
        {
            // Any exception from the directory, the serializer or the write ends in the catch,
            // which puts the message in status.
            try
            {
                string levelsDir = REPOLevelEditorPlugin.GetLevelsDirectory();
                // CreateDirectory does nothing if the folder already exists, so the first save
                // also creates it.
                Directory.CreateDirectory(levelsDir);
                // An empty name becomes "level", then each invalid file-name character becomes
                // '_'. For example, "a/b" turns into "a_b.repo". Load and Play repeat these steps,
                // so all three reach the same file.
                string safeName = (string.IsNullOrEmpty(fileName) ? "level" : fileName);
                foreach (char c in Path.GetInvalidFileNameChars())
                {
                    safeName = safeName.Replace(c, '_');
                }

                string path = Path.Combine(levelsDir, safeName + ".repo");
                // New record with its version string set; objects starts empty and is filled from
                // one of the three sources below.
                LevelData data = new LevelData
                {
                    version = "1.0"
                };
                REPOLevelEditorPlugin.Log.LogInfo("Saving placed count: " + placed.Count);
                // The placed list is used only if at least one handle still has a live GameObject.
                // Handles whose object is gone are skipped one by one.
                if (placed.Count > 0 && placed.Exists(h => h.go != null))
                {
                    // Save from the actual placed data, not hierarchy/smart guesses.
                    foreach (var h in placed)
                    {
                        if (h.go == null) continue;
                        data.objects.Add(new PlacedObjectData
                        {
                            prefabName = h.prefabName,
                            px = h.go.transform.position.x,
                            py = h.go.transform.position.y,
                            pz = h.go.transform.position.z,
                            rx = h.go.transform.rotation.eulerAngles.x,
                            ry = h.go.transform.rotation.eulerAngles.y,
                            rz = h.go.transform.rotation.eulerAngles.z,
                            sx = h.go.transform.localScale.x,
                            sy = h.go.transform.localScale.y,
                            sz = h.go.transform.localScale.z
                        });
                    }
                }
                else if (contentRoot != null && contentRoot.transform.childCount > 0)
                {
                    // Second source: direct active children of contentRoot. Their prefab name is
                    // the object name with "(Clone)" removed and trimmed, which undoes the name
                    // Load gives to the objects it creates.
                    foreach (Transform child in contentRoot.transform)
                    {
                        if (child == null || !child.gameObject.activeSelf)
                        {
                            continue;
                        }
                        data.objects.Add(new PlacedObjectData
                        {
                            prefabName = child.name.Replace("(Clone)", "").Trim(),
                            px = child.position.x,
                            py = child.position.y,
                            pz = child.position.z,
                            rx = child.rotation.eulerAngles.x,
                            ry = child.rotation.eulerAngles.y,
                            rz = child.rotation.eulerAngles.z,
                            sx = child.localScale.x,
                            sy = child.localScale.y,
                            sz = child.localScale.z
                        });
                    }
                }
                else
                {
                    // Last source: every active GameObject in the scene. Names containing Gizmo,
                    // Preview or Editor (ignoring case) are skipped. Objects hidden by an earlier
                    // Load are inactive, so FindObjectsOfType does not return them.
                    foreach (GameObject o in UnityEngine.Object.FindObjectsOfType<GameObject>())
                    {
                        if (o == null || o.name.IndexOf("Gizmo", StringComparison.OrdinalIgnoreCase) >= 0 || o.name.IndexOf("Preview", StringComparison.OrdinalIgnoreCase) >= 0 || o.name.IndexOf("Editor", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            continue;
                        }
                        // An object is kept if its name contains "(Clone)" or it has a Module,
                        // ValuableObject, Enemy or SpawnPoint component. One match is enough.
                        bool isPlaceable = false;
                        if (o.name.IndexOf("(Clone)", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            isPlaceable = true;
                        }
                        if (o.GetComponent<Module>() != null)
                        {
                            isPlaceable = true;
                        }
                        if (o.GetComponent<ValuableObject>() != null)
                        {
                            isPlaceable = true;
                        }
                        if (o.GetComponent<Enemy>() != null)
                        {
                            isPlaceable = true;
                        }
                        if (o.GetComponent<SpawnPoint>() != null)
                        {
                            isPlaceable = true;
                        }
                        if (isPlaceable)
                        {
                            data.objects.Add(new PlacedObjectData
                            {
                                prefabName = o.name.Replace("(Clone)", "").Trim(),
                                px = o.transform.position.x,
                                py = o.transform.position.y,
                                pz = o.transform.position.z,
                                rx = o.transform.rotation.eulerAngles.x,
                                ry = o.transform.rotation.eulerAngles.y,
                                rz = o.transform.rotation.eulerAngles.z,
                                sx = o.transform.localScale.x,
                                sy = o.transform.localScale.y,
                                sz = o.transform.localScale.z
                            });
                        }
                    }
                }
                // The file is written in full, and only then is this file marked as the selected
                // level and the count shown.
                string json = RepoSerializer.Serialize(data);
                File.WriteAllText(path, json);
                // Only the file name with its extension is passed, not the full path.
                REPOLevelEditorPlugin.SetSelectedRepoLevel(safeName + ".repo");
                status = "Saved: " + path + " (" + data.objects.Count + " objs)";
                REPOLevelEditorPlugin.Log.LogInfo("Save json length: " + json.Length + " objects: " + data.objects.Count);
            }
            catch (Exception ex)
            {
                status = "Save failed: " + ex.Message;
            }
        }
        GUILayout.Space(4f);
        if (GUILayout.Button("Load .repo", styleButton, GUILayout.Height(30f)))
        {
            // Same name cleanup as Save, but the folder is not created, so a missing folder ends
            // as "File not found".
            try
            {
                string levelsDir = REPOLevelEditorPlugin.GetLevelsDirectory();
                string safeName = (string.IsNullOrEmpty(fileName) ? "level" : fileName);
                foreach (char c in Path.GetInvalidFileNameChars())
                {
                    safeName = safeName.Replace(c, '_');
                }
                {
                    string path = Path.Combine(levelsDir, safeName + ".repo");
                    // If the file is missing, only status changes and the scene is left as it was.
                    if (!File.Exists(path))
                    {
                        status = "File not found: " + path;
                    }
                    else
                    {
                        // The file is parsed before the undo push and before the scene is cleared,
                        // so a file that fails to parse throws into the catch and the current
                        // scene stays as it is.
                        LevelData data = RepoSerializer.Deserialize(File.ReadAllText(path));
                        PushUndoBeforeAction();
                        // Old objects are hidden with SetActive(false), not destroyed, so they
                        // stay in the scene while placed is emptied.
                        foreach (var handle in placed)
                        {
                            if (handle.go != null)
                            {
                                handle.go.SetActive(false);
                            }
                        }
                        placed.Clear();
                        // Raising the version tells version-based caches, such as the preview and
                        // door caches, that placed has changed.
                        placedVersion++;
                        selectedPlaced = -1;
                        string missing = "";
                        foreach (PlacedObjectData obj in data.objects)
                        {
                            // "__SpawnPoint__" is a reserved name with no prefab. The marker is
                            // built here: an empty object with a SpawnPoint component and a yellow
                            // sphere child at half scale.
                            if (obj.prefabName == "__SpawnPoint__")
                            {
                                GameObject spawnGo = new GameObject("SpawnPoint");
                                spawnGo.AddComponent<SpawnPoint>();
                                GameObject sphere = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                                sphere.transform.SetParent(spawnGo.transform, false);
                                sphere.transform.localScale = Vector3.one * 0.5f;
                                Renderer renderer = sphere.GetComponent<Renderer>();
                                if (renderer != null)
                                    renderer.material.color = Color.yellow;
                                // The sphere's collider is removed, so the marker is only drawn
                                // and takes no part in collisions. Destroy takes effect at the end
                                // of the frame.
                                UnityEngine.Object.Destroy(sphere.GetComponent<Collider>());
                                if (contentRoot != null)
                                {
                                    // The parent is set before the transform is applied, so the
                                    // stored world position and rotation and the local scale are
                                    // measured against contentRoot.
                                    spawnGo.transform.SetParent(contentRoot.transform, true);
                                }
                                spawnGo.transform.position = new Vector3(obj.px, obj.py, obj.pz);
                                spawnGo.transform.rotation = Quaternion.Euler(obj.rx, obj.ry, obj.rz);
                                spawnGo.transform.localScale = new Vector3(obj.sx, obj.sy, obj.sz);
                                placed.Add(new PlacedHandle
                                {
                                    go = spawnGo,
                                    prefabName = "__SpawnPoint__"
                                });
                            }
                            else
                            {
                                GameObject prefabGO = null;
                                // The palette entry gives the prefab. Names not in the palette
                                // are tried as a Resources path.
                                if (prefabRefByName.TryGetValue(obj.prefabName, out var prefRef) && prefRef != null)
                                {
                                    prefabGO = prefRef.Prefab;
                                }
                                else
                                {
                                    prefabGO = Resources.Load<GameObject>(obj.prefabName);
                                }
                                // A prefab that cannot be found is skipped and reported after the
                                // load, and the remaining records still load.
                                if (prefabGO == null)
                                {
                                    missing = ", missing prefab: " + obj.prefabName;
                                    continue;
                                }
                                GameObject go = UnityEngine.Object.Instantiate(prefabGO, new Vector3(obj.px, obj.py, obj.pz), Quaternion.Euler(obj.rx, obj.ry, obj.rz));
                                // The clone is renamed to the prefab name plus "(Clone)", so a
                                // fallback save that strips that suffix gets back the same name.
                                go.name = obj.prefabName + "(Clone)";
                                DisablePhysics(go);
                                if (contentRoot != null)
                                {
                                    go.transform.SetParent(contentRoot.transform, true);
                                }
                                // Scale is set after parenting, so the stored value becomes the
                                // local scale under contentRoot, as it was read on save.
                                go.transform.localScale = new Vector3(obj.sx, obj.sy, obj.sz);
                                // The module type is read from the source prefab, not the new
                                // instance. Prefabs without a Module get the default type with
                                // hasModuleType false.
                                Module moduleComp = prefabGO.GetComponent<Module>();
                                placed.Add(new PlacedHandle
                                {
                                    go = go,
                                    prefabName = obj.prefabName,
                                    moduleType = (moduleComp != null) ? moduleComp.type : default(Module.Type),
                                    hasModuleType = moduleComp != null
                                });
                            }
                        }
                        status = "Loaded: " + path + missing;
                        // The cleaned name with ".repo" becomes the selected level only after
                        // every record has been processed.
                        REPOLevelEditorPlugin.SetSelectedRepoLevel(safeName + ".repo");
                    }
                }
            }
            catch (Exception ex)
            {
                status = "Load failed: " + ex.Message;
            }
        }
        GUILayout.Space(8f);
        if (GUILayout.Button("Play This Level", styleButtonAccent, GUILayout.Height(36f)))
        {
            // Play runs the same save steps as the Save button, then also passes the serialized
            // text to SyncRepoLevelData, so the file and the synced data hold the same text.
            try
            {
                string levelsDir = REPOLevelEditorPlugin.GetLevelsDirectory();
                Directory.CreateDirectory(levelsDir);
                // Same cleanup as Save: an empty name becomes "level" and invalid characters
                // become '_'.
                string safeName = (string.IsNullOrEmpty(fileName) ? "level" : fileName);
                foreach (char c in Path.GetInvalidFileNameChars())
                {
                    safeName = safeName.Replace(c, '_');
                }
                {
                    string fileNameWithExt = safeName + ".repo";
                    string path = Path.Combine(levelsDir, fileNameWithExt);
                    LevelData data = new LevelData
                    {
                        version = "1.0"
                    };
                    REPOLevelEditorPlugin.Log.LogInfo("Saving placed count: " + placed.Count);
                    // The same three sources in the same order as Save: live placed handles, then
                    // contentRoot children, then the filtered scene scan.
                    if (placed.Count > 0 && placed.Exists(h => h.go != null))
                    {
                        foreach (var h in placed)
                        {
                            if (h.go == null) continue;
                            data.objects.Add(new PlacedObjectData
                            {
                                prefabName = h.prefabName,
                                px = h.go.transform.position.x,
                                py = h.go.transform.position.y,
                                pz = h.go.transform.position.z,
                                rx = h.go.transform.rotation.eulerAngles.x,
                                ry = h.go.transform.rotation.eulerAngles.y,
                                rz = h.go.transform.rotation.eulerAngles.z,
                                sx = h.go.transform.localScale.x,
                                sy = h.go.transform.localScale.y,
                                sz = h.go.transform.localScale.z
                            });
                        }
                    }
                    else if (contentRoot != null && contentRoot.transform.childCount > 0)
                    {
                        foreach (Transform child in contentRoot.transform)
                        {
                            if (child == null)
                            {
                                continue;
                            }
                            data.objects.Add(new PlacedObjectData
                            {
                                prefabName = child.name.Replace("(Clone)", "").Trim(),
                                px = child.position.x,
                                py = child.position.y,
                                pz = child.position.z,
                                rx = child.rotation.eulerAngles.x,
                                ry = child.rotation.eulerAngles.y,
                                rz = child.rotation.eulerAngles.z,
                                sx = child.localScale.x,
                                sy = child.localScale.y,
                                sz = child.localScale.z
                            });
                        }
                    }
                    else
                    {
                        foreach (GameObject o in UnityEngine.Object.FindObjectsOfType<GameObject>())
                        {
                            if (o == null || o.name.IndexOf("Gizmo", StringComparison.OrdinalIgnoreCase) >= 0 || o.name.IndexOf("Preview", StringComparison.OrdinalIgnoreCase) >= 0 || o.name.IndexOf("Editor", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                continue;
                            }
                            bool isPlaceable = false;
                            if (o.name.IndexOf("(Clone)", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                isPlaceable = true;
                            }
                            if (o.GetComponent<Module>() != null)
                            {
                                isPlaceable = true;
                            }
                            if (o.GetComponent<ValuableObject>() != null)
                            {
                                isPlaceable = true;
                            }
                            if (o.GetComponent<Enemy>() != null)
                            {
                                isPlaceable = true;
                            }
                            if (o.GetComponent<SpawnPoint>() != null)
                            {
                                isPlaceable = true;
                            }
                            if (isPlaceable)
                            {
                                data.objects.Add(new PlacedObjectData
                                {
                                    prefabName = o.name.Replace("(Clone)", "").Trim(),
                                    px = o.transform.position.x,
                                    py = o.transform.position.y,
                                    pz = o.transform.position.z,
                                    rx = o.transform.rotation.eulerAngles.x,
                                    ry = o.transform.rotation.eulerAngles.y,
                                    rz = o.transform.rotation.eulerAngles.z,
                                    sx = o.transform.localScale.x,
                                    sy = o.transform.localScale.y,
                                    sz = o.transform.localScale.z
                                });
                            }
                        }
                    }
                    // The text is written to disk, marked as the selected level and synced, in
                    // that order. If the write throws, nothing is selected or synced.
                    string json = RepoSerializer.Serialize(data);
                    File.WriteAllText(path, json);
                    REPOLevelEditorPlugin.SetSelectedRepoLevel(fileNameWithExt);
                    REPOLevelEditorPlugin.SyncRepoLevelData(json);
                    status = "Level ready. Exit editor, join a lobby, then start the game.";
                }
            }
            catch (Exception ex)
            {
                status = "Play failed: " + ex.Message;
            }
        }
        GUILayout.Space(6f);
        if (GUILayout.Button("Exit Editor", styleButton, GUILayout.Height(28f)))
        {
            ExitEditor();
        }
        GUILayout.Space(8f);
        // The status box style is chosen from the message text itself.
        GUILayout.Box(status, StatusStyleFor(status), GUILayout.ExpandWidth(true));
        GUILayout.EndVertical();
        // Resize handle for this window; the 1 is its id, so a resize that starts here stays with
        // the save window.
        DrawResizeHandle(ref saveRect, 1);
        // DragWindow without a rectangle makes the whole window draggable. It is called last, so
        // the buttons and fields above get their clicks first.
        GUI.DragWindow();
    }
}
