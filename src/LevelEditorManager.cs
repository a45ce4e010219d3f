/*
 * Runs an editor session in a scene of its own and, during play, swaps a saved custom level in for
 * the level the game generated. Entering records the active scene, creates and activates an empty
 * editor scene, unloads the old one, then builds a camera, light and ground. On first entry it
 * scans the game's data for placeable rooms, valuables, monsters and carts, and then refreshes the
 * palette. Exiting destroys placed objects, clears undo and redo history and reloads the recorded
 * scene. On the play side, both the scene-load handler and a polling coroutine start
 * PlayLevelRoutine, and appliedForThisGeneration ensures it runs once per generation. That routine
 * waits for generation, reads level JSON from the Photon room or from disk, clears the generated
 * children, spawns the saved objects and rebuilds module connections and path points.
 */
using BepInEx;
using System;
using System.IO;
using Object = UnityEngine.Object;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System.Linq;
using BepInEx.Logging;

namespace REPOLevelEditor
{
    public partial class LevelEditorManager : MonoBehaviour
    {
        /// <summary>
        /// Static pointer assigned in Awake, so the most recently awoken manager wins.
        /// </summary>
        public static LevelEditorManager Instance;
        /// <summary>
        /// Set before the enter coroutine starts and cleared at the start of exit, so a second
        /// EnterEditor during loading is ignored. PlayLevelRoutine and the watcher do nothing while
        /// it is true.
        /// </summary>
        public bool Active { get; private set; }

        /// <summary>
        /// Captured in EnterRoutine before the editor scene becomes active; ExitEditor loads it by
        /// name to return.
        /// </summary>
        private string previousSceneName;
        private Scene editorScene;

        private Camera cam;
        private GameObject ground;
        private GameObject lightGO;
        private GameObject contentRoot;

        private float yaw;
        /// <summary>
        /// Keeps ScanResources to the first editor entry only; later entries reuse the filled
        /// reference tables.
        /// </summary>
        private bool scanned;

        private int levelFilterIndex;
        private int categoryIndex;

        private int gizmoMode;
        private GameObject gizmoRoot;

        private bool isDraggingGizmo;
        private Vector3 dragStartObjectPos;
        private Quaternion dragStartObjectRot;
        private Vector3 dragStartObjectScale;
        private Vector3 dragStartWorldPoint;
        private Vector3 dragStartVector;
        private Plane dragPlane;
        private int toolIndex;
        private bool gizmoLocal;

        private Vector2 paletteScroll;
        private Vector2 levelFileScroll;
        private bool pointerOverUI;

        // UI windows
        private int uiTab;
        private bool windowsInitialized;

        /// <summary>
        /// Set at the very start of PlayLevelRoutine. It is cleared on every scene load and by the
        /// watcher whenever gameplay is not detected, which arms the next generation.
        /// </summary>
        private bool appliedForThisGeneration;
        private GameObject previewObj;
        private int doorRotOffset = 0;
        private Module.Type previewModuleType;
        private bool previewHasModule = false;

        // Undo/Redo & auto-save
        private EditorSnapshot pendingDragUndo;
        private int placedVersion;
        private Dictionary<long, PlacedHandle> doorOccupiedCache;
        private Vector3 doorAnchorPos;
        private bool doorAnchorIsStart;
        private bool doorAnchorValid;
        private Vector2 lastPreviewMouse;
        private Vector3 lastPreviewCamPos;
        private Quaternion lastPreviewCamRot;

        private string[] cachedLevelFiles;
        private float nextLevelFileRefresh;

        private string clipboardPrefabName;
        private string cachedStatsText;
        private float nextAutosaveTime;
        private bool resizeDragLogged;

        private GUIStyle styleWindow, styleButton, styleButtonAccent, styleButtonDanger;
        private GUIStyle stylePaletteItem, stylePaletteItemAlt, stylePaletteItemActive;
        private GUIStyle styleLabel, styleLabelDim, styleLabelStrong, styleLabelCenter, styleField, styleFieldLabel;
        private GUIStyle styleToolbar, styleHeader, styleSection, styleSectionText, styleStatus, styleStatusOk, styleStatusErr, styleTab, styleTabActive;
        private GUIStyle styleToggle, styleKeyChip, styleAccentBar;
        private Vector2 saveWindowScroll;
        private bool stylesReady;

        void Awake() { Instance = this; REPOLevelEditorPlugin.Log.LogInfo("LevelEditorManager Awake"); }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            REPOLevelEditorPlugin.Log.LogInfo($"Scene loaded: {scene.name}");
            // Re-arms custom level application for the newly loaded scene before deciding whether
            // to start it.
            appliedForThisGeneration = false;

            // The menu scenes and the editor's own scene are excluded. Any other scene is treated
            // as possible gameplay, and PlayLevelRoutine itself waits until the level generator
            // reports it has generated.
            if (scene.name != "Main" && scene.name != "LobbyJoin" && scene.name != "REPO Level Editor")
            {
                if (!string.IsNullOrEmpty(REPOLevelEditorPlugin.SelectedRepoLevel))
                {
                    StartCoroutine(PlayLevelRoutine());
                }
            }
        }

        /// <summary>
        /// Polls once per second as a second trigger, catching generations that finish without a
        /// matching scene load. It never exits, so it lives as long as the manager does.
        /// </summary>
        private IEnumerator PlayLevelWatcher()
        {
            while (true)
            {
                yield return new WaitForSeconds(1f);
                if (!Active)
                {
                    string active = SceneManager.GetActiveScene().name;
                    // Gameplay means a LevelGenerator exists and has Generated set, in the
                    // "Reload" scene or any scene other than Main and LobbyJoin. For example, a
                    // generated generator while "Main" is active counts as not gameplay, so the
                    // flag is cleared.
                    bool isGameplay = (active == "Reload" || (active != "Main" && active != "LobbyJoin" && LevelGenerator.Instance != null)) && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated;
                    if (isGameplay && !appliedForThisGeneration)
                    {
                        if (!string.IsNullOrEmpty(REPOLevelEditorPlugin.SelectedRepoLevel))
                        {
                            REPOLevelEditorPlugin.Log.LogInfo("Applying repo level via watcher.");
                            StartCoroutine(PlayLevelRoutine());
                        }
                    }
                    else if (!isGameplay)
                    {
                        // Clearing the flag outside gameplay lets the next generated level receive
                        // the custom level again.
                        appliedForThisGeneration = false;
                    }
                }
            }
        }

        public void EnterEditor()
        {
            // Active is set synchronously here, so the coroutine below can take several frames
            // without a second entry slipping in.
            if (Active) return;
            Active = true;
            REPOLevelEditorPlugin.Log.LogInfo("Entering editor...");
            StartCoroutine(EnterRoutine());
        }

        public void ExitEditor()
        {
            if (!Active) return;
            // Cleared first so the watcher may apply custom levels again once the previous scene
            // is back.
            Active = false;
            DestroyGizmo();
            DestroyPreview();
            // Placed instances are destroyed explicitly and the list is emptied. LoadScene in its
            // default single mode then unloads the editor scene along with its camera, light,
            // ground and content root.
            foreach (var h in placed) if (h.go != null) Destroy(h.go);
            placed.Clear();
            selectedPlaced = -1;
            selectedPalette = -1;
            contentRoot = null;
            status = "";
            pointerOverUI = false;
            undoList.Clear();
            redoList.Clear();
            pendingDragUndo = null;
            doorCacheVersion = -1;
            SceneManager.LoadScene(previousSceneName);
        }

        /// <summary>
        /// Order matters here: state is reset, the editor scene is created and made active, the
        /// previous scene is unloaded, and only then is the scene built and the palette filled.
        /// Objects created in SetupScene therefore land in the editor scene.
        /// </summary>
        private IEnumerator EnterRoutine()
        {
            previousSceneName = SceneManager.GetActiveScene().name;
            DestroyGizmo();
            DestroyPreview();
            placed.Clear();
            selectedPlaced = -1;
            selectedPalette = -1;
            contentRoot = null;
            undoList.Clear();
            redoList.Clear();
            pendingDragUndo = null;
            doorCacheVersion = -1;
            // The emptied scene counts as saved, so entering does not autosave it over the last
            // autosave.
            lastSavedVersion = placedVersion;
            REPOLevelEditorPlugin.Log.LogInfo($"Prev scene: {previousSceneName}");

            // New GameObjects go into the active scene, so activating the editor scene first keeps
            // the camera, light and ground out of the scene being unloaded. It also means the
            // previous scene is not the only loaded scene when it is unloaded.
            editorScene = SceneManager.CreateScene("REPO Level Editor");
            SceneManager.SetActiveScene(editorScene);
            REPOLevelEditorPlugin.Log.LogInfo("Created scene");

            // Unload gameplay scene first so its ghost GameObjects can't persist
            if (SceneManager.GetSceneByName(previousSceneName).isLoaded)
            {
                REPOLevelEditorPlugin.Log.LogInfo("Unloading prev");
                // The coroutine resumes only after the asynchronous unload completes, so
                // SetupScene never runs alongside the old scene's objects.
                yield return SceneManager.UnloadSceneAsync(previousSceneName);
                REPOLevelEditorPlugin.Log.LogInfo("Unloaded prev");
            }

            SetupScene();
            REPOLevelEditorPlugin.Log.LogInfo("Setup done");

            // Scanning happens after the gameplay scene is gone and reads RunManager,
            // EnemyDirector and Resources. DumpPlaceables runs only alongside the first scan.
            if (!scanned)
            {
                REPOLevelEditorPlugin.Log.LogInfo($"Scan start t={Time.realtimeSinceStartup}");
                ScanResources();
                scanned = true;
                REPOLevelEditorPlugin.Log.LogInfo($"Scan end t={Time.realtimeSinceStartup}");
                DumpPlaceables();
            }

            RefreshPalette();
            status = "Editor ready. WASD move, RMB look, LMB place/select.";
            REPOLevelEditorPlugin.Log.LogInfo(status);
        }

        /// <summary>
        /// Frees the cursor for UI and mouse picking, then builds the camera from the current
        /// camPosition, pitch and yaw, so a re-entry resumes the last view.
        /// </summary>
        private void SetupScene()
        {
            UnityEngine.Cursor.lockState = UnityEngine.CursorLockMode.None;
            UnityEngine.Cursor.visible = true;

            var camGO = new GameObject("Editor Camera");
            cam = camGO.AddComponent<Camera>();
            camGO.AddComponent<AudioListener>();
            cam.fieldOfView = 60f;
            cam.nearClipPlane = 0.1f;
            cam.farClipPlane = 1000f;
            camGO.transform.position = camPosition;
            camGO.transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
            lightGO = new GameObject("Editor Light");
            var light = lightGO.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = 1.1f;
            lightGO.transform.rotation = Quaternion.Euler(50f, -30f, 0f);

            contentRoot = new GameObject("Editor Content");

            ground = GameObject.CreatePrimitive(PrimitiveType.Plane);
            ground.name = "Editor Ground";
            ground.transform.position = Vector3.zero;
            // Unity's plane primitive is 10 by 10 units, so a scale of 60 gives a 600 by 600
            // ground centred on the origin, spanning -300 to 300 on X and Z.
            ground.transform.localScale = new Vector3(60f, 1f, 60f);
            var renderer = ground.GetComponent<Renderer>();
            if (renderer != null && renderer.material != null)
            {
                renderer.material.color = new Color(0.35f, 0.35f, 0.4f);
                // Optional faint checker so you can judge scale
                int res = 64;
                var tex = new Texture2D(res, res);
                Color a = new Color(0.6f, 0.6f, 0.7f, 0.5f);
                Color b = new Color(0.35f, 0.35f, 0.4f, 1f);
                for (int y = 0; y < res; y++)
                    for (int x = 0; x < res; x++)
                    {
                        // Only column 0 and row 0 of each 64-pixel tile use the lighter colour, so
                        // the repeated texture draws a one-pixel grid line at every tile edge.
                        bool onLine = (x == 0 || y == 0);
                        tex.SetPixel(x, y, onLine ? a : b);
                    }
                tex.Apply();
                renderer.material.mainTexture = tex;
                // 600x600 unit plane with texture repeated 600x = 1 texture tile per meter
                renderer.material.mainTextureScale = new Vector2(600, 600);
            }
        }

        /// <summary>
        /// Clears every reference table and refills them from the game's managers. One `seen` set
        /// is shared by all categories, with monster and cart keys prefixed "M:" and "C:", so a
        /// prefab reached through several levels or lists is added only once.
        /// </summary>
        private void ScanResources()
        {
            roomRefs.Clear();
            roomTypeByName.Clear();
            valuableRefs.Clear();
            monsterRefs.Clear();
            cartRefs.Clear();
            prefabRefByName.Clear();

            var seen = new HashSet<string>();

            // Any exception escaping the inner steps ends the scan with a failure status. Lists
            // keep whatever was gathered before the throw, and `scanned` is still set by the
            // caller.
            try
            {
                if (RunManager.instance != null && RunManager.instance.levels != null)
                {
                    foreach (var level in RunManager.instance.levels)
                    {
                        if (level == null) continue;
                        TagLevelRefs(level);
                        // Each module list is tagged with its room category. Because the same
                        // `seen` set is passed, a room listed in two levels keeps the category
                        // from the first level visited.
                        AddModuleRefs(level.StartRooms, seen, roomRefs, "StartRoom");
                        AddModuleRefs(level.ModulesNormal1, seen, roomRefs, "Normal");
                        AddModuleRefs(level.ModulesNormal2, seen, roomRefs, "Normal");
                        AddModuleRefs(level.ModulesNormal3, seen, roomRefs, "Normal");
                        AddModuleRefs(level.ModulesPassage1, seen, roomRefs, "Passage");
                        AddModuleRefs(level.ModulesPassage2, seen, roomRefs, "Passage");
                        AddModuleRefs(level.ModulesPassage3, seen, roomRefs, "Passage");
                        AddModuleRefs(level.ModulesDeadEnd1, seen, roomRefs, "DeadEnd");
                        AddModuleRefs(level.ModulesDeadEnd2, seen, roomRefs, "DeadEnd");
                        AddModuleRefs(level.ModulesDeadEnd3, seen, roomRefs, "DeadEnd");
                        AddModuleRefs(level.ModulesExtraction1, seen, roomRefs, "Extraction");
                        AddModuleRefs(level.ModulesExtraction2, seen, roomRefs, "Extraction");
                        AddModuleRefs(level.ModulesExtraction3, seen, roomRefs, "Extraction");
                        AddModuleRefs(level.ModulesMega1, seen, roomRefs, "Mega");
                        AddModuleRefs(level.ModulesMega2, seen, roomRefs, "Mega");
                        AddModuleRefs(level.ModulesMega3, seen, roomRefs, "Mega");
                        AddModuleRefs(level.ModulesSpecial, seen, roomRefs, "Special");
                        // Valuables come from every size bucket of each level's valuable presets;
                        // null presets are skipped.
                        if (level.ValuablePresets != null)
                            foreach (var vp in level.ValuablePresets)
                            {
                                if (vp == null) continue;
                                AddValuableRefs(vp.tiny, seen, valuableRefs);
                                AddValuableRefs(vp.small, seen, valuableRefs);
                                AddValuableRefs(vp.medium, seen, valuableRefs);
                                AddValuableRefs(vp.big, seen, valuableRefs);
                                AddValuableRefs(vp.wide, seen, valuableRefs);
                                AddValuableRefs(vp.tall, seen, valuableRefs);
                                AddValuableRefs(vp.veryTall, seen, valuableRefs);
                            }
                    }
                }

                // Other loaded Level assets
                try
                {
                    // A second pass over every loaded Level asset adds start and normal rooms that
                    // RunManager's list lacks. Failures here are swallowed so the monster and cart
                    // steps still run.
                    foreach (var level in Resources.FindObjectsOfTypeAll<Level>())
                    {
                        if (level == null) continue;
                        TagLevelRefs(level);
                        AddModuleRefs(level.StartRooms, seen, roomRefs, "StartRoom");
                        AddModuleRefs(level.ModulesNormal1, seen, roomRefs, "Normal");
                        AddModuleRefs(level.ModulesNormal2, seen, roomRefs, "Normal");
                        AddModuleRefs(level.ModulesNormal3, seen, roomRefs, "Normal");
                    }
                }
                catch { }

                // Monster prefabs from EnemyDirector's difficulty lists
                if (EnemyDirector.instance != null)
                {
                    // Logs each difficulty list's count, with -1 for a list that is null.
                    REPOLevelEditorPlugin.Log.LogInfo(
                        $"diff1={EnemyDirector.instance.enemiesDifficulty1?.Count ?? -1} diff2={EnemyDirector.instance.enemiesDifficulty2?.Count ?? -1} diff3={EnemyDirector.instance.enemiesDifficulty3?.Count ?? -1}");
                    try
                    {
                        var lists = new List<List<EnemySetup>>();
                        if (EnemyDirector.instance.enemiesDifficulty1 != null) lists.Add(EnemyDirector.instance.enemiesDifficulty1);
                        if (EnemyDirector.instance.enemiesDifficulty2 != null) lists.Add(EnemyDirector.instance.enemiesDifficulty2);
                        if (EnemyDirector.instance.enemiesDifficulty3 != null) lists.Add(EnemyDirector.instance.enemiesDifficulty3);
                        foreach (var list in lists)
                            foreach (var setup in list)
                            {
                                if (setup == null || setup.spawnObjects == null) continue;
                                foreach (var pref in setup.spawnObjects)
                                {
                                    if (pref == null || !pref.IsValid()) continue;
                                    // Only valid refs are kept. The name map is keyed by
                                    // PrefabName, so the saved name resolves back to this ref when
                                    // loading.
                                    if (seen.Add("M:" + pref.PrefabName)) { monsterRefs.Add(pref); prefabRefByName[pref.PrefabName] = pref; }
                                }
                            }
                    }
                    catch (Exception ex)
                    {
                        REPOLevelEditorPlugin.Log.LogWarning("EnemyDirector scan failed: " + ex.Message);
                    }
                }

                if (roomRefs.Count == 0 && valuableRefs.Count == 0 && monsterRefs.Count == 0)
                {
                    REPOLevelEditorPlugin.Log.LogWarning("No refs from managers, falling back to Resources scan");
                    var modules = Resources.LoadAll<Module>("");
                    foreach (var m in modules)
                    {
                        if (m == null || m.gameObject == null) continue;
                        var r = new PrefabRef();
                    }
                }

                // Full hardcoded monster fallback so that every monster is placeable
                string[] hardcodedMonsters = new string[]
                {
                    "Enemy - Animal", "Enemy - Bang", "Enemy - Bang Director", "Enemy - Beamer", "Enemy - Birthday boy",
                    "Enemy - Bomb Thrower", "Enemy - Bowtie", "Enemy - Ceiling Eye", "Enemy - Duck", "Enemy - Elsa",
                    "Enemy - Floater", "Enemy - Gnome", "Enemy - Gnome Director", "Enemy - Head", "Enemy - Head Grabber",
                    "Enemy - Heart Hugger", "Enemy - Hidden", "Enemy - Hunter", "Enemy - Oogly", "Enemy - Robe",
                    "Enemy - Runner", "Enemy - Shadow", "Enemy - Slow Mouth", "Enemy - Slow Walker", "Enemy - Snatcher",
                    "Enemy - Spinny", "Enemy - Thin Man", "Enemy - Tick", "Enemy - Tick Heal Aura", "Enemy - Tricycle",
                    "Enemy - Tumbler", "Enemy - Upscream", "Enemy - Valuable Thrower", "Enemy - Virus",
                };
                // Names already found through EnemyDirector are skipped by the "M:" key. The rest
                // become name-only refs, so every listed monster appears in the palette even
                // without a difficulty list entry.
                foreach (var name in hardcodedMonsters)
                {
                    if (!seen.Add("M:" + name)) continue;
                    var r = CreateNameRef(name);
                    monsterRefs.Add(r);
                    prefabRefByName[name] = r;
                }

                // Carts loaded from their Resources paths
                string[] cartPaths = new string[]
                {
                    "Items/Item Cart Small", "Items/Item Cart Medium", "Items/Item Cart Cannon", "Items/Item Cart Laser"
                };
                // Each cart path is loaded directly. Paths that fail to load are skipped, and the
                // ref is keyed by the loaded object's name rather than its path.
                for (int ci = 0; ci < cartPaths.Length; ci++)
                {
                    GameObject go = null;
                    try { go = Resources.Load<GameObject>(cartPaths[ci]); } catch { }
                    if (go == null) continue;
                    string name = go.name;
                    if (!seen.Add("C:" + name)) continue;
                    var r = CreatePathRef(name, cartPaths[ci]);
                    cartRefs.Add(r);
                    prefabRefByName[name] = r;
                }

                // For example, 40 rooms, 120 valuables, 34 monsters and 4 carts yield "Scanned: 40
                // rooms, 120 valuables, 34 monsters, 4 carts."
                status = $"Scanned: {roomRefs.Count} rooms, {valuableRefs.Count} valuables, {monsterRefs.Count} monsters, {cartRefs.Count} carts.";
                REPOLevelEditorPlugin.Log.LogInfo(status);
            }
            catch (Exception ex)
            {
                status = "Scan failed: " + ex.Message;
                REPOLevelEditorPlugin.Log.LogError(ex);
            }
        }

        /// <summary>
        /// Renames the running level to "Custom Level" and borrows the loading graphics of the
        /// vanilla level that owns one of the placed rooms. It returns early when the data, the
        /// current level, a candidate name or a matching level is missing.
        /// </summary>
        private void ApplyCustomLevelPresentation(LevelData data)
        {
            if (data == null || data.objects == null) return;

            var currentLevel = LevelGenerator.Instance != null ? LevelGenerator.Instance.Level : null;
            if (currentLevel == null && RunManager.instance != null)
            {
                currentLevel = RunManager.instance.levelCurrent;
            }
            if (currentLevel == null) return;

            currentLevel.NarrativeName = "Custom Level";
            // RunManager's current level is renamed as well when it is a different object from the
            // generator's level.
            if (RunManager.instance != null && RunManager.instance.levelCurrent != null && RunManager.instance.levelCurrent != currentLevel)
            {
                RunManager.instance.levelCurrent.NarrativeName = "Custom Level";
            }

            string candidate = null;
            // The candidate is the first saved object whose prefab name appears in prefabLevel.
            // With objects [valuable, roomA], roomA is chosen when only roomA is in that map; when
            // none are, the first object's name is used.
            foreach (var obj in data.objects)
            {
                if (obj != null && !string.IsNullOrEmpty(obj.prefabName) && prefabLevel.ContainsKey(obj.prefabName))
                {
                    candidate = obj.prefabName;
                    break;
                }
            }
            if (string.IsNullOrEmpty(candidate) && data.objects.Count > 0)
            {
                candidate = data.objects[0].prefabName;
            }
            if (string.IsNullOrEmpty(candidate)) return;

            // Find matching vanilla level by searching its candidate lists
            Level matchedLevel = null;
            // The first level in RunManager's list whose module lists contain the candidate wins.
            // Valuables, monsters and carts never match, because only room lists are searched.
            if (RunManager.instance != null && RunManager.instance.levels != null)
            {
                foreach (var level in RunManager.instance.levels)
                {
                    if (level == null) continue;
                    if (LevelContainsPrefab(level, candidate))
                    {
                        matchedLevel = level;
                        break;
                    }
                }
            }
            if (matchedLevel == null) return;

            // Copy the splash screen loading graphics from the vanilla level
            currentLevel.LoadingGraphic01 = matchedLevel.LoadingGraphic01;
            currentLevel.LoadingGraphic02 = matchedLevel.LoadingGraphic02;
            currentLevel.LoadingGraphic03 = matchedLevel.LoadingGraphic03;
        }

        /// <summary>
        /// Scans all seventeen room lists with an exact, case-sensitive name comparison, skipping
        /// null lists and entries.
        /// </summary>
        private bool LevelContainsPrefab(Level level, string name)
        {
            if (level == null) return false;
            var lists = new List<List<PrefabRef>>
            {
                level.StartRooms,
                level.ModulesNormal1, level.ModulesNormal2, level.ModulesNormal3,
                level.ModulesPassage1, level.ModulesPassage2, level.ModulesPassage3,
                level.ModulesDeadEnd1, level.ModulesDeadEnd2, level.ModulesDeadEnd3,
                level.ModulesExtraction1, level.ModulesExtraction2, level.ModulesExtraction3,
                level.ModulesMega1, level.ModulesMega2, level.ModulesMega3,
                level.ModulesSpecial
            };
            foreach (var list in lists)
            {
                if (list == null) continue;
                foreach (var pref in list)
                {
                    if (pref != null && pref.PrefabName == name) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Replaces the generated level with the selected custom level once per generation, and
        /// does nothing while the editor is active.
        /// </summary>
        private IEnumerator PlayLevelRoutine()
        {
            // The flag is set before the first yield, so the scene-load trigger and the watcher
            // cannot both get past this point for the same generation.
            if (appliedForThisGeneration) yield break;
            appliedForThisGeneration = true;

            string file = REPOLevelEditorPlugin.SelectedRepoLevel;
            if (string.IsNullOrEmpty(file)) yield break;

            // If we're in a photon room, take over the level selected in the room's properties.
            try
            {
                if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey("repo_level"))
                {
                    // A level named in the room's properties replaces the plugin's selection. Only
                    // the file name part is kept, so a path sent by another client cannot point
                    // elsewhere on this disk.
                    REPOLevelEditorPlugin.SetSelectedRepoLevel(Path.GetFileName(PhotonNetwork.CurrentRoom.CustomProperties["repo_level"] as string));
                    file = REPOLevelEditorPlugin.SelectedRepoLevel ?? "";
                }
            }
            catch { }

            // Wait for the game to generate its default level first, we need a LevelGenerator to do anything.
            float timeout = 60f;
            // The timeout is decremented by scaled frame time, so it gives about 60 seconds at
            // normal time scale.
            while (timeout > 0 && (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated))
            {
                timeout -= Time.deltaTime;
                yield return null;
            }
            if (LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
            {
                REPOLevelEditorPlugin.Log.LogWarning("LevelGenerator not ready/generated.");
                yield break;
            }
            // If the editor was entered during the wait, the gameplay scene is being torn down, so
            // nothing is spawned.
            if (Active) yield break;

            string json = null;
            try
            {
                // Level JSON stored in the room takes precedence over the local file, so clients
                // that read it all build from the same data.
                if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey("repo_data"))
                {
                    string roomData = PhotonNetwork.CurrentRoom.CustomProperties["repo_data"] as string;
                    if (!string.IsNullOrEmpty(roomData))
                    {
                        json = roomData;
                    }
                }
            }
            catch { }

            if (string.IsNullOrEmpty(json))
            {
                // The selection is tried first relative to the levels directory, then as given.
                // For example, "a.json" becomes the levels directory plus "a.json", and the bare
                // "a.json" is used only if that file is missing but the bare one exists.
                string path = Path.Combine(REPOLevelEditorPlugin.GetLevelsDirectory(), file);
                if (!File.Exists(path) && File.Exists(file))
                {
                    path = file;
                }

                if (!File.Exists(path))
                {
                    REPOLevelEditorPlugin.Log.LogWarning("File not found: " + path);
                    yield break;
                }

                json = File.ReadAllText(path);
            }
            var data = RepoSerializer.Deserialize(json);
            // Unparsable or empty data stops here, before anything is cleared, so the generated
            // level stays playable.
            if (data == null || data.objects == null || data.objects.Count == 0) yield break;

            ApplyCustomLevelPresentation(data);

            // Destroy is deferred to the end of the frame, so waiting one frame removes the old
            // rooms and enemies before new ones are instantiated.
            ClearGeneratedLevel();
            yield return null;

            var newModules = SpawnSavedObjects(data);
            // Connections are built from the spawned modules, and path points are rebuilt
            // afterwards from the new layout.
            SetupModuleConnections(newModules);

            RebuildLevelPathPoints();
            REPOLevelEditorPlugin.Log.LogInfo($"Loaded custom level: {file} ({data.objects.Count} objects, {newModules.Count} modules)");
        }

        /// <summary>
        /// Relies on LevelGenerator.Instance being non-null, which the caller has checked. It
        /// destroys every child of the level and enemy parents, then empties the path point list
        /// and drops the truck reference.
        /// </summary>
        private void ClearGeneratedLevel()
        {
            var lg = LevelGenerator.Instance;
            var lvlParent = lg.LevelParent != null ? lg.LevelParent.transform : null;
            if (lvlParent != null)
            {
                // Children are visited by index from the last down to zero, so each is reached
                // exactly once.
                for (int i = lvlParent.childCount - 1; i >= 0; i--)
                {
                    var c = lvlParent.GetChild(i);
                    if (c != null) Object.Destroy(c.gameObject);
                }
            }

            if (lg.EnemyParent != null)
            {
                var enemyTr = lg.EnemyParent.transform;
                for (int i = enemyTr.childCount - 1; i >= 0; i--)
                {
                    var c = enemyTr.GetChild(i);
                    if (c != null) Object.Destroy(c.gameObject);
                }
            }

            try
            {
                if (lg.LevelPathPoints != null) lg.LevelPathPoints.Clear();
                lg.LevelPathTruck = null;
            }
            catch { }
        }

        /// <summary>
        /// Instantiates each saved object at its stored position, Euler rotation and scale, and
        /// returns the Module components found so the caller can connect them. Objects with no
        /// resolvable prefab are logged and skipped.
        /// </summary>
        private List<Module> SpawnSavedObjects(LevelData data)
        {
            var newModules = new List<Module>();
            var lg = LevelGenerator.Instance;
            var lvlParentInstance = lg.LevelParent != null ? lg.LevelParent.transform : null;

            var prefabLookup = BuildPrefabMap();

            foreach (var it in data.objects)
            {
                if (it == null) continue;

                var pos = new Vector3(it.px, it.py, it.pz);
                var rot = Quaternion.Euler(it.rx, it.ry, it.rz);
                var scale = new Vector3(it.sx, it.sy, it.sz);

                // The reserved name "__SpawnPoint__" is not a prefab; it becomes a bare object
                // carrying a SpawnPoint component.
                if (it.prefabName == "__SpawnPoint__")
                {
                    var spawn = new GameObject("SpawnPoint");
                    spawn.AddComponent<SpawnPoint>();
                    if (lvlParentInstance != null) spawn.transform.SetParent(lvlParentInstance, true);
                    spawn.transform.position = pos;
                    spawn.transform.rotation = rot;
                    spawn.transform.localScale = scale;
                    continue;
                }

                GameObject source = null;
                // The scanned prefab map is consulted first. A Resources path lookup under the
                // saved name is the fallback.
                if (prefabLookup.TryGetValue(it.prefabName, out var pr) && pr != null)
                {
                    source = pr.Prefab;
                }
                if (source == null)
                {
                    source = Resources.Load<GameObject>(it.prefabName);
                }

                if (source == null)
                {
                    REPOLevelEditorPlugin.Log.LogWarning("Missing prefab: " + it.prefabName);
                    continue;
                }

                var go = Object.Instantiate(source, pos, rot);
                // Naming the clone after the saved key rather than the source asset keeps it
                // traceable to the saved entry.
                go.name = it.prefabName + "(Clone)";
                if (lvlParentInstance != null) go.transform.SetParent(lvlParentInstance, true);
                // Scale is applied after parenting, so the saved value is relative to the level
                // parent.
                go.transform.localScale = scale;

                var mod = go.GetComponent<Module>();
                // Only a Module on the root object is collected; modules on child objects are not
                // added to the returned list.
                if (mod != null) newModules.Add(mod);
            }

            return newModules;
        }
    }
}
