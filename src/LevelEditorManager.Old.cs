/*
 * Runs an in-game level editor from one MonoBehaviour whose static Instance is set in Awake. F7 or
 * EnterEditor swaps the active scene for a new empty scene with a camera, light and ground, scans
 * the game's managers once for room, valuable and monster prefab refs, and then drives a free-fly
 * camera and IMGUI windows each frame while Active. Placed objects are kept in the placed list,
 * and the selectedPlaced index into it drives the gizmo and the property panel. Save, Load and
 * Play write or read placed objects as a .repo JSON file in the levels directory, and Play also
 * records the file name on the plugin before leaving the editor. When a scene named "Reload"
 * loads, PlayLevelRoutine waits for level generation, destroys the generated modules, valuables
 * and enemies, and spawns the saved objects instead, resolving names through the map the scan
 * filled.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace REPOLevelEditor
{
    public class LevelEditorManager : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake, so the most recent Awake wins if more than one manager exists.
        /// </summary>
        public static LevelEditorManager Instance;
        /// <summary>
        /// EnterEditor sets this before EnterRoutine has built the scene, so Update runs editor
        /// logic for a few frames while cam is still null; HandleCamera's null check covers those
        /// frames.
        /// </summary>
        public bool Active { get; private set; }

        /// <summary>
        /// Captured in the first, synchronous step of EnterRoutine, so it is set by the time
        /// EnterEditor returns and ExitEditor can reload it.
        /// </summary>
        private string previousSceneName;
        private Scene editorScene;
        private Camera cam;
        private GameObject ground;
        private GameObject lightGO;
        private GameObject contentRoot;

        // Camera
        private float yaw = 0f;
        /// <summary>
        /// Angles in degrees. HandleCamera accumulates mouse input into pitch and yaw and writes
        /// them to the camera every frame; SetupScene uses the current values as the starting pose.
        /// </summary>
        private float pitch = 30f;
        private Vector3 camPosition = new Vector3(0, 12f, -18f);

        // Resources
        private readonly List<PrefabRef> roomRefs = new List<PrefabRef>();
        /// <summary>
        /// Each category list holds every name at most once, enforced by the category-prefixed keys
        /// in ScanResources.
        /// </summary>
        private readonly List<PrefabRef> valuableRefs = new List<PrefabRef>();
        private readonly List<PrefabRef> monsterRefs = new List<PrefabRef>();
        /// <summary>
        /// Keyed by bare PrefabName with no category prefix, so a name found in several categories
        /// maps to whichever ref was written last in scan order (rooms and valuables per level,
        /// then enemies, then the fixed name list).
        /// </summary>
        private readonly Dictionary<string, PrefabRef> prefabRefByName = new Dictionary<string, PrefabRef>();
        /// <summary>
        /// The scan runs only on the first entry into the editor; later entries reuse the lists. It
        /// is set even when the scan failed, because ScanResources catches its own exceptions.
        /// </summary>
        private bool scanned;

        // Palette
        private int categoryIndex = 0;
        /// <summary>
        /// Changing it in DrawMainWindow destroys the gizmo so Update rebuilds it for the new mode.
        /// </summary>
        private int gizmoMode = 0; // 0=move,1=rotate,2=scale
        /// <summary>
        /// Index into currentPalette; -1 means nothing chosen, and it is reset whenever the
        /// category changes because the old index refers to the previous list.
        /// </summary>
        private int selectedPalette = -1;
        private List<PrefabRef> currentPalette = new List<PrefabRef>();

        // Placed
        private class PlacedHandle
        {
            /// <summary>
            /// May be a destroyed object; every reader checks it against null, which also catches
            /// destroyed Unity objects.
            /// </summary>
            public GameObject go;
            /// <summary>
            /// The name written to the save file and used to resolve the prefab on load; spawn
            /// markers use "__SpawnPoint__".
            /// </summary>
            public string prefabName;
        }
        private readonly List<PlacedHandle> placed = new List<PlacedHandle>();
        /// <summary>
        /// Index into placed, -1 for none. Every reader checks the bounds and the object before
        /// use, so a destroyed selection behaves like no selection.
        /// </summary>
        private int selectedPlaced = -1;

        // Gizmo
        private GameObject gizmoRoot;
        private bool isDraggingGizmo;
        private int dragAxis = -1;
        private Vector3 dragStartObjectPos;
        private Quaternion dragStartObjectRot;
        private Vector3 dragStartObjectScale;
        private Vector3 dragStartWorldPoint;
        private Vector3 dragStartVector;
        private Plane dragPlane;

        // Tool state
        private int toolIndex = 0; // 0=place,1=select,2=delete
        private Vector2 paletteScroll;
        /// <summary>
        /// Recomputed in every OnGUI call from the two window rects and, when something is
        /// selected, the property panel rect.
        /// </summary>
        private bool pointerOverUI;

        // Windows
        private Rect windowRect = new Rect(10, 10, 360, 520);
        /// <summary>
        /// Starts below the main window: 10 + 520 height + 10 gap = 540. Both rects are replaced by
        /// GUI.Window's return value, so a dragged window keeps its new place.
        /// </summary>
        private Rect saveRect = new Rect(10, 540, 360, 180);

        // Save UI
        private string fileName = "my_level";
        /// <summary>
        /// Shown at the bottom of the main window; scan, save, load and play results all overwrite
        /// it.
        /// </summary>
        private string status = "";

        private void Awake()
        {
            Instance = this;
            REPOLevelEditorPlugin.Log.LogInfo("LevelEditorManager Awake");

            // Every scene load passes through OnSceneLoaded from here on, not only loads started
            // by the editor.
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Only a scene named "Reload" starts the routine; whether a saved level is actually
            // applied is decided inside PlayLevelRoutine.
            if (scene.name == "Reload")
            {
                StartCoroutine(PlayLevelRoutine());
            }
        }

        public void EnterEditor()
        {
            // Guards against a second EnterRoutine while one is running or the editor is open.
            if (Active) return;
            Active = true;
            REPOLevelEditorPlugin.Log.LogInfo("Entering editor...");
            StartCoroutine(EnterRoutine());
        }

        public void ExitEditor()
        {
            if (!Active) return;
            Active = false;
            // A single-mode load replaces every loaded scene, so the editor scene with its camera,
            // ground and placed objects goes away; nothing unsaved is written.
            SceneManager.LoadScene(previousSceneName);
        }

        /// <summary>
        /// Order matters: the name of the old scene is read first, the new scene is created and
        /// made active so it is not the only scene being unloaded and so SetupScene's objects land
        /// in it, and the old scene is unloaded before setup.
        /// </summary>
        private IEnumerator EnterRoutine()
        {
            // Must be read before SetActiveScene, after which the active scene would be the editor
            // scene.
            previousSceneName = SceneManager.GetActiveScene().name;
            REPOLevelEditorPlugin.Log.LogInfo("Prev scene: " + previousSceneName);

            // Create new scene
            editorScene = SceneManager.CreateScene("REPO Level Editor");
            SceneManager.SetActiveScene(editorScene);
            REPOLevelEditorPlugin.Log.LogInfo("Created scene");

            // Unload previous scene
            if (SceneManager.GetSceneByName(previousSceneName).isLoaded)
            {
                REPOLevelEditorPlugin.Log.LogInfo("Unloading prev");
                // Yielding the async operation pauses the routine until the unload finishes, so
                // SetupScene runs in a scene that is alone.
                yield return SceneManager.UnloadSceneAsync(previousSceneName);
                REPOLevelEditorPlugin.Log.LogInfo("Unloaded prev");
            }

            // Setup scene contents
            SetupScene();
            REPOLevelEditorPlugin.Log.LogInfo("Setup done");

            if (!scanned)
            {
                REPOLevelEditorPlugin.Log.LogInfo("Scan start t=" + Time.realtimeSinceStartup);
                ScanResources();
                scanned = true;
                REPOLevelEditorPlugin.Log.LogInfo("Scan end t=" + Time.realtimeSinceStartup);
            }
            // The ready message below overwrites the scan's count or failure text, so those
            // results are only in the log.
            RefreshPalette();
            status = "Editor ready. WASD move, RMB look, LMB place/select.";
            REPOLevelEditorPlugin.Log.LogInfo(status);
        }

        /// <summary>
        /// Creates its objects in whatever scene is active; EnterRoutine has made that the editor
        /// scene. The cursor is unlocked once here and again every frame in Update.
        /// </summary>
        private void SetupScene()
        {
            // Unlock cursor
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            // Camera
            GameObject camGo = new GameObject("Editor Camera");
            cam = camGo.AddComponent<Camera>();
            camGo.AddComponent<AudioListener>();
            cam.fieldOfView = 60f;
            cam.nearClipPlane = 0.1f;
            cam.farClipPlane = 1000f;
            camGo.transform.position = camPosition;
            camGo.transform.rotation = Quaternion.Euler(pitch, yaw, 0f);

            // Light
            lightGO = new GameObject("Editor Light");
            Light light = lightGO.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = 1.1f;
            lightGO.transform.rotation = Quaternion.Euler(50f, -30f, 0f);

            // Root for placed content
            contentRoot = new GameObject("Editor Content");

            // Ground
            ground = GameObject.CreatePrimitive(PrimitiveType.Plane);
            ground.name = "Editor Ground";
            ground.transform.position = Vector3.zero;
            // Unity's plane primitive is 10 by 10 units, so a scale of 20 gives a 200 by 200 unit
            // floor centred on the origin.
            ground.transform.localScale = new Vector3(20, 1, 20);
            Renderer ren = ground.GetComponent<Renderer>();
            if (ren != null && ren.material != null)
            {
                ren.material.color = new Color(0.35f, 0.35f, 0.4f);
            }
        }

        /// <summary>
        /// Clears all lists and the name map, then fills them from the level list, the enemy
        /// director and a fixed list of monster names, in that order. The dedup set uses keys
        /// prefixed "R:", "V:" or "M:", so one name may appear once in each category: a room "Foo"
        /// adds "R:Foo", and a valuable also named "Foo" adds "V:Foo" and is still accepted.
        /// </summary>
        private void ScanResources()
        {
            roomRefs.Clear();
            valuableRefs.Clear();
            monsterRefs.Clear();
            prefabRefByName.Clear();

            HashSet<string> seen = new HashSet<string>();

            // An exception in the level pass leaves whatever was gathered so far and sets a
            // failure status; the enemy pass has its own try so its failure does not stop the
            // fixed names from being added.
            try
            {
                // 1. RunManager.levels
                if (RunManager.instance != null && RunManager.instance.levels != null)
                {
                    // Null levels are skipped; each module list goes through AddModuleRefs, which
                    // ignores null lists and invalid refs.
                    foreach (Level lvl in RunManager.instance.levels)
                    {
                        if (lvl == null)
                            continue;

                        AddModuleRefs(lvl.StartRooms, seen, roomRefs);
                        AddModuleRefs(lvl.ModulesNormal1, seen, roomRefs);
                        AddModuleRefs(lvl.ModulesNormal2, seen, roomRefs);
                        AddModuleRefs(lvl.ModulesNormal3, seen, roomRefs);
                        AddModuleRefs(lvl.ModulesPassage1, seen, roomRefs);
                        AddModuleRefs(lvl.ModulesPassage2, seen, roomRefs);
                        AddModuleRefs(lvl.ModulesPassage3, seen, roomRefs);
                        AddModuleRefs(lvl.ModulesDeadEnd1, seen, roomRefs);
                        AddModuleRefs(lvl.ModulesDeadEnd2, seen, roomRefs);
                        AddModuleRefs(lvl.ModulesDeadEnd3, seen, roomRefs);
                        AddModuleRefs(lvl.ModulesExtraction1, seen, roomRefs);
                        AddModuleRefs(lvl.ModulesExtraction2, seen, roomRefs);
                        AddModuleRefs(lvl.ModulesExtraction3, seen, roomRefs);
                        AddModuleRefs(lvl.ModulesMega1, seen, roomRefs);
                        AddModuleRefs(lvl.ModulesMega2, seen, roomRefs);
                        AddModuleRefs(lvl.ModulesMega3, seen, roomRefs);
                        AddModuleRefs(lvl.ModulesSpecial, seen, roomRefs);

                        if (lvl.ValuablePresets != null)
                        {
                            // Every size bucket of every preset feeds the one valuables list,
                            // deduplicated by name across levels and presets.
                            foreach (LevelValuables valSet in lvl.ValuablePresets)
                            {
                                if (valSet == null)
                                    continue;
                                AddValuableRefs(valSet.tiny, seen, valuableRefs);
                                AddValuableRefs(valSet.small, seen, valuableRefs);
                                AddValuableRefs(valSet.medium, seen, valuableRefs);
                                AddValuableRefs(valSet.big, seen, valuableRefs);
                                AddValuableRefs(valSet.wide, seen, valuableRefs);
                                AddValuableRefs(valSet.tall, seen, valuableRefs);
                                AddValuableRefs(valSet.veryTall, seen, valuableRefs);
                            }
                        }
                    }
                }

                // 2. EnemyDirector.enemiesDifficulty1..3
                if (EnemyDirector.instance != null)
                {
                    // A count of -1 means that difficulty list is null.
                    REPOLevelEditorPlugin.Log.LogInfo(
                        "diff1=" + (EnemyDirector.instance.enemiesDifficulty1?.Count ?? -1) +
                        " diff2=" + (EnemyDirector.instance.enemiesDifficulty2?.Count ?? -1) +
                        " diff3=" + (EnemyDirector.instance.enemiesDifficulty3?.Count ?? -1)
                    );
                    try
                    {
                        // Only non-null difficulty lists are gathered, so the loops below need no
                        // null check per list.
                        List<List<EnemySetup>> allSetups = new List<List<EnemySetup>>();
                        if (EnemyDirector.instance.enemiesDifficulty1 != null)
                            allSetups.Add(EnemyDirector.instance.enemiesDifficulty1);
                        if (EnemyDirector.instance.enemiesDifficulty2 != null)
                            allSetups.Add(EnemyDirector.instance.enemiesDifficulty2);
                        if (EnemyDirector.instance.enemiesDifficulty3 != null)
                            allSetups.Add(EnemyDirector.instance.enemiesDifficulty3);

                        foreach (List<EnemySetup> setupList in allSetups)
                        {
                            foreach (EnemySetup setup in setupList)
                            {
                                if (setup == null || setup.spawnObjects == null)
                                    continue;
                                foreach (PrefabRef prefRef in setup.spawnObjects)
                                {
                                    // Null and invalid refs are skipped, as in AddModuleRefs and
                                    // AddValuableRefs.
                                    if (prefRef == null || !prefRef.IsValid())
                                        continue;
                                    if (seen.Add("M:" + prefRef.PrefabName))
                                    {
                                        monsterRefs.Add(prefRef);
                                        prefabRefByName[prefRef.PrefabName] = prefRef;
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex2)
                    {
                        REPOLevelEditorPlugin.Log.LogWarning("EnemyDirector scan failed: " + ex2.Message);
                    }
                }

                // 3. Fallback Resources scan if still empty
                if (roomRefs.Count == 0 && valuableRefs.Count == 0 && monsterRefs.Count == 0)
                {
                    REPOLevelEditorPlugin.Log.LogWarning("No refs from managers, falling back to Resources scan");
                    Module[] allModules = Resources.LoadAll<Module>("");
                    foreach (Module mod in allModules)
                    {
                        if (mod == null || mod.gameObject == null)
                            continue;
                        PrefabRef prefRef = new PrefabRef();
                    }
                }
                // 4. Hardcoded fallback: known prefab names from REPO monsters
                string[] struMonsterPrefabs = new string[] {
                    "Enemy - Animal", "Enemy - Bang", "Enemy - Bang Director", "Enemy - Beamer",
                    "Enemy - Birthday boy", "Enemy - Bomb Thrower", "Enemy - Bowtie",
                    "Enemy - Ceiling Eye", "Enemy - Duck", "Enemy - Elsa", "Enemy - Floater",
                    "Enemy - Gnome", "Enemy - Gnome Director", "Enemy - Head",
                    "Enemy - Head Grabber", "Enemy - Heart Hugger", "Enemy - Hidden",
                    "Enemy - Hunter", "Enemy - Oogly", "Enemy - Robe", "Enemy - Runner",
                    "Enemy - Shadow", "Enemy - Slow Mouth", "Enemy - Slow Walker",
                    "Enemy - Snatcher", "Enemy - Spinny", "Enemy - Thin Man",
                    "Enemy - Tick", "Enemy - Tick Heal Aura", "Enemy - Tricycle",
                    "Enemy - Tumbler", "Enemy - Upscream", "Enemy - Valuable Thrower",
                    "Enemy - Virus"
                };
                // Runs whether or not the earlier passes found anything. A name already found on
                // the enemy director keeps its scanned ref because the "M:" key is taken; the rest
                // get name-only refs from CreateNameRef.
                foreach (string mname in struMonsterPrefabs)
                {
                    if (seen.Add("M:" + mname))
                    {
                        PrefabRef mref = CreateNameRef(mname);
                        monsterRefs.Add(mref);
                        prefabRefByName[mname] = mref;
                    }
                }

                // Counts after all passes, including the fixed monster names.
                status = "Scanned: " + roomRefs.Count + " rooms, " + valuableRefs.Count + " valuables, " + monsterRefs.Count + " monsters.";
                REPOLevelEditorPlugin.Log.LogInfo(status);
            }
            catch (Exception ex)
            {
                status = "Scan failed: " + ex.Message;
                REPOLevelEditorPlugin.Log.LogError(ex);
            }
        }

        /// <summary>
        /// The routine does nothing unless a level file name is known, level generation finishes
        /// within the timeout, the file lies inside the levels directory and parses with an objects
        /// list. Only then are the generated modules, valuables and enemies destroyed and replaced
        /// by the saved objects.
        /// </summary>
        private IEnumerator PlayLevelRoutine()
        {
            // Resolve selection from Photon room custom properties if available
            try
            {
                // A "repo_level" room property takes precedence over the local selection; any
                // exception while reading it is swallowed and the local value is kept.
                if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null &&
                    PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey("repo_level"))
                {
                    REPOLevelEditorPlugin.SelectedRepoLevel = PhotonNetwork.CurrentRoom.CustomProperties["repo_level"] as string;
                }
            }
            catch { }

            string file = REPOLevelEditorPlugin.SelectedRepoLevel;
            if (string.IsNullOrEmpty(file))
            {
                yield break;
            }

            // Wait for LevelGenerator
            float timeout = 60f;
            while (timeout > 0 && (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated))
            {
                timeout -= Time.deltaTime;
                yield return null;
            }

            // The loop also ends on timeout, so generation is checked again before anything is
            // touched.
            if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
            {
                yield break;
            }

            string dir = REPOLevelEditorPlugin.GetLevelsDirectory();
            // A null directory becomes an empty one, making the path relative to the working
            // directory; IsInsideDirectory treats an empty directory as "." to match.
            string path = Path.Combine(dir ?? string.Empty, file);
            // Rejects names whose full path falls outside the levels directory, such as one with
            // ".." segments; this matters because the name can come from the room property.
            if (!IsInsideDirectory(dir, path) || !File.Exists(path))
            {
                yield break;
            }

            string json = File.ReadAllText(path);
            LevelData data = JsonUtility.FromJson<LevelData>(json);
            // Stops before any destruction, so an unusable file leaves the generated level as it
            // is.
            if (data == null || data.objects == null)
            {
                yield break;
            }

            // Destroy procedurally generated modules
            foreach (Module mod in UnityEngine.Object.FindObjectsOfType<Module>())
            {
                if (mod != null && mod.gameObject != null)
                {
                    UnityEngine.Object.Destroy(mod.gameObject);
                }
            }

            // Destroy default spawned valuables
            foreach (ValuableObject val in UnityEngine.Object.FindObjectsOfType<ValuableObject>())
            {
                if (val != null && val.gameObject != null)
                {
                    UnityEngine.Object.Destroy(val.gameObject);
                }
            }

            // Destroy default spawned monsters
            foreach (Enemy enemy in UnityEngine.Object.FindObjectsOfType<Enemy>())
            {
                if (enemy != null && enemy.gameObject != null)
                {
                    UnityEngine.Object.Destroy(enemy.gameObject);
                }
            }

            // Destroy takes effect at the end of the frame, so waiting one frame lets the
            // generated objects disappear before the saved ones are spawned.
            yield return null;

            // With no level parent, spawned objects stay at the scene root.
            Transform targetParent = LevelGenerator.Instance.LevelParent != null ? LevelGenerator.Instance.LevelParent.transform : null;

            // Spawn saved objects
            foreach (PlacedObjectData objData in data.objects)
            {
                if (objData.prefabName == "__SpawnPoint__")
                {
                    // Builds the same marker as Load: a SpawnPoint with a half-size yellow sphere
                    // child.
                    GameObject sp = new GameObject("SpawnPoint");
                    sp.AddComponent<SpawnPoint>();
                    GameObject marker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    marker.transform.SetParent(sp.transform, false);
                    marker.transform.localScale = Vector3.one * 0.5f;
                    Renderer ren = marker.GetComponent<Renderer>();
                    if (ren != null) { ren.material.color = Color.yellow; }
                    // Without its collider the marker sphere does not block movement or raycasts.
                    UnityEngine.Object.Destroy(marker.GetComponent<Collider>());
                    if (targetParent != null)
                    {
                        // Parenting keeps the world pose, and the position and rotation below are
                        // set in world space.
                        sp.transform.SetParent(targetParent, true);
                    }
                    sp.transform.position = new Vector3(objData.px, objData.py, objData.pz);
                    sp.transform.rotation = Quaternion.Euler(objData.rx, objData.ry, objData.rz);
                    // Scale is set as local scale after parenting, so it is relative to the
                    // parent's scale.
                    sp.transform.localScale = new Vector3(objData.sx, objData.sy, objData.sz);
                    continue;
                }

                // A ref from the scan is preferred, as in Load; names unknown to it fall back to
                // Resources.Load, and an entry neither resolves is skipped without a message.
                GameObject prefab = null;
                PrefabRef prefRef;
                if (prefabRefByName.TryGetValue(objData.prefabName, out prefRef) && prefRef != null) prefab = prefRef.Prefab;
                if (prefab == null) prefab = Resources.Load<GameObject>(objData.prefabName);
                if (prefab == null)
                {
                    continue;
                }

                GameObject go = UnityEngine.Object.Instantiate(prefab,
                    new Vector3(objData.px, objData.py, objData.pz),
                    Quaternion.Euler(objData.rx, objData.ry, objData.rz));
                // Names the instance after the saved name, which can differ from the prefab
                // asset's own name.
                go.name = objData.prefabName + "(Clone)";

                if (targetParent != null)
                {
                    go.transform.SetParent(targetParent, true);
                }

                // Like the spawn marker, scale is applied after parenting and is relative to the
                // parent.
                go.transform.localScale = new Vector3(objData.sx, objData.sy, objData.sz);
            }

            REPOLevelEditorPlugin.Log.LogInfo("Played repo level: " + file);
        }

        /// <summary>
        /// Both paths are made absolute before comparing, so relative segments are resolved first.
        /// Any exception from an invalid path counts as outside.
        /// </summary>
        private static bool IsInsideDirectory(string dir, string path)
        {
            try
            {
                string baseDir = Path.GetFullPath(string.IsNullOrEmpty(dir) ? "." : dir);
                // The trailing separator stops a sibling folder from matching by prefix: base
                // "C:\Levels\" does not prefix "C:\Levels2\x.repo", while "C:\Levels" would.
                if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    baseDir += Path.DirectorySeparatorChar;
                }
                string fullPath = Path.GetFullPath(path);
                // Case-insensitive, so "c:\levels\a.repo" counts as inside "C:\Levels\".
                return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Adds each valid ref not yet seen under its "R:" key to the target list and records it in
        /// the name map; a null list is ignored.
        /// </summary>
        private void AddModuleRefs(List<PrefabRef> list, HashSet<string> seen, List<PrefabRef> target)
        {
            if (list == null) return;
            foreach (PrefabRef prefRef in list)
            {
                if (prefRef == null || !prefRef.IsValid())
                    continue;
                if (seen.Add("R:" + prefRef.PrefabName))
                {
                    target.Add(prefRef);
                    prefabRefByName[prefRef.PrefabName] = prefRef;
                }
            }
        }

        /// <summary>
        /// Builds a ref from a name alone by writing the private prefabName and resourcePath fields
        /// of PrefabRef's base type by reflection, both to the same name. A field that does not
        /// exist is left unset without any message.
        /// </summary>
        private PrefabRef CreateNameRef(string name)
        {
            PrefabRef r = new PrefabRef();
            System.Type bt = typeof(PrefabRef).BaseType;
            FieldInfo fi = bt.GetField("prefabName", BindingFlags.NonPublic | BindingFlags.Instance);
            FieldInfo fi2 = bt.GetField("resourcePath", BindingFlags.NonPublic | BindingFlags.Instance);
            if (fi != null) fi.SetValue(r, name);
            if (fi2 != null) fi2.SetValue(r, name);
            return r;
        }

        /// <summary>
        /// Same as AddModuleRefs with the "V:" key, sharing the same dedup set.
        /// </summary>
        private void AddValuableRefs(List<PrefabRef> list, HashSet<string> seen, List<PrefabRef> target)
        {
            if (list == null) return;
            foreach (PrefabRef prefRef in list)
            {
                if (prefRef == null || !prefRef.IsValid())
                    continue;
                if (seen.Add("V:" + prefRef.PrefabName))
                {
                    target.Add(prefRef);
                    prefabRefByName[prefRef.PrefabName] = prefRef;
                }
            }
        }

        /// <summary>
        /// While inactive only F7 is watched. While active, each frame unlocks the cursor, moves or
        /// removes the gizmo to follow the selection, then runs the camera and the input handling
        /// in that order.
        /// </summary>
        private void Update()
        {
            if (!Active)
            {
                // F7 to enter editor quickly
                if (Input.GetKeyDown(KeyCode.F7))
                {
                    EnterEditor();
                }
                return;
            }

            // Unlock cursor every frame (game may relock)
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            // Update gizmo position to selected item
            if (selectedPlaced >= 0 && selectedPlaced < placed.Count && placed[selectedPlaced].go != null)
            {
                if (gizmoRoot == null)
                {
                    CreateGizmo();
                }
                gizmoRoot.transform.position = placed[selectedPlaced].go.transform.position;
            }
            else
            {
                // Called on every frame without a valid selection, so it has to tolerate an
                // already missing gizmo.
                DestroyGizmo();
            }

            HandleCamera();
            HandleInput();
        }

        private void HandleCamera()
        {
            if (cam == null) return;

            // Right mouse held turns the view 3 degrees per unit of mouse axis; pitch is clamped
            // to ±80 so the camera never flips over the vertical.
            if (Input.GetMouseButton(1))
            {
                yaw += Input.GetAxis("Mouse X") * 3f;
                pitch -= Input.GetAxis("Mouse Y") * 3f;
                pitch = Mathf.Clamp(pitch, -80f, 80f);
            }

            // Movement uses a yaw-only basis, so W and S stay horizontal even when looking down; Q
            // and E move straight down and up.
            Vector3 forward = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            Vector3 right = Quaternion.Euler(0f, yaw, 0f) * Vector3.right;
            Vector3 move = Vector3.zero;

            if (Input.GetKey(KeyCode.W)) move += forward;
            if (Input.GetKey(KeyCode.S)) move -= forward;
            if (Input.GetKey(KeyCode.A)) move -= right;
            if (Input.GetKey(KeyCode.D)) move += right;
            if (Input.GetKey(KeyCode.Q)) move += Vector3.down;
            if (Input.GetKey(KeyCode.E)) move += Vector3.up;

            // Falls back to 10 and 25 units per second when the config entries are absent.
            float speed = REPOLevelEditorPlugin.EditorMoveSpeed != null ? REPOLevelEditorPlugin.EditorMoveSpeed.Value : 10f;
            float fast = REPOLevelEditorPlugin.EditorFastSpeed != null ? REPOLevelEditorPlugin.EditorFastSpeed.Value : 25f;
            float sp = Input.GetKey(KeyCode.LeftShift) ? fast : speed;

            // Frame-rate independent: at 10 units per second and 60 fps one frame moves about 0.17
            // units. Keys add up without normalising, so W plus D moves √2 times as fast, about
            // 14.1 units per second.
            camPosition += move * sp * Time.deltaTime;
            // Scrolling is not scaled by frame time: one axis unit moves 20 units along the
            // horizontal forward direction.
            camPosition += forward * Input.GetAxis("Mouse ScrollWheel") * 20f;

            cam.transform.position = camPosition;
            cam.transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
        }

        /// <summary>
        /// True when the object's name or the type name of any of its components contains "Enemy",
        /// ignoring case; null components are skipped.
        /// </summary>
        private bool IsMonsterPrefab(GameObject go)
        {
            if (go == null) return false;

            // Check GameObject name
            if (go.name.IndexOf("Enemy", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            // Check components for Enemy-related types
            Component[] comps = go.GetComponents<Component>();
            foreach (Component comp in comps)
            {
                if (comp == null) continue;
                string typeName = comp.GetType().Name;
                if (typeName.IndexOf("Enemy", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }

        private void OnGUI()
        {
            // The window ids 0 and 1 below must stay distinct for GUI.Window to track each window
            // separately.
            if (!Active) return;
            // This is read in Update for the next frame, so clicks over either window or the
            // property panel are ignored.
            pointerOverUI = windowRect.Contains(Event.current.mousePosition) || saveRect.Contains(Event.current.mousePosition)
                || (selectedPlaced >= 0 && selectedPlaced < placed.Count && placed[selectedPlaced].go != null && new Rect(Screen.width - 320, 10, 310, 260).Contains(Event.current.mousePosition));

            windowRect = GUI.Window(0, windowRect, DrawMainWindow, "REPO Level Editor");
            saveRect = GUI.Window(1, saveRect, DrawSaveWindow, "Save / Load");

            // Property panel
            if (selectedPlaced >= 0 && selectedPlaced < placed.Count)
            {
                PlacedHandle h = placed[selectedPlaced];
                if (h.go != null)
                {
                    // Anchored 320 pixels from the right edge, matching the rect tested for
                    // pointerOverUI.
                    Rect propRect = new Rect(Screen.width - 320, 10, 310, 260);
                    GUI.Box(propRect, "Selected: " + h.prefabName);
                    GUILayout.BeginArea(new Rect(propRect.x + 10, propRect.y + 25, propRect.width - 20, propRect.height - 35));
                    // Position
                    Vector3 pos = h.go.transform.position;
                    pos.x = FloatField("X", pos.x);
                    pos.y = FloatField("Y", pos.y);
                    pos.z = FloatField("Z", pos.z);
                    h.go.transform.position = pos;
                    // Rotation
                    Vector3 rot = h.go.transform.rotation.eulerAngles;
                    rot.x = FloatField("Rot X", rot.x);
                    rot.y = FloatField("Rot Y", rot.y);
                    rot.z = FloatField("Rot Z", rot.z);
                    h.go.transform.rotation = Quaternion.Euler(rot);
                    GUILayout.EndArea();
                }
            }
        }

        private float FloatField(string label, float value)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(50));
            // Values are shown with two decimals; only edited text is parsed back, so typing
            // rounds the field to two places but showing it does not.
            string text = GUILayout.TextField(value.ToString("F2"), GUILayout.Width(80));
            GUILayout.EndHorizontal();
            float result;
            // Worked example: 1.234 shows as "1.23" and, untouched, 1.234 is returned; typing
            // "1.5" returns 1.5. Text that does not parse, such as a lone "-", returns the old
            // value.
            if (text != value.ToString("F2") && float.TryParse(text, out result))
            {
                return result;
            }
            return value;
        }

        /// <summary>
        /// Tool, gizmo and category toolbars come first, then the palette or the spawn hint, the
        /// placed count, Clear All and the status line. Changing the category rebuilds the palette.
        /// </summary>
        private void DrawMainWindow(int id)
        {
            GUILayout.BeginVertical();

            GUILayout.Label("Tool:");
            toolIndex = GUILayout.Toolbar(toolIndex, new string[] { "Place", "Select", "Delete" });

            GUILayout.Space(2);
            GUILayout.Label("Gizmo:");
            int newMode = GUILayout.Toolbar(gizmoMode, new string[] { "Move", "Rotate", "Scale" });
            if (newMode != gizmoMode)
            {
                gizmoMode = newMode;
                // Update sees a null gizmo with a valid selection on the next frame and rebuilds
                // it in the new mode.
                DestroyGizmo();
            }

            GUILayout.Space(4);
            GUILayout.Label("Category:");
            string[] cats = new string[] { "Rooms", "Valuables", "Monsters", "Spawns", "All" };
            int newCat = GUILayout.Toolbar(categoryIndex, cats);
            if (newCat != categoryIndex)
            {
                categoryIndex = newCat;
                RefreshPalette();
                selectedPalette = -1;
            }

            // Category 3 is Spawns, which has no prefab list.
            if (categoryIndex != 3)
            {
                GUILayout.Label("Palette (" + currentPalette.Count + "):");
                paletteScroll = GUILayout.BeginScrollView(paletteScroll, GUILayout.Height(220));
                for (int i = 0; i < currentPalette.Count; i++)
                {
                    PrefabRef r = currentPalette[i];
                    if (r == null)
                        continue;
                    if (GUILayout.Button((i == selectedPalette ? "> " : "  ") + r.PrefabName))
                    {
                        selectedPalette = i;
                    }
                }
                GUILayout.EndScrollView();
            }
            else
            {
                GUILayout.Label("Spawns: click to place marker.");
            }

            GUILayout.Space(4);
            GUILayout.Label("Placed: " + placed.Count);

            // Destroys every placed object and resets the selection so no stale index survives.
            if (GUILayout.Button("Clear All"))
            {
                foreach (PlacedHandle h in placed)
                {
                    if (h.go != null)
                    {
                        UnityEngine.Object.Destroy(h.go);
                    }
                }
                placed.Clear();
                selectedPlaced = -1;
            }

            GUILayout.Label(status, GUILayout.Height(30));
            GUILayout.EndVertical();
            // Called last with no argument, so the whole window can be dragged while the controls
            // above still take their own clicks.
            GUI.DragWindow();
        }

        /// <summary>
        /// Save, Load and Play build the same path: an empty name becomes "level", each invalid
        /// file-name character becomes '_', and ".repo" is appended, so "a/b" is saved as
        /// "a_b.repo" in the levels directory.
        /// </summary>
        private void DrawSaveWindow(int id)
        {
            GUILayout.BeginVertical();

            GUILayout.Label("File name:");
            fileName = GUILayout.TextField(fileName);

            GUILayout.Label("Directory: " + REPOLevelEditorPlugin.GetLevelsDirectory());

            if (GUILayout.Button("Save .repo"))
            {
                try
                {
                    string dir = REPOLevelEditorPlugin.GetLevelsDirectory();
                    // Creating an existing directory does nothing, so saving works on first use.
                    Directory.CreateDirectory(dir);
                    string safeName = string.IsNullOrEmpty(fileName) ? "level" : fileName;
                    foreach (char c in Path.GetInvalidFileNameChars())
                    {
                        safeName = safeName.Replace(c, '_');
                    }
                    string path = Path.Combine(dir, safeName + ".repo");

                    LevelData data = new LevelData();
                    data.version = "1.0";
                    // Destroyed objects are skipped. Position and rotation are saved in world
                    // space, scale as local scale, matching how Load and PlayLevelRoutine apply
                    // them.
                    foreach (PlacedHandle h in placed)
                    {
                        if (h.go == null)
                            continue;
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

                    // Pretty-printed JSON; the whole file is overwritten.
                    string json = JsonUtility.ToJson(data, true);
                    File.WriteAllText(path, json);
                    status = "Saved: " + path;
                }
                catch (Exception ex)
                {
                    status = "Save failed: " + ex.Message;
                }
            }

            if (GUILayout.Button("Load .repo"))
            {
                try
                {
                    string dir = REPOLevelEditorPlugin.GetLevelsDirectory();
                    string safeName = string.IsNullOrEmpty(fileName) ? "level" : fileName;
                    foreach (char c in Path.GetInvalidFileNameChars())
                    {
                        safeName = safeName.Replace(c, '_');
                    }
                    string path = Path.Combine(dir, safeName + ".repo");

                    if (!File.Exists(path))
                    {
                        status = "File not found: " + path;
                        // The early return skips the end of the method, so the vertical group and
                        // window drag are closed here as well.
                        GUILayout.EndVertical();
                        GUI.DragWindow();
                        return;
                    }

                    string json = File.ReadAllText(path);
                    LevelData data = JsonUtility.FromJson<LevelData>(json);

                    // Clear existing
                    foreach (PlacedHandle h in placed)
                    {
                        if (h.go != null)
                        {
                            UnityEngine.Object.Destroy(h.go);
                        }
                    }
                    placed.Clear();
                    selectedPlaced = -1;

                    string missing = "";
                    foreach (PlacedObjectData objData in data.objects)
                    {
                        // Spawn markers are rebuilt as in PlayLevelRoutine but parented to
                        // contentRoot and added to placed so they can be selected and saved again.
                        if (objData.prefabName == "__SpawnPoint__")
                        {
                            GameObject sp = new GameObject("SpawnPoint");
                            sp.AddComponent<SpawnPoint>();
                            GameObject marker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                            marker.transform.SetParent(sp.transform, false);
                            marker.transform.localScale = Vector3.one * 0.5f;
                            Renderer ren = marker.GetComponent<Renderer>();
                            if (ren != null) { ren.material.color = Color.yellow; }
                            UnityEngine.Object.Destroy(marker.GetComponent<Collider>());

                            if (contentRoot != null)
                            {
                                sp.transform.SetParent(contentRoot.transform, true);
                            }
                            sp.transform.position = new Vector3(objData.px, objData.py, objData.pz);
                            sp.transform.rotation = Quaternion.Euler(objData.rx, objData.ry, objData.rz);
                            sp.transform.localScale = new Vector3(objData.sx, objData.sy, objData.sz);

                            placed.Add(new PlacedHandle { go = sp, prefabName = "__SpawnPoint__" });
                            continue;
                        }

                        GameObject prefab = null;
                        PrefabRef prefRef;
                        // A name found in the map takes its Prefab without trying Resources.Load,
                        // which PlayLevelRoutine also tries when that Prefab is null; names not in
                        // the map are looked up with Resources.Load.
                        if (prefabRefByName.TryGetValue(objData.prefabName, out prefRef) && prefRef != null)
                        {
                            prefab = prefRef.Prefab;
                        }
                        else
                        {
                            prefab = Resources.Load<GameObject>(objData.prefabName);
                        }

                        if (prefab == null)
                        {
                            // A missing prefab is skipped and loading continues; status shows only
                            // the last missing name, after "Loaded" when the loop ends.
                            missing = ", missing prefab: " + objData.prefabName;
                            continue;
                        }

                        GameObject go = UnityEngine.Object.Instantiate(prefab,
                            new Vector3(objData.px, objData.py, objData.pz),
                            Quaternion.Euler(objData.rx, objData.ry, objData.rz));
                        go.name = objData.prefabName + "(Clone)";
                        if (contentRoot != null)
                        {
                            go.transform.SetParent(contentRoot.transform, true);
                        }
                        go.transform.localScale = new Vector3(objData.sx, objData.sy, objData.sz);

                        // Loaded objects keep their saved names so a later save writes the same
                        // names back.
                        placed.Add(new PlacedHandle { go = go, prefabName = objData.prefabName });
                    }

                    // Shows the path and, if any prefab was missing, the last missing name.
                    status = "Loaded: " + path + missing;
                }
                catch (Exception ex)
                {
                    status = "Load failed: " + ex.Message;
                }
            }

            // Saves the current objects to the same path as Save, records the file name on the
            // plugin, syncs it, then leaves the editor. An exception before ExitEditor keeps the
            // editor open and reports it in status.
            if (GUILayout.Button("Play This Level"))
            {
                try
                {
                    string dir = REPOLevelEditorPlugin.GetLevelsDirectory();
                    Directory.CreateDirectory(dir);
                    string safeName = string.IsNullOrEmpty(fileName) ? "level" : fileName;
                    foreach (char c in Path.GetInvalidFileNameChars())
                    {
                        safeName = safeName.Replace(c, '_');
                    }
                    string fileNameWithExt = safeName + ".repo";
                    string path = Path.Combine(dir, fileNameWithExt);

                    // Auto-save current level
                    LevelData data = new LevelData();
                    data.version = "1.0";
                    foreach (PlacedHandle h in placed)
                    {
                        if (h.go == null)
                            continue;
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
                    string json = JsonUtility.ToJson(data, true);
                    File.WriteAllText(path, json);

                    // Only the file name with extension is stored; PlayLevelRoutine combines it
                    // with the levels directory and checks that the result stays inside it.
                    REPOLevelEditorPlugin.SelectedRepoLevel = fileNameWithExt;
                    REPOLevelEditorPlugin.SyncRepoLevel();

                    // Exit editor
                    ExitEditor();
                }
                catch (Exception ex)
                {
                    status = "Play failed: " + ex.Message;
                }
            }

            if (GUILayout.Button("Exit Editor"))
            {
                // Leaves without saving; anything not saved is lost with the editor scene.
                ExitEditor();
            }

            GUILayout.EndVertical();
            GUI.DragWindow();
        }
    }
}
