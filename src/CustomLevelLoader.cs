/*
 * Turns a saved level file into a running level by hooking the game's level generator through
 * Harmony patches. The host reads the file from the levels folder, or from chunks shared in the
 * Photon room properties. It then builds a LevelPlan that snaps room modules onto a grid relative
 * to the start room and feeds that plan into the generator: the saved start room replaces the
 * procedural one, the grid and each tile's module are overwritten, saved props, valuables and
 * spawn markers are spawned, and the valuable director is told to use the saved valuables. The
 * plan is tied to one LevelGenerator instance through planGenerator, and every generator patch
 * checks that reference before acting, so a new generator means a new plan. An optional prompt
 * lets the host choose a custom or regular level at level start, announced by voice or chat, while
 * a ticker keeps a fixed name on the loading screen. A compact token codec and a generated offline
 * HTML page handle the level file format.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace REPOLevelEditor;

/// <summary>
/// All state is static and shared by the patches below; a new level is recognised by a new
/// LevelGenerator reference rather than by an explicit reset call.
/// </summary>
internal static class CustomLevelLoader
{
    /// <summary>
    /// Edge length of one grid tile in world units; BuildPlan divides start-relative x and z by it,
    /// so a module saved 30 units to the right of the start room lands two columns over.
    /// </summary>
    internal const float ModuleSize = 15f;
    /// <summary>
    /// Half a tile, subtracted from z because the first grid row sits in front of the start room: z
    /// = 22.5 gives (22.5 - 7.5) / 15 = row 1, and z = 7.5 gives row 0.
    /// </summary>
    internal const float ModuleHalf = 7.5f;
    /// <summary>
    /// Binding flags for the reflected ModuleSpawn fields and for CreatePathRef, covering both
    /// public and non-public instance members.
    /// </summary>
    private const BindingFlags AnyInstance = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    /// <summary>
    /// Parsed level data keyed by the file name as passed in, not the full path; a name that only
    /// resolved through the room's shared data is cached under that name too. Invalidate removes
    /// entries.
    /// </summary>
    private static readonly Dictionary<string, LevelData> dataCache = new Dictionary<string, LevelData>();
    /// <summary>
    /// Environment Level per file name, null included when none was found, so a failed lookup is
    /// not repeated until Invalidate.
    /// </summary>
    private static readonly Dictionary<string, Level> sourceCache = new Dictionary<string, Level>();
    /// <summary>
    /// Prefab reference per prefab name, filled once by EnsureDatabase where the first registration
    /// of a name wins; the codec's codebook is built from these keys.
    /// </summary>
    private static readonly Dictionary<string, PrefabRef> prefabCache = new Dictionary<string, PrefabRef>();
    /// <summary>
    /// Level that first registered each prefab name; GetSourceLevel uses it to pick the environment
    /// for a file.
    /// </summary>
    private static readonly Dictionary<string, Level> prefabLevel = new Dictionary<string, Level>();
    /// <summary>
    /// Module type per room prefab name. A name that is in prefabCache but not here is treated as a
    /// free prop by BuildPlan.
    /// </summary>
    private static readonly Dictionary<string, Module.Type> moduleType = new Dictionary<string, Module.Type>();
    /// <summary>
    /// Names taken from Level.StartRooms lists; BuildPlan and GetSourceLevel look here first when
    /// searching a file for its start room.
    /// </summary>
    private static readonly HashSet<string> startRoomNames = new HashSet<string>();

    /// <summary>
    /// Set at the start of EnsureDatabase, so the scan of levels runs only once per session even if
    /// it found nothing.
    /// </summary>
    private static bool databaseBuilt;
    /// <summary>
    /// Plan for the generator held in planGenerator; null while no custom level applies, which
    /// makes every generator patch leave vanilla generation alone.
    /// </summary>
    private static CustomLevelLoader.LevelPlan activePlan;
    /// <summary>
    /// Generator the current activePlan was built for. EnsurePlan rebuilds only when a different
    /// generator arrives, so setting this with a null plan marks a generator as deliberately
    /// regular.
    /// </summary>
    private static LevelGenerator planGenerator;
    /// <summary>
    /// Generator whose grid was already replaced, so ModuleGenerationPatch applies the grid and
    /// spawns props at most once per generator.
    /// </summary>
    private static LevelGenerator gridAppliedGenerator;
    /// <summary>
    /// Generator for which the level choice prompt was already shown, so ShouldPrompt answers false
    /// on a second StartRoomGeneration call for the same generator.
    /// </summary>
    private static LevelGenerator promptedGenerator;
    /// <summary>
    /// Level that RunManager chose before the custom environment was swapped in; PromptStartRoom
    /// restores it when the host picks a regular level.
    /// </summary>
    private static Level lastVanillaLevel;

    /// <summary>
    /// LoadingUI instance that the override state below belongs to; a new instance resets that
    /// state in RefreshLoadingText.
    /// </summary>
    private static LoadingUI loadingUiInstance;
    /// <summary>
    /// True while the level name label shows the fixed custom name and the remembered original is
    /// waiting to be put back.
    /// </summary>
    private static bool loadingTextOverridden;
    /// <summary>
    /// Last level name seen on the label other than the custom name; it is restored once the custom
    /// level is no longer wanted.
    /// </summary>
    private static string loadingOriginalText;
    /// <summary>
    /// Ticker found or created by EnsureLoadingTicker, kept for the session.
    /// </summary>
    private static LoadingTextTicker loadingTickerInstance;

    /// <summary>
    /// Generator field holding the tile grid, found by name or else by its Tile[,] type; ApplyGrid
    /// and BlockObjectsPatch skip their grid work when it is null.
    /// </summary>
    private static readonly FieldInfo LevelGridField = CustomLevelLoader.FindLevelGridField();
    /// <summary>
    /// Field holding the mega tile list, which ApplyGrid replaces with an empty list; found by name
    /// or by its List&lt;MegaTile&gt; type.
    /// </summary>
    private static readonly FieldInfo MegaTilesField = CustomLevelLoader.FindMegaTilesField();
    /// <summary>
    /// Flag that SetWaiting raises while the replacement start room coroutines run and clears when
    /// they end.
    /// </summary>
    private static readonly FieldInfo WaitingField = typeof(LevelGenerator).GetField("waitingForSubCoroutine", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
    /// <summary>
    /// Nested type describing one planned module spawn; PlanModulePatch edits instances of it.
    /// </summary>
    private static readonly Type ModuleSpawnType = CustomLevelLoader.FindModuleSpawnType();
    /// <summary>
    /// The generator's list of planned module spawns, searched by PlanModulePatch.
    /// </summary>
    private static readonly FieldInfo ModuleSpawnsField = CustomLevelLoader.FindModuleSpawnsField(CustomLevelLoader.ModuleSpawnType);
    /// <summary>
    /// Current dollar value of a valuable, read after DollarValueSetLogic to total up the saved
    /// valuables.
    /// </summary>
    private static readonly FieldInfo DollarCurrentField = typeof(ValuableObject).GetField("dollarValueCurrent", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
    /// <summary>
    /// Avatar's voice chat field, tried before falling back to component lookups.
    /// </summary>
    private static readonly FieldInfo VoiceChatField = typeof(PlayerAvatar).GetField("voiceChat", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
    /// <summary>
    /// Voice chat's recorder field; AnnounceRoutine and VoiceTransmitPatch set the recorder's
    /// properties by reflection.
    /// </summary>
    private static readonly FieldInfo RecorderField = typeof(PlayerVoiceChat).GetField("recorder", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
    /// <summary>
    /// Fields of the ModuleSpawn type that PlanModulePatch reads (x, y) and overwrites (prefab,
    /// rotation); all four are null when the type itself could not be found.
    /// </summary>
    private static readonly FieldInfo SpawnPrefabField = ModuleSpawnType == null ? null : ModuleSpawnType.GetField("prefab", AnyInstance);
    private static readonly FieldInfo SpawnRotationField = ModuleSpawnType == null ? null : ModuleSpawnType.GetField("rotation", AnyInstance);
    private static readonly FieldInfo SpawnXField = ModuleSpawnType == null ? null : ModuleSpawnType.GetField("x", AnyInstance);
    private static readonly FieldInfo SpawnYField = ModuleSpawnType == null ? null : ModuleSpawnType.GetField("y", AnyInstance);

    /// <summary>
    /// True when the grid field, the spawn list field and the spawn type all resolved; MegaTiles
    /// and the individual spawn fields are not part of this check.
    /// </summary>
    internal static bool CoreReflectionResolved
    {
        get { return LevelGridField != null && ModuleSpawnsField != null && ModuleSpawnType != null; }
    }

    /// <summary>
    /// Looks the field up by its usual name first, otherwise returns the first instance field whose
    /// type is exactly LevelGenerator.Tile[,], or null.
    /// </summary>
    private static FieldInfo FindLevelGridField()
    {
        FieldInfo field = typeof(LevelGenerator).GetField("LevelGrid", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        if (field != null)
        {
            return field;
        }
        FieldInfo[] fields = typeof(LevelGenerator).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        for (int i = 0; i < fields.Length; i++)
        {
            if (fields[i].FieldType == typeof(LevelGenerator.Tile[,]))
            {
                return fields[i];
            }
        }
        return null;
    }

    /// <summary>
    /// Same name-then-type search as FindLevelGridField, matching
    /// List&lt;LevelGenerator.MegaTile&gt;.
    /// </summary>
    private static FieldInfo FindMegaTilesField()
    {
        FieldInfo field = typeof(LevelGenerator).GetField("MegaTiles", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        if (field != null)
        {
            return field;
        }
        FieldInfo[] fields = typeof(LevelGenerator).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        for (int i = 0; i < fields.Length; i++)
        {
            if (fields[i].FieldType == typeof(List<LevelGenerator.MegaTile>))
            {
                return fields[i];
            }
        }
        return null;
    }

    /// <summary>
    /// Tries the non-public nested type by name, then accepts the first nested type that has
    /// prefab, x and rotation fields; y is not part of the match, so SpawnYField can still end up
    /// null.
    /// </summary>
    private static Type FindModuleSpawnType()
    {
        Type nested = typeof(LevelGenerator).GetNestedType("ModuleSpawn", BindingFlags.NonPublic);
        if (nested != null)
        {
            return nested;
        }
        Type[] nestedTypes = typeof(LevelGenerator).GetNestedTypes(BindingFlags.NonPublic | BindingFlags.Public);
        for (int i = 0; i < nestedTypes.Length; i++)
        {
            Type t = nestedTypes[i];
            if (t.GetField("prefab", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) != null
                && t.GetField("x", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) != null
                && t.GetField("rotation", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) != null)
            {
                return t;
            }
        }
        return null;
    }

    /// <summary>
    /// By name first; otherwise builds List&lt;spawnType&gt; and returns the field of exactly that
    /// type. Without a spawn type only the name lookup can succeed.
    /// </summary>
    private static FieldInfo FindModuleSpawnsField(Type spawnType)
    {
        FieldInfo field = typeof(LevelGenerator).GetField("moduleSpawns", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        if (field != null)
        {
            return field;
        }
        if (spawnType == null)
        {
            return null;
        }
        Type listType = typeof(List<>).MakeGenericType(new Type[] { spawnType });
        FieldInfo[] fields = typeof(LevelGenerator).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        for (int i = 0; i < fields.Length; i++)
        {
            if (fields[i].FieldType == listType)
            {
                return fields[i];
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the voice chat's recorder through reflection, or null for a null voice chat, a
    /// missing field or any exception.
    /// </summary>
    private static object GetRecorderObj(object playerVoiceChat)
    {
        if (playerVoiceChat == null)
        {
            return null;
        }
        try
        {
            return RecorderField == null ? null : RecorderField.GetValue(playerVoiceChat);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Prefers the reflected voiceChat field and falls back to a PlayerVoiceChat component on the
    /// same object; any exception yields null.
    /// </summary>
    private static object GetPlayerVoiceChat(PlayerAvatar pa)
    {
        if (pa == null)
        {
            return null;
        }
        try
        {
            object value = VoiceChatField == null ? null : VoiceChatField.GetValue(pa);
            if (value != null)
            {
                return value;
            }
        }
        catch
        {
        }
        try
        {
            return pa.GetComponent<PlayerVoiceChat>();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Three lookups in turn: the reflected voice chat's ttsVoice, the component's ttsVoice, then
    /// any TTSVoice among the children including inactive ones. Used both for the local
    /// announcement and for speaking an announcement received from another player.
    /// </summary>
    private static TTSVoice GetTtsVoice(PlayerAvatar pa)
    {
        if (pa == null)
        {
            return null;
        }
        try
        {
            PlayerVoiceChat vc = VoiceChatField == null ? null : VoiceChatField.GetValue(pa) as PlayerVoiceChat;
            if (vc != null && vc.ttsVoice != null)
            {
                return vc.ttsVoice;
            }
        }
        catch
        {
        }
        try
        {
            PlayerVoiceChat vc2 = pa.GetComponent<PlayerVoiceChat>();
            if (vc2 != null && vc2.ttsVoice != null)
            {
                return vc2.ttsVoice;
            }
            return pa.GetComponentInChildren<TTSVoice>(true);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Packs a grid coordinate into one dictionary key, gx in the high 32 bits and gy as unsigned
    /// in the low 32. For gx = 2, gy = 3 the key is 0x0000000200000003; BuildPlan unpacks gx with
    /// an arithmetic shift and gy with a mask, which round-trips negative gx and non-negative gy.
    /// </summary>
    private static long TileKey(int gx, int gy)
    {
        return ((long)gx << 32) | (uint)gy;
    }

    /// <summary>
    /// The host's local selection wins; otherwise the file name in the room's repo_level property
    /// is used. Returns null when neither is set or reading the room fails.
    /// </summary>
    internal static string EffectiveFile()
    {
        if (!string.IsNullOrEmpty(REPOLevelEditorPlugin.SelectedRepoLevel))
        {
            return REPOLevelEditorPlugin.SelectedRepoLevel;
        }
        try
        {
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey("repo_level"))
            {
                string propFile = PhotonNetwork.CurrentRoom.CustomProperties["repo_level"] as string;
                if (!string.IsNullOrEmpty(propFile))
                {
                    return propFile;
                }
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// A null or empty name drops every cached file; otherwise only that file's parsed data and
    /// environment entry. The prefab database, the codec and any active plan are left as they are.
    /// </summary>
    internal static void Invalidate(string file)
    {
        if (string.IsNullOrEmpty(file))
        {
            dataCache.Clear();
            sourceCache.Clear();
            return;
        }
        dataCache.Remove(file);
        sourceCache.Remove(file);
    }

    /// <summary>
    /// A custom level only applies during a regular level run, never in the arena.
    /// </summary>
    private static bool IsCustomRunActive()
    {
        if (!SemiFunc.RunIsLevel())
        {
            return false;
        }
        if (RunManager.instance != null && SemiFunc.IsLevelArena(RunManager.instance.levelCurrent))
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Only the master client or a singleplayer game builds and applies plans.
    /// </summary>
    private static bool IsMasterForPlan()
    {
        return SemiFunc.IsMasterClientOrSingleplayer();
    }

    // Clients read the host's room flag; the host checks its own active plan.
    private static bool IsCustomActiveForLoading()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            return GetRoomPropString("repo_custom_active") == "1";
        }
        LevelGenerator lg = LevelGenerator.Instance;
        // On the host this is true only when the plan belongs to the live generator, so a plan
        // left over from an earlier level does not count.
        return lg != null && activePlan != null && ReferenceEquals(planGenerator, lg);
    }

    // Raises the view id limit in multiplayer when the plan is estimated to need many views.
    private static void EnsureViewIdPool(LevelPlan plan)
    {
        try
        {
            if (plan == null)
            {
                return;
            }
            if (!SemiFunc.IsMultiplayer())
            {
                return;
            }
            // Base estimate of 400 views; each module adds 4 and each prop 3.
            int estimate = 400;
            foreach (ModuleEntry entry in plan.byTile.Values)
            {
                estimate += 4;
            }
            foreach (PropEntry prop in plan.props)
            {
                estimate += 3;
            }
            // Counts each pair of neighbouring tiles once by looking only at the tile to the right
            // and the tile in front of each module.
            int adjacentPairs = 0;
            foreach (ModuleEntry a in plan.byTile.Values)
            {
                if (plan.byTile.ContainsKey(TileKey(a.gx + 1, a.gy)))
                {
                    adjacentPairs++;
                }
                if (plan.byTile.ContainsKey(TileKey(a.gx, a.gy + 1)))
                {
                    adjacentPairs++;
                }
            }
            // Example: 60 modules, 80 props, 100 neighbouring pairs and 4 spawn points give 400 +
            // 240 + 240 + 200 + 120 + 4 = 1204, above 900, so the limit is raised; 10 modules, 5
            // props, 12 pairs and 2 spawns give 400 + 40 + 15 + 24 + 20 + 2 = 501 and change
            // nothing.
            estimate += adjacentPairs * 2 + plan.byTile.Count * 2 + plan.spawns.Count;
            if (estimate > 900)
            {
                REPOLevelEditorPlugin.SetMaxViewIds(10000, "master hosting big custom level, est " + estimate + " views");
            }
        }
        catch (Exception e)
        {
            REPOLevelEditorPlugin.Log.LogWarning("ViewId pool estimate failed: " + e.Message);
        }
    }

    /// <summary>
    /// Reads a string room property; null outside a room, when the key is absent, when the value is
    /// not a string, or on any exception.
    /// </summary>
    private static string GetRoomPropString(string key)
    {
        try
        {
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey(key))
            {
                return PhotonNetwork.CurrentRoom.CustomProperties[key] as string;
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Publishes whether the host runs a custom level, as "1" or "0", which clients read in
    /// IsCustomActiveForLoading; ignored on clients and outside a room.
    /// </summary>
    private static void SetCustomActiveProp(bool on)
    {
        try
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }
            if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom == null)
            {
                return;
            }
            ExitGames.Client.Photon.Hashtable props = new ExitGames.Client.Photon.Hashtable();
            props["repo_custom_active"] = on ? "1" : "0";
            PhotonNetwork.CurrentRoom.SetCustomProperties(props, null, null);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Called from the loading animation hook and four times a second by the ticker, so it tracks
    /// state between calls instead of writing blindly. It remembers the real level name, swaps in
    /// the fixed custom name while a custom level is active, and puts the remembered name back
    /// afterwards.
    /// </summary>
    private static void RefreshLoadingText()
    {
        try
        {
            LoadingUI ui = LoadingUI.instance;
            if (ui == null || ui.levelNameText == null)
            {
                return;
            }
            // A new LoadingUI means the remembered name belongs to an old screen, so the tracking
            // is reset.
            if (!ReferenceEquals(ui, loadingUiInstance))
            {
                loadingUiInstance = ui;
                loadingTextOverridden = false;
                loadingOriginalText = null;
            }
            // Same run test as IsCustomRunActive, combined with the host plan or the client room
            // flag.
            bool wantCustom = SemiFunc.RunIsLevel()
                && !(RunManager.instance != null && SemiFunc.IsLevelArena(RunManager.instance.levelCurrent))
                && IsCustomActiveForLoading();
            string current = ui.levelNameText.text;
            // Any text other than the custom name that differs from the remembered one is a fresh
            // level name, so it becomes the new original and the override counts as undone.
            if (current != "Custom Level" && current != loadingOriginalText)
            {
                loadingOriginalText = current;
                loadingTextOverridden = false;
            }
            if (wantCustom)
            {
                // The label already shows the custom name, so only the flag is brought back in
                // line.
                if (current == "Custom Level")
                {
                    loadingTextOverridden = true;
                    return;
                }
                // An empty label is left alone, so an empty name is never remembered as the
                // original.
                if (string.IsNullOrEmpty(current))
                {
                    return;
                }
                if (!loadingTextOverridden)
                {
                    loadingOriginalText = current;
                    loadingTextOverridden = true;
                }
                ui.levelNameText.text = "Custom Level";
            }
            else if (loadingTextOverridden)
            {
                // Restores the remembered name only if one was captured; the flag is cleared
                // either way so the next custom level starts fresh.
                if (!string.IsNullOrEmpty(loadingOriginalText))
                {
                    ui.levelNameText.text = loadingOriginalText;
                }
                loadingTextOverridden = false;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Reuses a ticker already in the scene, otherwise adds one to the persistent manager object,
    /// creating that object with DontDestroyOnLoad if needed; the same object also hosts the
    /// prompt.
    /// </summary>
    private static void EnsureLoadingTicker()
    {
        if (loadingTickerInstance != null)
        {
            return;
        }
        try
        {
            loadingTickerInstance = UnityEngine.Object.FindObjectOfType<LoadingTextTicker>();
        }
        catch
        {
        }
        if (loadingTickerInstance != null)
        {
            return;
        }
        GameObject go = GameObject.Find("REPOLevelEditorManager");
        if (go == null)
        {
            go = new GameObject("REPOLevelEditorManager");
            UnityEngine.Object.DontDestroyOnLoad(go);
        }
        loadingTickerInstance = go.AddComponent<LoadingTextTicker>();
    }

    /// <summary>
    /// Returns the cached plan when the generator is the one it was built for, even when that
    /// cached plan is null. A new generator clears the grid marker and the valuable totals, then
    /// builds a plan from EffectiveFile; a build exception is logged and leaves the plan null, so
    /// the level falls back to procedural generation.
    /// </summary>
    private static LevelPlan EnsurePlan(LevelGenerator lg)
    {
        if (lg == null)
        {
            return null;
        }
        if (ReferenceEquals(planGenerator, lg))
        {
            return activePlan;
        }
        planGenerator = lg;
        gridAppliedGenerator = null;
        activePlan = null;
        pendingValuableTarget = 0;
        pendingTotalCurrent = 0f;
        try
        {
            activePlan = BuildPlan(CustomLevelLoader.EffectiveFile());
        }
        catch (Exception e)
        {
            REPOLevelEditorPlugin.Log.LogError("Custom level plan build failed: " + e);
            activePlan = null;
        }
        return activePlan;
    }

    /// <summary>
    /// Reads the level data, finds the start room and expresses every other object relative to it.
    /// Offsets are rotated by the inverse of the start room's yaw, so the start room ends up at the
    /// origin facing yaw 0, which is where CustomStartRoom spawns it. Room modules snap to grid
    /// tiles, other known prefabs become props and spawn point markers become spawn entries.
    /// Returns null, with a warning, when the file, its start room or every room module is missing.
    /// </summary>
    private static LevelPlan BuildPlan(string file)
    {
        if (string.IsNullOrEmpty(file))
        {
            return null;
        }
        LevelData data = GetData(file);
        if (data == null || data.objects == null || data.objects.Count == 0)
        {
            REPOLevelEditorPlugin.Log.LogWarning("Custom level: no objects in " + file);
            return null;
        }
        // The start room search and the module and prop lookups all need the prefab database.
        EnsureDatabase();

        // The first object whose name is a registered start room becomes the anchor; the loop
        // stops there.
        PlacedObjectData startRoom = null;
        for (int i = 0; i < data.objects.Count; i++)
        {
            PlacedObjectData po = data.objects[i];
            if (po != null && startRoomNames.Contains(po.prefabName))
            {
                startRoom = po;
                break;
            }
        }
        if (startRoom == null)
        {
            // Fallback: any module registered with the start room type.
            for (int i = 0; i < data.objects.Count; i++)
            {
                PlacedObjectData po = data.objects[i];
                Module.Type type;
                if (po != null && moduleType.TryGetValue(po.prefabName, out type) && type == Module.Type.StartRoom)
                {
                    startRoom = po;
                    break;
                }
            }
        }
        if (startRoom == null)
        {
            REPOLevelEditorPlugin.Log.LogWarning("Custom level: no start room found in " + file);
            return null;
        }
        PrefabRef startPrefab;
        // A start room name with no usable prefab reference cannot be spawned, so the whole plan
        // is abandoned.
        if (!prefabCache.TryGetValue(startRoom.prefabName, out startPrefab) || startPrefab == null)
        {
            REPOLevelEditorPlugin.Log.LogWarning("Custom level: start room prefab not found: " + startRoom.prefabName);
            return null;
        }

        Vector3 startPos = new Vector3(startRoom.px, startRoom.py, startRoom.pz);
        // Inverse of the start room's yaw; multiplying an offset by it turns world-space offsets
        // into start-room space. Only yaw is undone, so any pitch or roll saved on the start room
        // is ignored.
        Quaternion startInv = Quaternion.Euler(0f, -startRoom.ry, 0f);
        // Module yaws are stored relative to this, so a module saved at 180 in a level whose start
        // room faces 90 gets 90.
        float startYaw = startRoom.ry;

        LevelPlan plan = new LevelPlan();
        plan.startPrefab = startPrefab;

        // Column bounds start at 0, so the start room's own column always lies inside the grid;
        // only the forward extent is tracked for rows because negative rows are dropped.
        int minX = 0;
        int maxX = 0;
        int maxY = 0;
        bool any = false;
        for (int i = 0; i < data.objects.Count; i++)
        {
            PlacedObjectData po = data.objects[i];
            if (po == null)
            {
                continue;
            }
            // Skips the anchor itself and spawn point markers, which get their own pass.
            if (object.ReferenceEquals(po, startRoom) || po.prefabName == "__SpawnPoint__")
            {
                continue;
            }
            Module.Type type;
            // Only names registered as room modules get grid tiles; props fall through to the next
            // pass, and further start rooms are not placed as modules.
            if (!moduleType.TryGetValue(po.prefabName, out type) || type == Module.Type.StartRoom)
            {
                continue;
            }
            PrefabRef pref;
            if (!prefabCache.TryGetValue(po.prefabName, out pref) || pref == null)
            {
                continue;
            }
            // Offset from the start room in its own frame. Example: start room at x = 10 facing 0
            // and a module at x = -5 give rel.x = -15, so gx = -1, one column to the left.
            Vector3 rel = startInv * new Vector3(po.px - startPos.x, po.py - startPos.y, po.pz - startPos.z);
            int gx = Mathf.RoundToInt(rel.x / ModuleSize);
            // Grid rows start half a module ahead of the start room on z.
            int gy = Mathf.RoundToInt((rel.z - ModuleHalf) / ModuleSize);
            // Rows behind the first row do not exist in the grid: rel.z = -7.5 gives (-15) / 15 =
            // row -1, and the module is dropped.
            if (gy < 0)
            {
                REPOLevelEditorPlugin.Log.LogWarning("Custom level: module " + po.prefabName + " is behind the start room and cannot be placed; skipping.");
                continue;
            }
            if (type == Module.Type.Mega)
            {
                // Mega room footprints are not reproduced; the tile is planned as a normal module.
                REPOLevelEditorPlugin.Log.LogWarning("Custom level: mega module " + po.prefabName + " will be placed as a single tile (mega rooms are approximated).");
            }
            ModuleEntry entry = new ModuleEntry();
            entry.prefabName = po.prefabName;
            entry.prefab = pref;
            entry.planType = type;
            // The generator's grid only sees Normal for mega rooms; BlockObjectsPatch writes
            // planType back before block objects are generated.
            entry.gridType = (type == Module.Type.Mega) ? Module.Type.Normal : type;
            entry.gy = gy;
            // Yaw relative to the start room, applied by PlanModulePatch; the module's saved
            // height is not used anywhere in the plan.
            entry.rotation = po.ry - startYaw;
            // Two modules that round to the same tile share a key, so the later one in the file
            // replaces the earlier.
            plan.byTile[TileKey(gx, gy)] = entry;
            any = true;
            if (gx < minX) { minX = gx; }
            if (gx > maxX) { maxX = gx; }
            if (gy > maxY) { maxY = gy; }
        }
        if (!any)
        {
            REPOLevelEditorPlugin.Log.LogWarning("Custom level: no room modules found in " + file);
            return null;
        }

        // Shift the columns so the start room column sits at index half.
        int half = Mathf.Max(1, Mathf.Max(-minX, maxX + 1));
        // Example: columns from -2 to 1 give half = max(2, 2) = 2 and width 4; after the shift
        // below they run 0 to 3 with the start room column at 2. With only the start column used,
        // half = 1 and the width is 2.
        plan.half = half;
        plan.width = half * 2;
        // Rows run from 0 to maxY, so a farthest module in row 3 gives height 4.
        plan.height = Mathf.Max(1, maxY + 1);

        // Keys change when gx shifts, so entries are re-keyed into a new dictionary and copied
        // back instead of being edited in place while enumerating.
        Dictionary<long, ModuleEntry> shifted = new Dictionary<long, ModuleEntry>();
        foreach (KeyValuePair<long, ModuleEntry> kv in plan.byTile)
        {
            // Unpacks the TileKey encoding; the arithmetic right shift keeps negative columns
            // negative.
            int gx = (int)(kv.Key >> 32);
            int gy = (int)(kv.Key & 0xFFFFFFFFL);
            ModuleEntry entry = kv.Value;
            entry.gx = gx + half;
            entry.gy = gy;
            shifted[TileKey(entry.gx, entry.gy)] = entry;
        }
        plan.byTile.Clear();
        foreach (KeyValuePair<long, ModuleEntry> kv in shifted)
        {
            plan.byTile[kv.Key] = kv.Value;
        }

        // Prop pass: any object that is not a module name but has a prefab reference, such as
        // valuables and carts, is placed freely rather than on the grid.
        for (int i = 0; i < data.objects.Count; i++)
        {
            PlacedObjectData po = data.objects[i];
            if (po == null || object.ReferenceEquals(po, startRoom) || po.prefabName == "__SpawnPoint__")
            {
                continue;
            }
            // Module names, start rooms included, were placed or deliberately dropped in the
            // module pass.
            if (moduleType.ContainsKey(po.prefabName))
            {
                continue;
            }
            PrefabRef pref;
            if (!prefabCache.TryGetValue(po.prefabName, out pref) || pref == null)
            {
                continue;
            }
            GameObject go = pref.Prefab;
            if (go != null && go.GetComponentInChildren<Enemy>(true) != null)
            {
                // Enemies are not placed as props.
                continue;
            }
            Vector3 rel = startInv * new Vector3(po.px - startPos.x, po.py - startPos.y, po.pz - startPos.z);
            // Full rotation is kept for props, with the start room's yaw removed in the same way
            // as for the position.
            Quaternion rot = startInv * Quaternion.Euler(po.rx, po.ry, po.rz);
            // Checked on the prefab now, so SpawnPropsAndMarkers knows which spawned objects to
            // count as valuables.
            bool isValuable = go != null && (go.GetComponent<ValuableObject>() != null || go.GetComponentInChildren<ValuableObject>(true) != null);
            PropEntry prop = new PropEntry();
            prop.prefabName = po.prefabName;
            prop.prefab = pref;
            prop.position = rel;
            prop.rotation = rot;
            // Scale is taken exactly as saved and is not relative to the start room.
            prop.scale = new Vector3(po.sx, po.sy, po.sz);
            prop.isValuable = isValuable;
            plan.props.Add(prop);
        }

        // Spawn point pass: markers carry only a start-relative position and rotation and need no
        // prefab.
        for (int i = 0; i < data.objects.Count; i++)
        {
            PlacedObjectData po = data.objects[i];
            if (po == null || po.prefabName != "__SpawnPoint__")
            {
                continue;
            }
            Vector3 rel = startInv * new Vector3(po.px - startPos.x, po.py - startPos.y, po.pz - startPos.z);
            Quaternion rot = startInv * Quaternion.Euler(po.rx, po.ry, po.rz);
            SpawnEntry entry = new SpawnEntry();
            entry.position = rel;
            entry.rotation = rot;
            plan.spawns.Add(entry);
        }

        return plan;
    }

    /// <summary>
    /// Builds a fresh width by height grid with every tile inactive, then activates the planned
    /// tiles with their grid type. With the bounds from BuildPlan every entry falls inside the
    /// grid. The entrance is the tile at column half, row 0, directly in front of the start room,
    /// and the mega tile list is replaced with an empty one so no mega footprints are laid out.
    /// </summary>
    private static void ApplyGrid(LevelGenerator lg, LevelPlan plan)
    {
        LevelGenerator.Tile[,] grid = new LevelGenerator.Tile[plan.width, plan.height];
        for (int x = 0; x < plan.width; x++)
        {
            for (int y = 0; y < plan.height; y++)
            {
                LevelGenerator.Tile tile = new LevelGenerator.Tile();
                tile.x = x;
                tile.y = y;
                tile.active = false;
                grid[x, y] = tile;
            }
        }
        foreach (ModuleEntry entry in plan.byTile.Values)
        {
            if (entry.gx < 0 || entry.gx >= plan.width || entry.gy < 0 || entry.gy >= plan.height)
            {
                continue;
            }
            grid[entry.gx, entry.gy].active = true;
            grid[entry.gx, entry.gy].type = entry.gridType;
        }

        // Only an active entrance tile is marked first; otherwise a warning is logged and the grid
        // is used as is.
        LevelGenerator.Tile entrance = grid[plan.half, 0];
        if (entrance.active)
        {
            entrance.first = true;
        }
        else
        {
            REPOLevelEditorPlugin.Log.LogWarning("Custom level: no module directly in front of the start room; the entrance may be blocked.");
        }

        // The generator's size properties are set to the plan's, so they agree with the new grid
        // array.
        lg.LevelWidth = plan.width;
        lg.LevelHeight = plan.height;
        if (LevelGridField != null)
        {
            LevelGridField.SetValue(lg, grid);
        }
        if (MegaTilesField != null)
        {
            MegaTilesField.SetValue(lg, new List<LevelGenerator.MegaTile>());
        }
    }

    /// <summary>
    /// Running totals for the saved valuables, filled by SpawnPropsAndMarkers and handed to the
    /// valuable director by ValuableSetupPatch; EnsurePlan zeroes them for a new generator.
    /// </summary>
    private static int pendingValuableTarget;
    private static float pendingTotalCurrent;

    /// <summary>
    /// Spawn markers are plain local objects with a SpawnPoint component, while props go through
    /// SpawnNetworked. Plan positions are used directly as world coordinates because the start room
    /// sits at the origin.
    /// </summary>
    private static void SpawnPropsAndMarkers(LevelGenerator lg, LevelPlan plan)
    {
        pendingValuableTarget = 0;
        pendingTotalCurrent = 0f;
        for (int i = 0; i < plan.spawns.Count; i++)
        {
            SpawnEntry entry = plan.spawns[i];
            GameObject marker = new GameObject("Custom SpawnPoint");
            marker.AddComponent<SpawnPoint>();
            marker.transform.position = entry.position;
            marker.transform.rotation = entry.rotation;
            // Markers are parented under the level parent while keeping their world transform.
            if (lg.LevelParent != null)
            {
                marker.transform.SetParent(lg.LevelParent.transform, true);
            }
        }
        for (int i = 0; i < plan.props.Count; i++)
        {
            PropEntry entry = plan.props[i];
            GameObject go = SpawnNetworked(entry.prefab, entry.position, entry.rotation, lg.LevelParent);
            if (go == null)
            {
                REPOLevelEditorPlugin.Log.LogWarning("Custom level: failed to spawn prop " + entry.prefabName);
                continue;
            }
            // Scale is set after spawning because the spawn calls take only position and rotation.
            go.transform.localScale = entry.scale;
            if (entry.isValuable)
            {
                ValuableObject valuable = go.GetComponent<ValuableObject>();
                if (valuable == null)
                {
                    valuable = go.GetComponentInChildren<ValuableObject>(true);
                }
                if (valuable != null)
                {
                    try
                    {
                        // Lets the valuable compute its own value; a failure is ignored and the
                        // object is still counted.
                        valuable.DollarValueSetLogic();
                    }
                    catch
                    {
                    }
                    // Counted even when its value cannot be read afterwards.
                    pendingValuableTarget++;
                    float current = 100f;
                    if (DollarCurrentField != null)
                    {
                        object cur = DollarCurrentField.GetValue(valuable);
                        if (cur is float)
                        {
                            current = (float)cur;
                        }
                    }
                    // Each valuable adds a thousandth of its current value to the total: a value
                    // of 2500 adds 2.5, and when the value field cannot be read the assumed 100
                    // adds 0.1.
                    pendingTotalCurrent += current * 0.001f;
                }
            }
        }
    }

    // Replaces LevelGenerator.StartRoomGeneration: spawns the saved start room prefab at the
    // world origin; modules are positioned relative to it.
    private static IEnumerator CustomStartRoom(LevelGenerator lg, LevelPlan plan)
    {
        // The waiting flag stays raised for the whole coroutine and is lowered only after the
        // start room has spawned and one more frame has passed.
        SetWaiting(lg, true);
        lg.State = LevelGenerator.LevelState.StartRoom;
        // PrefabsPrepare gets only the start room and null for both path lists, so
        // PrefabsPreparePatch lets this call through unchanged; its enumerator is yielded so
        // preparation finishes before the spawn.
        MethodInfo prepare = typeof(LevelGenerator).GetMethod("PrefabsPrepare", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        if (prepare != null)
        {
            IEnumerator enumerator = prepare.Invoke(lg, new object[] { new PrefabRef[] { plan.startPrefab }, null, null }) as IEnumerator;
            if (enumerator != null)
            {
                yield return enumerator;
            }
        }
        // Spawned at the origin with no rotation, the pose BuildPlan used as the reference for
        // every module, prop and spawn point.
        SpawnNetworked(plan.startPrefab, Vector3.zero, Quaternion.identity, lg.LevelParent);
        yield return null;
        SetWaiting(lg, false);
    }

    // Level choice prompt (custom vs regular), shown on the host at level start when
    // AskOnLevelLoad is on and there are custom files to choose from. Clients stay in the
    // loading screen until the host has picked.
    private static bool promptActive;
    /// <summary>
    /// Set by the prompt window or by the timeout; PromptStartRoom polls it every frame.
    /// </summary>
    private static bool promptChoiceMade;
    /// <summary>
    /// True for a custom file choice, false for the regular level.
    /// </summary>
    private static bool promptChoiceIsCustom;
    /// <summary>
    /// File picked in the window; null for the regular choice.
    /// </summary>
    private static string promptChoiceFile;
    /// <summary>
    /// File shown as the current selection in the window.
    /// </summary>
    private static string promptCurrent;
    /// <summary>
    /// Real time at which PromptStartRoom stops waiting, set one hour after ShowPrompt.
    /// </summary>
    private static float promptDeadline;
    /// <summary>
    /// File names listed in the window; ShowPrompt never stores null here.
    /// </summary>
    private static string[] promptFiles = new string[0];

    /// <summary>
    /// Prompts only when the option is on, this generator has not been prompted yet, and there is
    /// at least one file to list. Because GetLevelFileNames adds the effective file, a selected
    /// file is enough even when the folder holds none.
    /// </summary>
    private static bool ShouldPrompt(LevelGenerator lg)
    {
        if (REPOLevelEditorPlugin.AskOnLevelLoad == null || !REPOLevelEditorPlugin.AskOnLevelLoad.Value)
        {
            return false;
        }
        if (ReferenceEquals(promptedGenerator, lg))
        {
            return false;
        }
        return CustomLevelLoader.GetLevelFileNames(CustomLevelLoader.EffectiveFile()).Length > 0;
    }

    /// <summary>
    /// Lists .repo file names from the levels folder in sorted order; a missing folder or an error
    /// gives an empty list. The current file is put first when it is not among them, for example a
    /// file known only from the room property.
    /// </summary>
    private static string[] GetLevelFileNames(string current)
    {
        List<string> names = new List<string>();
        try
        {
            string dir = REPOLevelEditorPlugin.GetLevelsDirectory();
            if (Directory.Exists(dir))
            {
                string[] paths = Directory.GetFiles(dir, "*.repo");
                for (int i = 0; i < paths.Length; i++)
                {
                    names.Add(Path.GetFileName(paths[i]));
                }
            }
        }
        catch
        {
        }
        names.Sort();
        if (!string.IsNullOrEmpty(current) && !names.Contains(current))
        {
            names.Insert(0, current);
        }
        return names.ToArray();
    }

    /// <summary>
    /// Runs in place of StartRoomGeneration while the host chooses. The window sets the choice
    /// fields and this coroutine waits for them, then either builds the chosen custom plan and runs
    /// CustomStartRoom, or restores the vanilla environment and runs VanillaStartRoom.
    /// </summary>
    private static IEnumerator PromptStartRoom(LevelGenerator lg)
    {
        SetWaiting(lg, true);
        lg.State = LevelGenerator.LevelState.StartRoom;
        string current = CustomLevelLoader.EffectiveFile();
        string[] files = CustomLevelLoader.GetLevelFileNames(current);
        ShowPrompt(files, current);
        REPOLevelEditorPlugin.Log.LogInfo("Custom level prompt: waiting for host choice (custom vs regular)...");

        // While the host decides, the wait is announced over TTS every 100 seconds.
        float nextAnnounce = Time.realtimeSinceStartup;

        // The first pass announces at once because nextAnnounce starts at the current time; later
        // announcements follow every 100 seconds.
        while (!promptChoiceMade)
        {
            float t = Time.realtimeSinceStartup;
            if (t >= nextAnnounce)
            {
                AnnounceSelecting();
                nextAnnounce = t + 100f;
            }
            if (t >= promptDeadline)
            {
                // On timeout the default is the current file when it is listed; since
                // GetLevelFileNames always lists a non-empty current file, this picks custom
                // whenever a file was selected and regular otherwise.
                promptChoiceIsCustom = !string.IsNullOrEmpty(current) && System.Array.IndexOf(files, current) >= 0;
                promptChoiceFile = current;
                promptChoiceMade = true;
                REPOLevelEditorPlugin.Log.LogWarning("Custom level prompt: 1h safety timeout, using default choice.");
                break;
            }
            yield return null;
        }
        HidePrompt();
        REPOLevelEditorPlugin.Log.LogInfo(promptChoiceIsCustom
            ? "Custom level prompt: host chose custom level '" + promptChoiceFile + "'."
            : "Custom level prompt: host chose a regular generated level.");

        if (promptChoiceIsCustom)
        {
            // A custom choice with no file name falls back to the effective file.
            string chosen = !string.IsNullOrEmpty(promptChoiceFile) ? promptChoiceFile : current;
            // Switching to a different file stores it as the selection and hands its raw text,
            // empty if the read fails, to SyncRepoLevelData before the environment and plan are
            // rebuilt.
            if (!string.IsNullOrEmpty(chosen) && chosen != CustomLevelLoader.EffectiveFile())
            {
                REPOLevelEditorPlugin.SetSelectedRepoLevel(chosen);
                string custom = "";
                try
                {
                    custom = File.ReadAllText(Path.Combine(REPOLevelEditorPlugin.GetLevelsDirectory(), chosen));
                }
                catch
                {
                }
                REPOLevelEditorPlugin.SyncRepoLevelData(custom);
            }
            // The environment Level comes from the chosen file's start room; with no match the
            // current environment stays.
            Level env = CustomLevelLoader.GetSourceLevel(chosen);
            if (env != null)
            {
                ApplyLevelChoice(lg, env);
            }
            // Clearing both generator markers makes EnsurePlan rebuild for this generator with the
            // newly chosen file and lets ModuleGenerationPatch apply the grid again.
            planGenerator = null;
            gridAppliedGenerator = null;
            CustomLevelLoader.LevelPlan chosenPlan = null;
            try
            {
                // Any exception is swallowed here; a null plan leads to the regular fallback
                // below.
                chosenPlan = CustomLevelLoader.EnsurePlan(lg);
            }
            catch
            {
            }
            if (chosenPlan != null)
            {
                // The room flag is switched on only once a plan exists.
                SetCustomActiveProp(true);
                yield return CustomStartRoom(lg, chosenPlan);
                yield break;
            }
            REPOLevelEditorPlugin.Log.LogWarning("Custom level prompt: chosen custom level failed to build, falling back to regular.");
        }

        // Regular level: restore the vanilla environment and run the procedural start room.
        Level regular = lastVanillaLevel != null
            ? lastVanillaLevel
            : (RunManager.instance != null ? RunManager.instance.levelCurrent : null);
        // Prefers the level RunManager picked before the custom environment was swapped in,
        // falling back to the run's current level.
        if (regular != null)
        {
            ApplyLevelChoice(lg, regular);
        }
        // Marking this generator as planned with a null plan makes EnsurePlan return null for it,
        // so the module, valuable and prefab patches all leave the regular generation alone.
        planGenerator = lg;
        activePlan = null;
        yield return VanillaStartRoom(lg);
    }

    // Sets the chosen environment level on the generator and the run manager.
    private static void ApplyLevelChoice(LevelGenerator lg, Level level)
    {
        if (lg != null)
        {
            lg.Level = level;
        }
        if (RunManager.instance != null)
        {
            RunManager.instance.levelCurrent = level;
        }
    }

    // Regular level generation for a prompt-declined run: the vanilla start room
    // replication (a random filtered pick from the chosen environment, spawned at
    // the world origin), the rest of the level is generated by the vanilla module
    // and valuable coroutines, which the patches leave alone whenever no custom
    // plan is active.
    private static IEnumerator VanillaStartRoom(LevelGenerator lg)
    {
        // Follows the same steps as CustomStartRoom, but with a random start room from the
        // generator's environment instead of a saved one.
        SetWaiting(lg, true);
        lg.State = LevelGenerator.LevelState.StartRoom;
        PrefabRef pick = null;
        try
        {
            if (lg.Level != null && lg.Level.StartRooms != null && lg.Level.StartRooms.Count > 0)
            {
                List<PrefabRef> rooms = lg.Level.StartRooms;
                try
                {
                    // An optional filter; its result is used only when it is a non-empty list,
                    // otherwise the full start room list is kept.
                    MethodInfo filter = typeof(LevelGenerator).GetMethod("FilterModulesWIP", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    if (filter != null)
                    {
                        List<PrefabRef> filtered = filter.Invoke(lg, new object[] { rooms }) as List<PrefabRef>;
                        if (filtered != null && filtered.Count > 0)
                        {
                            rooms = filtered;
                        }
                    }
                }
                catch
                {
                }
                // Random.Range with integers excludes the upper bound, so every index from 0 to
                // Count - 1 can be picked.
                pick = rooms[UnityEngine.Random.Range(0, rooms.Count)];
            }
        }
        catch
        {
        }
        // Without a start room the error is logged and the waiting flag is still cleared, so the
        // coroutine always ends.
        if (pick != null)
        {
            MethodInfo prepare = typeof(LevelGenerator).GetMethod("PrefabsPrepare", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (prepare != null)
            {
                IEnumerator enumerator = prepare.Invoke(lg, new object[] { new PrefabRef[] { pick }, null, null }) as IEnumerator;
                if (enumerator != null)
                {
                    yield return enumerator;
                }
            }
            SpawnNetworked(pick, Vector3.zero, Quaternion.identity, lg.LevelParent);
        }
        else
        {
            REPOLevelEditorPlugin.Log.LogError("No start room available for regular level generation.");
        }
        yield return null;
        SetWaiting(lg, false);
    }

    // Prompt component, created once on the persistent manager object.
    private static LevelChoicePrompt promptComponentInstance;
    /// <summary>
    /// Set after the component is first added; from then on EnsurePromptComponent never adds
    /// another, so if the component is destroyed it returns a destroyed reference that compares
    /// equal to null, which AnnounceSelecting checks.
    /// </summary>
    private static bool promptComponentReady;
    /// <summary>
    /// Exact text spoken and sent as chat; ChatSpeakPatch compares incoming messages against it, so
    /// both sides must use this constant.
    /// </summary>
    internal const string SelectingAnnouncement = "Selecting REPO level, please wait.";

    private static LevelChoicePrompt EnsurePromptComponent()
    {
        if (promptComponentInstance != null)
        {
            return promptComponentInstance;
        }
        if (!promptComponentReady)
        {
            GameObject go = GameObject.Find("REPOLevelEditorManager");
            if (go == null)
            {
                go = new GameObject("REPOLevelEditorManager");
                UnityEngine.Object.DontDestroyOnLoad(go);
            }
            promptComponentInstance = go.AddComponent<LevelChoicePrompt>();
            promptComponentReady = true;
        }
        return promptComponentInstance;
    }

    /// <summary>
    /// Resets the choice fields, stores the file list, starts the one hour deadline and unlocks the
    /// cursor so the host can click the window.
    /// </summary>
    private static void ShowPrompt(string[] files, string current)
    {
        EnsurePromptComponent();
        promptFiles = files ?? new string[0];
        promptCurrent = current;
        promptChoiceMade = false;
        promptChoiceIsCustom = false;
        promptChoiceFile = null;
        promptDeadline = Time.realtimeSinceStartup + 3600f;
        promptActive = true;
        try
        {
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only stops drawing; the choice fields keep their values for PromptStartRoom to read.
    /// </summary>
    private static void HidePrompt()
    {
        promptActive = false;
    }

    /// <summary>
    /// True while the announcement clip plays through the recorder; VoiceTransmitPatch keeps
    /// recording and transmission switched on during that time.
    /// </summary>
    private static bool announcingVoice;

    /// <summary>
    /// Prevents a second announcement from starting while one is still running; each early exit of
    /// AnnounceRoutine clears it again.
    /// </summary>
    private static bool announceRoutineRunning;

    /// <summary>
    /// Starts AnnounceRoutine on the prompt component, because a static class cannot run coroutines
    /// itself; does nothing while a previous announcement is running.
    /// </summary>
    private static void AnnounceSelecting()
    {
        try
        {
            if (announceRoutineRunning)
            {
                return;
            }
            LevelChoicePrompt prompt = EnsurePromptComponent();
            if (prompt != null)
            {
                prompt.StartCoroutine(AnnounceRoutine());
            }
        }
        catch (Exception e)
        {
            REPOLevelEditorPlugin.Log.LogWarning("Selecting announcement failed: " + e.Message);
        }
    }

    // Speaks the announcement through the local TTS voice, captures the spoken audio and
    // plays it through the voice recorder so the other players hear it. Falls back to a
    // chat message when the capture or the recorder is not available.
    private static IEnumerator AnnounceRoutine()
    {
        // Claims the guard first; each early exit below releases it.
        announceRoutineRunning = true;
        PlayerAvatar pa = PlayerAvatar.instance;
        if (pa == null)
        {
            announceRoutineRunning = false;
            yield break;
        }
        TTSVoice tts = GetTtsVoice(pa);
        if (tts == null)
        {
            announceRoutineRunning = false;
            yield break;
        }
        AudioSource ttsSource = null;
        try
        {
            ttsSource = tts.GetComponent<AudioSource>();
        }
        catch
        {
        }
        if (ttsSource == null)
        {
            announceRoutineRunning = false;
            yield break;
        }
        // Defaults to en-US when the game's locale is unavailable or empty.
        string locale = "en-US";
        try
        {
            if (LocalizationManager.instance != null)
            {
                locale = LocalizationManager.instance.TTSLocaleGetCode();
            }
        }
        catch
        {
        }
        if (string.IsNullOrEmpty(locale))
        {
            locale = "en-US";
        }
        // The capture component sits on the TTS voice's AudioSource object, so Unity's audio
        // filter callback hands it that source's output; it is reused across announcements and
        // cleared before each one.
        TtsCapture cap = ttsSource.GetComponent<TtsCapture>();
        if (cap == null)
        {
            cap = ttsSource.gameObject.AddComponent<TtsCapture>();
        }
        cap.Clear();
        cap.Armed = true;
        // Speaking while armed records the synthesized audio into the capture buffer.
        tts.TTSSpeakNow(SelectingAnnouncement, false, locale);

        // Wait for the speech to finish.
        FieldInfo speakingField = typeof(TTSVoice).GetField("isSpeaking", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        float start = Time.realtimeSinceStartup;
        // Waits at most 20 seconds. The loop ends early once the voice reports not speaking, the
        // source has stopped and at least half a second has passed, which covers the delay before
        // speech starts.
        float deadline = start + 20f;
        yield return null;
        while (Time.realtimeSinceStartup < deadline)
        {
            bool speaking = false;
            try
            {
                speaking = speakingField != null && (bool)speakingField.GetValue(tts);
            }
            catch
            {
            }
            if (!speaking && !ttsSource.isPlaying && (Time.realtimeSinceStartup - start) > 0.5f)
            {
                break;
            }
            yield return null;
        }
        // A short tail keeps the end of the speech in the buffer before capture is disarmed.
        yield return new WaitForSeconds(0.3f);
        cap.Armed = false;
        float[] samples = cap.Snapshot();
        // Samples are interleaved, so the frame count is the sample count divided by the channel
        // count.
        int channels = Mathf.Max(1, cap.Channels);
        int rate = AudioSettings.outputSampleRate;
        if (rate <= 0)
        {
            rate = 44100;
        }
        int frames = channels > 0 ? samples.Length / channels : 0;

        // Singleplayer needs no relay; a too short capture is sent as chat in multiplayer.
        if (!SemiFunc.IsMultiplayer() || frames < rate / 4)
        {
            // At 44100 Hz the minimum is 11025 frames, a quarter second; in singleplayer nothing
            // is sent at all.
            if (SemiFunc.IsMultiplayer())
            {
                try
                {
                    pa.ChatMessageSend(SelectingAnnouncement, null);
                }
                catch
                {
                }
            }
            announceRoutineRunning = false;
            yield break;
        }

        // The captured samples become a clip at the output sample rate with the captured channel
        // count.
        AudioClip clip = AudioClip.Create("SelectingAnnouncement", frames, channels, rate, false);
        clip.SetData(samples, 0);
        object recObj = GetRecorderObj(GetPlayerVoiceChat(pa));
        if (recObj == null)
        {
            // No recorder: send the announcement as chat instead.
            try
            {
                pa.ChatMessageSend(SelectingAnnouncement, null);
            }
            catch
            {
            }
            UnityEngine.Object.Destroy(clip);
            announceRoutineRunning = false;
            yield break;
        }
        // The recorder is driven through reflection: its source type is switched to AudioClip to
        // play the capture, then back to Microphone. Without the source type property, the clip
        // property or the source enum, the announcement is dropped and the clip destroyed.
        Type recType = recObj.GetType();
        PropertyInfo srcProp = recType.GetProperty("SourceType", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        PropertyInfo acProp = recType.GetProperty("AudioClip", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        PropertyInfo loopProp = recType.GetProperty("LoopAudioClip", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        Type srcEnum = recType.GetNestedType("InputSourceType");
        if (srcProp == null || acProp == null || srcEnum == null)
        {
            UnityEngine.Object.Destroy(clip);
            announceRoutineRunning = false;
            yield break;
        }
        try
        {
            if (loopProp != null)
            {
                // Looping is switched off where supported so the clip plays once.
                loopProp.SetValue(recObj, false);
            }
        }
        catch
        {
        }
        acProp.SetValue(recObj, clip);
        // Set before switching the source, so the transmit patch forces transmission from the
        // first tick of playback.
        announcingVoice = true;
        srcProp.SetValue(recObj, Enum.Parse(srcEnum, "AudioClip"));
        // Waits the clip's length plus half a second before returning the recorder to the
        // microphone.
        yield return new WaitForSeconds(clip.length + 0.5f);
        announcingVoice = false;
        try
        {
            srcProp.SetValue(recObj, Enum.Parse(srcEnum, "Microphone"));
        }
        catch
        {
        }
        // One more second passes before the clip is destroyed.
        yield return new WaitForSeconds(1f);
        UnityEngine.Object.Destroy(clip);
        announceRoutineRunning = false;
    }

    // Waits up to 10 seconds for the valuable volumes to be ready, then marks the setup complete.
    private static IEnumerator SuppressValuableSetup(ValuableDirector vd)
    {
        // setupComplete is set after the loop even when readiness never came; a missing or
        // throwing ready method makes the loop run the full 10 seconds.
        MethodInfo readyMethod = typeof(ValuableDirector).GetMethod("VolumesAndSwitchReady", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        float deadline = Time.realtimeSinceStartup + 10f;
        while (Time.realtimeSinceStartup < deadline)
        {
            bool ready = false;
            try
            {
                ready = readyMethod != null && (bool)readyMethod.Invoke(vd, null);
            }
            catch
            {
            }
            if (ready)
            {
                break;
            }
            yield return null;
        }
        SetDirectorField(vd, "setupComplete", true);
    }

    /// <summary>
    /// Does nothing when the waiting field was not found.
    /// </summary>
    private static void SetWaiting(LevelGenerator lg, bool value)
    {
        if (WaitingField != null)
        {
            WaitingField.SetValue(lg, value);
        }
    }

    /// <summary>
    /// Sets a field by name on the object's runtime type; a missing field is ignored, while a value
    /// of the wrong type makes SetValue throw to the caller.
    /// </summary>
    private static void SetDirectorField(object target, string name, object value)
    {
        FieldInfo field = target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        if (field != null)
        {
            field.SetValue(target, value);
        }
    }

    /// <summary>
    /// Returns null when the field does not exist.
    /// </summary>
    private static object GetDirectorField(object target, string name)
    {
        FieldInfo field = target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        return field == null ? null : field.GetValue(target);
    }

    /// <summary>
    /// In a networked game the prefab is instantiated as a Photon room object from its resource
    /// path; otherwise the prefab asset is instantiated locally. The result is parented keeping its
    /// world position, and null is returned when nothing was created.
    /// </summary>
    private static GameObject SpawnNetworked(PrefabRef prefab, Vector3 position, Quaternion rotation, GameObject parent)
    {
        if (prefab == null)
        {
            return null;
        }
        GameObject result = null;
        if (GameManager.instance != null && GameManager.instance.gameMode != 0)
        {
            result = PhotonNetwork.InstantiateRoomObject(prefab.ResourcePath, position, rotation, 0, null);
        }
        else
        {
            GameObject prefabObject = prefab.Prefab;
            if (prefabObject != null)
            {
                result = UnityEngine.Object.Instantiate(prefabObject, position, rotation);
            }
        }
        if (result == null)
        {
            return null;
        }
        if (parent != null)
        {
            result.transform.SetParent(parent.transform, true);
        }
        return result;
    }

    /// <summary>
    /// Resolution order: the levels folder joined with the name, then the name as a path on its
    /// own, then the level text the host shared in the room. A local file that exists but fails to
    /// parse still falls through to the shared data. Results are cached under the name as given,
    /// while a read or parse that throws is not cached.
    /// </summary>
    private static LevelData GetData(string file)
    {
        if (string.IsNullOrEmpty(file))
        {
            return null;
        }
        LevelData cached;
        if (dataCache.TryGetValue(file, out cached))
        {
            return cached;
        }
        string path = Path.Combine(REPOLevelEditorPlugin.GetLevelsDirectory(), file);
        if (!File.Exists(path) && File.Exists(file))
        {
            path = file;
        }
        if (File.Exists(path))
        {
            try
            {
                LevelData loaded = RepoSerializer.Deserialize(File.ReadAllText(path));
                dataCache[file] = loaded;
                return loaded;
            }
            catch (Exception e)
            {
                REPOLevelEditorPlugin.Log.LogError("Could not read " + path + ": " + e.Message);
            }
        }
        string shared = GetSharedLevelData();
        if (!string.IsNullOrEmpty(shared))
        {
            try
            {
                LevelData sharedData = RepoSerializer.Deserialize(shared);
                // Shared data is used only when it holds at least one object.
                if (sharedData != null && sharedData.objects != null && sharedData.objects.Count > 0)
                {
                    dataCache[file] = sharedData;
                    return sharedData;
                }
            }
            catch
            {
            }
        }
        REPOLevelEditorPlugin.Log.LogWarning("Custom level file not found: " + path);
        return null;
    }

    /// <summary>
    /// Rebuilds the shared level text from numbered chunks: repo_data_n holds the count, and
    /// repo_data_0 up to repo_data_(n-1) hold the pieces, joined in order with missing chunks
    /// skipped. Without a usable count, or when the chunks join to nothing, the single repo_data
    /// property is used.
    /// </summary>
    private static string GetSharedLevelData()
    {
        try
        {
            if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null)
            {
                ExitGames.Client.Photon.Hashtable props = PhotonNetwork.CurrentRoom.CustomProperties;
                string countText = props.ContainsKey("repo_data_n") ? props["repo_data_n"] as string : null;
                int count;
                if (countText != null && int.TryParse(countText, out count) && count > 0)
                {
                    System.Text.StringBuilder builder = new System.Text.StringBuilder();
                    for (int i = 0; i < count; i++)
                    {
                        string key = "repo_data_" + i;
                        string chunk = props.ContainsKey(key) ? props[key] as string : null;
                        if (!string.IsNullOrEmpty(chunk))
                        {
                            builder.Append(chunk);
                        }
                    }
                    string joined = builder.ToString();
                    if (!string.IsNullOrEmpty(joined))
                    {
                        return joined;
                    }
                }
                if (props.ContainsKey("repo_data"))
                {
                    return props["repo_data"] as string;
                }
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Finds the environment Level a file belongs to through the Level that registered its start
    /// room or, failing that, its first room module. When that Level is not among RunManager's
    /// levels, a registered level listing the same prefab is used instead. The answer, null
    /// included, is cached per file.
    /// </summary>
    internal static Level GetSourceLevel(string file)
    {
        if (string.IsNullOrEmpty(file))
        {
            return null;
        }
        Level cached;
        if (sourceCache.TryGetValue(file, out cached))
        {
            return cached;
        }
        LevelData data = GetData(file);
        if (data == null || data.objects == null)
        {
            return null;
        }
        EnsureDatabase();
        string key = null;
        foreach (PlacedObjectData po in data.objects)
        {
            if (po != null && startRoomNames.Contains(po.prefabName))
            {
                key = po.prefabName;
                break;
            }
        }
        if (key == null)
        {
            foreach (PlacedObjectData po in data.objects)
            {
                if (po != null && moduleType.ContainsKey(po.prefabName))
                {
                    key = po.prefabName;
                    break;
                }
            }
        }
        Level level = null;
        if (key != null)
        {
            prefabLevel.TryGetValue(key, out level);
        }
        if (level != null && RunManager.instance != null && RunManager.instance.levels != null && !RunManager.instance.levels.Contains(level))
        {
            Level registered = FindRegisteredLevelForKey(key);
            if (registered != null)
            {
                level = registered;
            }
        }
        sourceCache[file] = level;
        return level;
    }

    /// <summary>
    /// Searches the start room and every module list of each registered level for a prefab with the
    /// given name and returns the first level that has one.
    /// </summary>
    private static Level FindRegisteredLevelForKey(string key)
    {
        if (string.IsNullOrEmpty(key) || RunManager.instance == null || RunManager.instance.levels == null)
        {
            return null;
        }
        foreach (Level level in RunManager.instance.levels)
        {
            if (level == null)
            {
                continue;
            }
            List<PrefabRef>[] lists = new List<PrefabRef>[]
            {
                level.StartRooms,
                level.ModulesNormal1, level.ModulesNormal2, level.ModulesNormal3,
                level.ModulesPassage1, level.ModulesPassage2, level.ModulesPassage3,
                level.ModulesDeadEnd1, level.ModulesDeadEnd2, level.ModulesDeadEnd3,
                level.ModulesExtraction1, level.ModulesExtraction2, level.ModulesExtraction3,
                level.ModulesMega1, level.ModulesMega2, level.ModulesMega3,
                level.ModulesSpecial
            };
            foreach (List<PrefabRef> list in lists)
            {
                if (ListContainsPrefab(list, key))
                {
                    return level;
                }
            }
        }
        return null;
    }

    private static bool ListContainsPrefab(List<PrefabRef> list, string key)
    {
        if (list == null)
        {
            return false;
        }
        foreach (PrefabRef prefab in list)
        {
            if (prefab != null && prefab.PrefabName == key)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Levels from RunManager are gathered first and other loaded Level assets after them, so run
    /// levels win when a prefab name appears in several. Module lists register names with their
    /// type, valuable presets register props only, and four carts are loaded from Resources.
    /// </summary>
    private static void EnsureDatabase()
    {
        if (databaseBuilt)
        {
            return;
        }
        // Marked before the work, so an empty run manager or a later exception still stops any
        // further scans this session.
        databaseBuilt = true;
        List<Level> levels = new List<Level>();
        if (RunManager.instance != null && RunManager.instance.levels != null)
        {
            levels.AddRange(RunManager.instance.levels);
        }
        try
        {
            foreach (Level level in Resources.FindObjectsOfTypeAll<Level>())
            {
                if (level != null && !levels.Contains(level))
                {
                    levels.Add(level);
                }
            }
        }
        catch
        {
        }
        foreach (Level level in levels)
        {
            if (level == null)
            {
                continue;
            }
            // Start rooms go first, so their names get the StartRoom type unless already
            // registered by an earlier level with another type.
            AddModules(level.StartRooms, level, Module.Type.StartRoom, true);
            AddModules(level.ModulesNormal1, level, Module.Type.Normal, false);
            AddModules(level.ModulesNormal2, level, Module.Type.Normal, false);
            AddModules(level.ModulesNormal3, level, Module.Type.Normal, false);
            AddModules(level.ModulesPassage1, level, Module.Type.Passage, false);
            AddModules(level.ModulesPassage2, level, Module.Type.Passage, false);
            AddModules(level.ModulesPassage3, level, Module.Type.Passage, false);
            AddModules(level.ModulesDeadEnd1, level, Module.Type.DeadEnd, false);
            AddModules(level.ModulesDeadEnd2, level, Module.Type.DeadEnd, false);
            AddModules(level.ModulesDeadEnd3, level, Module.Type.DeadEnd, false);
            AddModules(level.ModulesExtraction1, level, Module.Type.Extraction, false);
            AddModules(level.ModulesExtraction2, level, Module.Type.Extraction, false);
            AddModules(level.ModulesExtraction3, level, Module.Type.Extraction, false);
            AddModules(level.ModulesMega1, level, Module.Type.Mega, false);
            AddModules(level.ModulesMega2, level, Module.Type.Mega, false);
            AddModules(level.ModulesMega3, level, Module.Type.Mega, false);
            AddModules(level.ModulesSpecial, level, Module.Type.Special, false);
            if (level.ValuablePresets != null)
            {
                foreach (LevelValuables preset in level.ValuablePresets)
                {
                    if (preset == null)
                    {
                        continue;
                    }
                    AddProps(preset.tiny, level);
                    AddProps(preset.small, level);
                    AddProps(preset.medium, level);
                    AddProps(preset.big, level);
                    AddProps(preset.wide, level);
                    AddProps(preset.tall, level);
                    AddProps(preset.veryTall, level);
                }
            }
        }
        AddCart("Items/Item Cart Small");
        AddCart("Items/Item Cart Medium");
        AddCart("Items/Item Cart Cannon");
        AddCart("Items/Item Cart Laser");
        REPOLevelEditorPlugin.Log.LogInfo("Custom level database: " + prefabCache.Count + " prefabs, " + moduleType.Count + " modules, " + startRoomNames.Count + " start rooms.");
    }

    /// <summary>
    /// First registration wins for the prefab, its level and its type; the start room flag adds the
    /// name to startRoomNames whatever type was registered earlier.
    /// </summary>
    private static void AddModules(List<PrefabRef> list, Level level, Module.Type type, bool startRoom)
    {
        if (list == null)
        {
            return;
        }
        foreach (PrefabRef prefab in list)
        {
            if (prefab == null || string.IsNullOrEmpty(prefab.PrefabName))
            {
                continue;
            }
            string name = prefab.PrefabName;
            if (!prefabCache.ContainsKey(name))
            {
                prefabCache[name] = prefab;
            }
            if (!prefabLevel.ContainsKey(name))
            {
                prefabLevel[name] = level;
            }
            if (!moduleType.ContainsKey(name))
            {
                moduleType[name] = type;
            }
            if (startRoom)
            {
                startRoomNames.Add(name);
            }
        }
    }

    /// <summary>
    /// Props get a prefab and a level but no module type, which is what makes BuildPlan treat them
    /// as free props.
    /// </summary>
    private static void AddProps(List<PrefabRef> list, Level level)
    {
        if (list == null)
        {
            return;
        }
        foreach (PrefabRef prefab in list)
        {
            if (prefab == null || string.IsNullOrEmpty(prefab.PrefabName))
            {
                continue;
            }
            string name = prefab.PrefabName;
            if (!prefabCache.ContainsKey(name))
            {
                prefabCache[name] = prefab;
            }
            if (!prefabLevel.ContainsKey(name))
            {
                prefabLevel[name] = level;
            }
        }
    }

    /// <summary>
    /// Loads a cart prefab by resource path and registers it under its GameObject name with a
    /// reference built by CreatePathRef; an already known name, a missing asset or any exception
    /// leaves the cache unchanged.
    /// </summary>
    private static void AddCart(string resourcePath)
    {
        try
        {
            GameObject go = Resources.Load<GameObject>(resourcePath);
            if (go == null)
            {
                return;
            }
            string name = go.name;
            if (prefabCache.ContainsKey(name))
            {
                return;
            }
            PrefabRef pathRef = CreatePathRef(name, resourcePath);
            if (pathRef != null)
            {
                prefabCache[name] = pathRef;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Builds a PrefabRef for a resource path by writing its base type's prefabName and
    /// resourcePath fields; when either is missing by name, the first and second string fields
    /// returned by GetFields stand in. Returns null on any reflection error.
    /// </summary>
    private static PrefabRef CreatePathRef(string name, string path)
    {
        try
        {
            PrefabRef result = new PrefabRef();
            Type baseType = typeof(PrefabRef).BaseType;
            FieldInfo nameField = baseType.GetField("prefabName", AnyInstance);
            FieldInfo pathField = baseType.GetField("resourcePath", AnyInstance);
            if (nameField == null || pathField == null)
            {
                List<FieldInfo> stringFields = new List<FieldInfo>();
                foreach (FieldInfo field in baseType.GetFields(AnyInstance))
                {
                    if (field.FieldType == typeof(string))
                    {
                        stringFields.Add(field);
                    }
                }
                if (nameField == null && stringFields.Count > 0)
                {
                    nameField = stringFields[0];
                }
                if (pathField == null && stringFields.Count > 1)
                {
                    pathField = stringFields[1];
                }
            }
            if (nameField != null)
            {
                nameField.SetValue(result, name);
            }
            if (pathField != null)
            {
                pathField.SetValue(result, path);
            }
            return result;
        }
        catch
        {
            return null;
        }
    }

    // v2 level file format: line 1 "REPO2 <fingerprint> <codebook size>", an optional local
    // name line "L<TAB>name...", then one object per line with a token (c<base36> codebook,
    // l<base36> local, @ spawn point), positions in cm, rotations in degrees * 10 and
    // scales * 1000, rounded half to even.
    private static readonly string[] CodecMonsterNames = new string[]
    {
        "Enemy - Animal", "Enemy - Bang", "Enemy - Bang Director", "Enemy - Beamer",
        "Enemy - Birthday boy", "Enemy - Bomb Thrower", "Enemy - Bowtie", "Enemy - Ceiling Eye",
        "Enemy - Duck", "Enemy - Elsa", "Enemy - Floater", "Enemy - Gnome",
        "Enemy - Gnome Director", "Enemy - Head", "Enemy - Head Grabber", "Enemy - Heart Hugger",
        "Enemy - Hidden", "Enemy - Hunter", "Enemy - Oogly", "Enemy - Robe",
        "Enemy - Runner", "Enemy - Shadow", "Enemy - Slow Mouth", "Enemy - Slow Walker",
        "Enemy - Snatcher", "Enemy - Spinny", "Enemy - Thin Man", "Enemy - Tick",
        "Enemy - Tick Heal Aura", "Enemy - Tricycle", "Enemy - Tumbler", "Enemy - Upscream",
        "Enemy - Valuable Thrower", "Enemy - Virus"
    };

    /// <summary>
    /// Sorted codebook of prefab names; a name's index in it is the number in its c token.
    /// </summary>
    private static List<string> codecNames;
    /// <summary>
    /// Reverse lookup from name to codebook index.
    /// </summary>
    private static Dictionary<string, int> codecIndex;
    /// <summary>
    /// Eight hex digits identifying the codebook, written into every file header and compared by
    /// DecodeV2.
    /// </summary>
    private static string codecFingerprint;

    /// <summary>
    /// Builds the codebook once from every prefab name in the database plus the fixed monster
    /// names, deduplicated and sorted ordinally, so two installs with the same prefab set get the
    /// same indices. Adding or losing one prefab shifts later indices and changes the fingerprint.
    /// </summary>
    private static void EnsureCodec()
    {
        if (codecNames != null)
        {
            return;
        }
        EnsureDatabase();
        HashSet<string> names = new HashSet<string>(prefabCache.Keys);
        foreach (string m in CodecMonsterNames)
        {
            names.Add(m);
        }
        codecNames = new List<string>(names);
        codecNames.Sort(StringComparer.Ordinal);
        codecIndex = new Dictionary<string, int>(codecNames.Count);
        for (int i = 0; i < codecNames.Count; i++)
        {
            codecIndex[codecNames[i]] = i;
        }
        codecFingerprint = ComputeFingerprint(codecNames);
    }

    /// <summary>
    /// Hashes the names joined by newlines with SHA-256 and keeps the first four bytes as lowercase
    /// hex, giving eight characters.
    /// </summary>
    private static string ComputeFingerprint(List<string> names)
    {
        using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
        {
            byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(string.Join("\n", names)));
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < 4; i++)
            {
                sb.Append(hash[i].ToString("x2"));
            }
            return sb.ToString();
        }
    }

    internal static List<string> GetCodecNames()
    {
        EnsureCodec();
        return codecNames;
    }

    internal static string GetCodecFingerprint()
    {
        EnsureCodec();
        return codecFingerprint;
    }

    /// <summary>
    /// Spawn points map to @, codebook names to c plus the base-36 index, and anything else to ?;
    /// unlike EncodeV2 there is no local table here.
    /// </summary>
    internal static string GetCodecToken(string prefabName)
    {
        if (prefabName == "__SpawnPoint__")
        {
            return "@";
        }
        EnsureCodec();
        int found;
        if (!codecIndex.TryGetValue(prefabName, out found))
        {
            return "?";
        }
        return "c" + Base36(found);
    }

    /// <summary>
    /// Lowercase base 36 without a sign. Example: 40 gives digit 40 % 36 = 4, then 40 / 36 = 1
    /// gives digit 1, reversed to "14". Zero and negative numbers give "0".
    /// </summary>
    private static string Base36(int n)
    {
        if (n <= 0)
        {
            return "0";
        }
        List<char> chars = new List<char>();
        for (int value = n; value > 0; value /= 36)
        {
            chars.Add("0123456789abcdefghijklmnopqrstuvwxyz"[value % 36]);
        }
        chars.Reverse();
        return new string(chars.ToArray());
    }

    /// <summary>
    /// Reads digits in either case and stops at the first other character, returning the value so
    /// far; "14" gives 1 * 36 + 4 = 40 and an empty string gives 0.
    /// </summary>
    private static int ParseBase36(string s)
    {
        int result = 0;
        for (int i = 0; i < s.Length; i++)
        {
            char ch = s[i];
            int d;
            if (ch >= '0' && ch <= '9') { d = ch - '0'; }
            else if (ch >= 'a' && ch <= 'z') { d = ch - 'a' + 10; }
            else if (ch >= 'A' && ch <= 'Z') { d = ch - 'A' + 10; }
            else { break; }
            result = result * 36 + d;
        }
        return result;
    }

    /// <summary>
    /// Scales and rounds to an integer; Math.Round rounds halves to even, so a yaw of 12.25 times
    /// 10 is 122.5 and becomes 122.
    /// </summary>
    private static int Quantize(float v, int scale)
    {
        return (int)Math.Round((double)v * scale);
    }

    /// <summary>
    /// Divides the stored integer by the scale, so 122 at scale 10 reads back as 12.2; a field that
    /// is not an integer reads as 0.
    /// </summary>
    private static float ParseQuantized(string s, float scale)
    {
        int q;
        if (!int.TryParse(s, out q))
        {
            return 0f;
        }
        return q / scale;
    }

    /// <summary>
    /// Writes the header, then the local name line when needed, then one line per non-null object
    /// with a prefab name.
    /// Example: a spawn point at (1.5, 0, -2.25) with yaw 90 and unit scale becomes "@ 150 0 -225 0
    /// 900 0 1000 1000 1000".
    /// </summary>
    internal static string EncodeV2(LevelData data)
    {
        EnsureCodec();
        if (data == null)
        {
            data = new LevelData();
        }
        // A null object list is written as a file with a header and no objects.
        List<PlacedObjectData> objs = (data.objects != null) ? data.objects : new List<PlacedObjectData>();
        // Every prefab name outside the baked codebook goes in the local table, first occurrence order.
        List<string> locals = new List<string>();
        // Local indices follow first appearance, so the first unknown name is l0 and the second
        // l1.
        Dictionary<string, int> localIndex = new Dictionary<string, int>();
        for (int i = 0; i < objs.Count; i++)
        {
            PlacedObjectData o = objs[i];
            if (o == null || string.IsNullOrEmpty(o.prefabName) || o.prefabName == "__SpawnPoint__")
            {
                continue;
            }
            if (!codecIndex.ContainsKey(o.prefabName) && !localIndex.ContainsKey(o.prefabName))
            {
                localIndex[o.prefabName] = locals.Count;
                locals.Add(o.prefabName);
            }
        }
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        // The header carries the fingerprint and the codebook size, so a reader can tell when its
        // own codebook differs.
        builder.Append("REPO2 ").Append(codecFingerprint).Append(' ').Append(codecNames.Count).Append('\n');
        // The L line is left out when every name is in the codebook.
        if (locals.Count > 0)
        {
            builder.Append('L');
            foreach (string name in locals)
            {
                builder.Append('\t');
                builder.Append(name);
            }
            builder.Append('\n');
        }
        for (int i = 0; i < objs.Count; i++)
        {
            PlacedObjectData o = objs[i];
            // Objects without a prefab name were left out of the first pass too.
            if (o == null || string.IsNullOrEmpty(o.prefabName))
            {
                continue;
            }
            string token;
            if (o.prefabName == "__SpawnPoint__")
            {
                token = "@";
            }
            else
            {
                int found;
                if (codecIndex.TryGetValue(o.prefabName ?? "", out found))
                {
                    token = "c" + Base36(found);
                }
                else
                {
                    token = "l" + Base36(localIndex[o.prefabName]);
                }
            }
            builder.Append(token).Append(' ');
            builder.Append(Quantize(o.px, 100)).Append(' ').Append(Quantize(o.py, 100)).Append(' ').Append(Quantize(o.pz, 100)).Append(' ');
            builder.Append(Quantize(o.rx, 10)).Append(' ').Append(Quantize(o.ry, 10)).Append(' ').Append(Quantize(o.rz, 10)).Append(' ');
            builder.Append(Quantize(o.sx, 1000)).Append(' ').Append(Quantize(o.sy, 1000)).Append(' ').Append(Quantize(o.sz, 1000)).Append('\n');
        }
        return builder.ToString();
    }

    /// <summary>
    /// Accepts CRLF or LF, ignores blank and # lines, reads the fingerprint from the REPO2 header
    /// and local names from an L line, and turns each line with at least ten fields and a known
    /// token kind into an object; other lines are skipped. A fingerprint mismatch is logged, but
    /// decoding continues with this install's codebook.
    /// </summary>
    internal static LevelData DecodeV2(string text)
    {
        LevelData data = new LevelData();
        data.version = "2.0";
        EnsureCodec();
        if (string.IsNullOrEmpty(text))
        {
            return data;
        }
        List<string> locals = new List<string>();
        string fingerprint = null;
        string[] lines = text.Replace("\r\n", "\n").Split('\n');
        for (int li = 0; li < lines.Length; li++)
        {
            string line = lines[li].Trim();
            if (line.Length == 0 || line.StartsWith("#"))
            {
                continue;
            }
            if (line.StartsWith("REPO2"))
            {
                string[] head = line.Split(' ');
                if (head.Length >= 2)
                {
                    fingerprint = head[1];
                }
                continue;
            }
            // A new L line replaces the local table rather than adding to it, so only the latest
            // one applies to the object lines after it.
            if (line == "L" || line.StartsWith("L\t"))
            {
                locals.Clear();
                if (line.Length > 1)
                {
                    string[] parts = line.Substring(1).Trim('\t').Split('\t');
                    for (int i = 0; i < parts.Length; i++)
                    {
                        if (parts[i].Length > 0)
                        {
                            locals.Add(parts[i]);
                        }
                    }
                }
                continue;
            }
            // Fields may be separated by spaces or tabs, with runs of separators collapsed.
            string[] f = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length < 10)
            {
                continue;
            }
            string name;
            if (f[0] == "@")
            {
                name = "__SpawnPoint__";
            }
            else if (f[0].StartsWith("c"))
            {
                int idx = ParseBase36(f[0].Substring(1));
                // An index outside the table gives a placeholder name such as Unknown5, which
                // matches no prefab and is therefore skipped when the plan is built.
                name = (idx >= 0 && idx < codecNames.Count) ? codecNames[idx] : ("Unknown" + idx);
            }
            else if (f[0].StartsWith("l"))
            {
                int idx = ParseBase36(f[0].Substring(1));
                name = (idx >= 0 && idx < locals.Count) ? locals[idx] : ("UnknownLocal" + idx);
            }
            else
            {
                continue;
            }
            PlacedObjectData o = new PlacedObjectData();
            o.prefabName = name;
            o.px = ParseQuantized(f[1], 100f);
            o.py = ParseQuantized(f[2], 100f);
            o.pz = ParseQuantized(f[3], 100f);
            o.rx = ParseQuantized(f[4], 10f);
            o.ry = ParseQuantized(f[5], 10f);
            o.rz = ParseQuantized(f[6], 10f);
            o.sx = ParseQuantized(f[7], 1000f);
            o.sy = ParseQuantized(f[8], 1000f);
            o.sz = ParseQuantized(f[9], 1000f);
            data.objects.Add(o);
        }
        if (fingerprint != null && fingerprint != codecFingerprint)
        {
            REPOLevelEditorPlugin.Log.LogWarning("Level file codebook fingerprint " + fingerprint + " does not match this install (" + codecFingerprint + "); decoding anyway, prefab names may be wrong. Re-save with this mod version to fix.");
        }
        return data;
    }

    /// <summary>
    /// Escapes backslashes and double quotes so a name can sit inside a JavaScript string literal;
    /// null becomes empty.
    /// </summary>
    private static string EscapeJsString(string s)
    {
        if (s == null)
        {
            return "";
        }
        return s.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    /// <summary>
    /// Writes converter.html into the parent directory of the levels folder, with the fingerprint,
    /// codebook size and codebook names substituted into the template so the page produces the same
    /// tokens as this install.
    /// </summary>
    internal static void WriteConverterHtml()
    {
        EnsureCodec();
        string packDir = Path.GetDirectoryName(REPOLevelEditorPlugin.GetLevelsDirectory());
        Directory.CreateDirectory(packDir);
        string path = Path.Combine(packDir, "converter.html");
        System.Text.StringBuilder nameArray = new System.Text.StringBuilder();
        nameArray.Append('[');
        for (int i = 0; i < codecNames.Count; i++)
        {
            if (i > 0)
            {
                nameArray.Append(',');
            }
            nameArray.Append('"').Append(EscapeJsString(codecNames[i])).Append('"');
        }
        nameArray.Append(']');
        string html = ConverterHtmlTemplate
            .Replace("__CODEC_FP__", codecFingerprint)
            .Replace("__CODEC_COUNT__", codecNames.Count.ToString())
            .Replace("__CODEC_NAMES__", nameArray.ToString());
        File.WriteAllText(path, html);
        REPOLevelEditorPlugin.Log.LogInfo("Converter written: " + path + " (codebook " + codecFingerprint + ", " + codecNames.Count + " prefabs)");
    }

    // Single-file offline converter (old v1 JSON to v2), codebook and fingerprint embedded at generation.
    private const string ConverterHtmlTemplate = @"<!DOCTYPE html>
<html lang=""en"">
<head>
<meta charset=""utf-8"">
<title>REPO Level Editor - .repo converter (v1 JSON to v2)</title>
<style>
  body { font-family: system-ui, sans-serif; background: #141519; color: #e8e9ec; margin: 2rem auto; max-width: 880px; padding: 0 1rem; }
  h1 { font-size: 1.3rem; } h1 span { color: #ff8a3c; }
  code, textarea { font-family: ui-monospace, monospace; }
  textarea { width: 100%; background: #101116; color: #e8e9ec; border: 1px solid #33343c; border-radius: 6px; padding: 0.6rem; }
  button { background: #2a2b32; color: #e8e9ec; border: 1px solid #3a3b44; border-radius: 6px; padding: 0.55rem 1.1rem; cursor: pointer; font-weight: 600; }
  button:hover { background: #34353e; }
  button.accent { background: #ff6a00; color: #241304; border-color: #ff8a3c; }
  button.accent:hover { background: #ff7d1f; }
  .row { display: flex; gap: 0.6rem; align-items: center; margin: 0.8rem 0; flex-wrap: wrap; }
  #status { min-height: 1.4em; } .ok { color: #6fe08f; } .err { color: #ff7a6e; } .warn { color: #ffc46b; }
  .hint { color: #9ba0a8; font-size: 0.9rem; }
  #drop { border: 2px dashed #3a3b44; border-radius: 8px; padding: 1rem; text-align: center; color: #9ba0a8; margin: 0.8rem 0; }
  #drop.over { border-color: #ff8a3c; color: #ffb37a; }
</style>
</head>
<body>
<h1>REPO Level Editor <span>.repo converter</span></h1>
<p>Converts old v1 (JSON) level files to the compact v2 token format used by REPO Level Editor 2.5+. This page works fully offline. Codebook <code>__CODEC_FP__</code> with __CODEC_COUNT__ prefabs is embedded below.</p>
<div id=""drop"">Drop a .repo file here, or pick one:</div>
<div class=""row"">
  <input type=""file"" id=""file"" accept="".repo,.json,.txt"">
  <button id=""convert"" class=""accent"">Convert to v2</button>
  <a id=""download"" href=""#"" download=""converted.repo"" style=""display:none""><button class=""accent"" type=""button"">Download converted file</button></a>
</div>
<p id=""status""></p>
<p class=""hint"">Paste v1 JSON here instead of picking a file:</p>
<textarea id=""input"" rows=""10"" placeholder=""{ &quot;version&quot;: &quot;1.0&quot;, &quot;objects&quot;: [ ... ] }""></textarea>
<p class=""hint"">Converted output:</p>
<textarea id=""output"" rows=""12"" readonly></textarea>
<script>
var NAMES = __CODEC_NAMES__;
var FP = ""__CODEC_FP__"";
var fileName = ""converted.repo"";
var statusEl = document.getElementById('status');
function setStatus(msg, cls) { statusEl.textContent = msg; statusEl.className = cls || ''; }
function b36(n) { return n.toString(36); }
function q(v, m) { return Math.round((+v || 0) * m); }
function convertText(text) {
  var t = (text || '').trim();
  if (!t) throw new Error('Input is empty.');
  if (t.indexOf('REPO2') === 0) {
    var head = t.split(/\s+/).slice(0, 3).join(' ');
    if (head.indexOf(FP) >= 0) return { text: text, already: true };
    throw new Error('This file is already v2, but with a different codebook (' + head + '). This converter uses codebook ' + FP + '. Re-save the level in-game with this mod version instead.');
  }
  var data = JSON.parse(t);
  var objs = (data && data.objects) || [];
  var locals = [], localIndex = {};
  objs.forEach(function (o) {
    var name = o.prefabName;
    if (!name || name === '__SpawnPoint__') return;
    if (NAMES.indexOf(name) < 0 && !(name in localIndex)) { localIndex[name] = locals.length; locals.push(name); }
  });
  function tokenFor(name) {
    if (name === '__SpawnPoint__') return '@';
    var i = NAMES.indexOf(name);
    if (i >= 0) return 'c' + b36(i);
    return 'l' + b36(localIndex[name]);
  }
  var lines = ['REPO2 ' + FP + ' ' + NAMES.length];
  if (locals.length) lines.push('L\t' + locals.join('\t'));
  objs.forEach(function (o) {
    lines.push([tokenFor(o.prefabName), q(o.px, 100), q(o.py, 100), q(o.pz, 100), q(o.rx, 10), q(o.ry, 10), q(o.rz, 10), q(o.sx, 1000), q(o.sy, 1000), q(o.sz, 1000)].join(' '));
  });
  return { text: lines.join('\n') + '\n', already: false, count: objs.length, locals: locals.length };
}
function doConvert() {
  try {
    var result = convertText(document.getElementById('input').value);
    var out = document.getElementById('output');
    out.value = result.text;
    var blob = new Blob([result.text], { type: 'text/plain' });
    var link = document.getElementById('download');
    link.href = URL.createObjectURL(blob);
    link.download = fileName;
    link.style.display = '';
    setStatus(result.already ? 'Already in v2 format (same codebook). Download gives you a copy.' : 'Converted ' + result.count + ' objects (' + result.locals + ' local names). Download the converted file and put it in your Levels folder.', 'ok');
  } catch (e) {
    setStatus('Conversion failed: ' + e.message, 'err');
  }
}
document.getElementById('convert').addEventListener('click', doConvert);
function loadFile(file) {
  if (!file) return;
  fileName = file.name || 'converted.repo';
  var reader = new FileReader();
  reader.onload = function () {
    document.getElementById('input').value = String(reader.result);
    setStatus('Loaded ' + fileName + ' (' + file.size + ' bytes). Hit Convert.', '');
    doConvert();
  };
  reader.readAsText(file);
}
document.getElementById('file').addEventListener('change', function (e) { loadFile(e.target.files[0]); });
var drop = document.getElementById('drop');
drop.addEventListener('dragover', function (e) { e.preventDefault(); drop.classList.add('over'); });
drop.addEventListener('dragleave', function () { drop.classList.remove('over'); });
drop.addEventListener('drop', function (e) { e.preventDefault(); drop.classList.remove('over'); loadFile(e.dataTransfer.files[0]); });
</script>
</body>
</html>
";

    /// <summary>
    /// After RunManager picks the next level, the host hands the selected file to SyncRepoLevelData
    /// and swaps in the environment level that the custom file belongs to.
    /// </summary>
    [HarmonyPatch(typeof(RunManager), "SetRunLevel")]
    internal static class SetRunLevelPatch
    {
        /// <summary>
        /// Records whether the level current before the call was the arena; the postfix then
        /// changes nothing for that transition.
        /// </summary>
        private static void Prefix(RunManager __instance, out bool __state)
        {
            __state = __instance != null && SemiFunc.IsLevelArena(__instance.levelCurrent);
        }

        private static void Postfix(RunManager __instance, bool __state)
        {
            try
            {
                if (__state)
                {
                    return;
                }
                if (!SemiFunc.IsMasterClientOrSingleplayer())
                {
                    return;
                }
                // Saved before the swap below, so a regular choice at the prompt can return to
                // this level.
                lastVanillaLevel = __instance.levelCurrent;
                // The flag is cleared at every new level and set again only when a custom start
                // room actually runs.
                SetCustomActiveProp(false);
                try
                {
                    // The selected file's raw text, empty if it cannot be read, is handed to
                    // SyncRepoLevelData whenever the host is in a room and has a selection.
                    if (PhotonNetwork.InRoom && !string.IsNullOrEmpty(REPOLevelEditorPlugin.SelectedRepoLevel))
                    {
                        string raw = "";
                        try
                        {
                            raw = File.ReadAllText(Path.Combine(REPOLevelEditorPlugin.GetLevelsDirectory(), REPOLevelEditorPlugin.SelectedRepoLevel));
                        }
                        catch
                        {
                        }
                        REPOLevelEditorPlugin.SyncRepoLevelData(raw);
                    }
                }
                catch
                {
                }
                string file = CustomLevelLoader.EffectiveFile();
                if (string.IsNullOrEmpty(file))
                {
                    return;
                }
                Level source = CustomLevelLoader.GetSourceLevel(file);
                // Changes levelCurrent only when the file maps to an environment that differs from
                // the current one.
                if (source != null && !ReferenceEquals(__instance.levelCurrent, source))
                {
                    __instance.levelCurrent = source;
                    REPOLevelEditorPlugin.Log.LogInfo("Custom level: using environment level '" + source.name + "' for " + file + ".");
                }
            }
            catch (Exception e)
            {
                REPOLevelEditorPlugin.Log.LogWarning("SetRunLevel override failed: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Decides at each level start which start room coroutine runs: the prompt, the custom start
    /// room, or the original method.
    /// </summary>
    [HarmonyPatch(typeof(LevelGenerator), "StartRoomGeneration")]
    internal static class StartRoomPatch
    {
        /// <summary>
        /// Returning false with __result set replaces the original coroutine; clients, the arena
        /// and non-level runs always keep the original.
        /// </summary>
        private static bool Prefix(LevelGenerator __instance, ref IEnumerator __result)
        {
            try
            {
                if (!IsMasterForPlan())
                {
                    return true;
                }
                if (!IsCustomRunActive())
                {
                    return true;
                }
                if (CustomLevelLoader.ShouldPrompt(__instance))
                {
                    // The prompt claims this generator before any plan exists, so EnsurePlan
                    // returns null until PromptStartRoom resets the markers for a custom choice.
                    promptedGenerator = __instance;
                    planGenerator = __instance;
                    activePlan = null;
                    SetCustomActiveProp(false);
                    __result = PromptStartRoom(__instance);
                    return false;
                }
                // No file means no custom level; the room flag is cleared so clients show the
                // normal name.
                if (string.IsNullOrEmpty(CustomLevelLoader.EffectiveFile()))
                {
                    SetCustomActiveProp(false);
                    return true;
                }
                // A plan that fails to build also falls back to procedural generation.
                CustomLevelLoader.LevelPlan plan = CustomLevelLoader.EnsurePlan(__instance);
                if (plan == null)
                {
                    SetCustomActiveProp(false);
                    return true;
                }
                SetCustomActiveProp(true);
                __result = CustomStartRoom(__instance, plan);
                return false;
            }
            catch (Exception e)
            {
                REPOLevelEditorPlugin.Log.LogWarning("Custom start room hook failed, using procedural: " + e.Message);
                return true;
            }
        }
    }

    // Captures the audio output of the local TTS AudioSource while armed.
    private sealed class TtsCapture : MonoBehaviour
    {
        /// <summary>
        /// Interleaved samples gathered while armed; grows for as long as capture stays armed.
        /// </summary>
        private readonly List<float> data = new List<float>();
        /// <summary>
        /// Lock shared by the audio thread callback and the main thread Clear and Snapshot calls.
        /// </summary>
        private readonly object gate = new object();
        /// <summary>
        /// Channel count from the latest callback; 2 until one arrives.
        /// </summary>
        internal int Channels = 2;
        /// <summary>
        /// Set by AnnounceRoutine around the speech; the filter copies nothing while it is false.
        /// </summary>
        internal bool Armed;

        internal void Clear()
        {
            lock (gate)
            {
                data.Clear();
            }
        }

        /// <summary>
        /// Returns a copy, so the caller can use it while the callback keeps running.
        /// </summary>
        internal float[] Snapshot()
        {
            lock (gate)
            {
                return data.ToArray();
            }
        }

        /// <summary>
        /// Unity calls this on the audio thread for the AudioSource on the same object; the buffer
        /// is copied and not modified, so the audio still plays as usual.
        /// </summary>
        private void OnAudioFilterRead(float[] audioData, int channels)
        {
            if (!Armed)
            {
                return;
            }
            lock (gate)
            {
                data.AddRange(audioData);
                Channels = channels;
            }
        }
    }

    /// <summary>
    /// While an announcement clip plays, each transmit tick ends with the recorder's recording and
    /// transmission forced on after the original tick has run.
    /// </summary>
    [HarmonyPatch(typeof(PlayerVoiceChat), "TransmitEnabledTick")]
    internal static class VoiceTransmitPatch
    {
        private static void Postfix(PlayerVoiceChat __instance)
        {
            if (!CustomLevelLoader.announcingVoice)
            {
                return;
            }
            try
            {
                object rec = GetRecorderObj(__instance);
                if (rec == null)
                {
                    return;
                }
                Type recType = rec.GetType();
                PropertyInfo rp = recType.GetProperty("RecordingEnabled", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                PropertyInfo tp = recType.GetProperty("TransmitEnabled", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (rp != null)
                {
                    rp.SetValue(rec, true);
                }
                if (tp != null)
                {
                    tp.SetValue(rec, true);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// On other players' machines, an announcement that arrives as chat is also spoken aloud.
    /// </summary>
    [HarmonyPatch(typeof(PlayerAvatar), "ChatMessageSendRPC")]
    internal static class ChatSpeakPatch
    {
        /// <summary>
        /// Acts only on the announcement text, only for another player's avatar and only outside
        /// the Main game state; the message is spoken with that player's TTS voice, with the locale
        /// defaulting to en-US.
        /// </summary>
        private static void Postfix(PlayerAvatar __instance, string _message, bool crouching, string _localeCode)
        {
            try
            {
                if (_message != CustomLevelLoader.SelectingAnnouncement)
                {
                    return;
                }
                if (__instance == null || (__instance.photonView != null && __instance.photonView.IsMine))
                {
                    return;
                }
                if (GameDirector.instance != null && GameDirector.instance.currentState == GameDirector.gameState.Main)
                {
                    return;
                }
                TTSVoice tts = CustomLevelLoader.GetTtsVoice(__instance);
                if (tts != null)
                {
                    tts.TTSSpeakNow(_message, crouching, _localeCode ?? "en-US");
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Before module generation starts, the host applies the plan once per generator: it may raise
    /// the view id limit, replaces the grid and spawns props and spawn markers.
    /// </summary>
    [HarmonyPatch(typeof(LevelGenerator), "ModuleGeneration")]
    internal static class ModuleGenerationPatch
    {
        private static void Prefix(LevelGenerator __instance)
        {
            try
            {
                if (!IsMasterForPlan())
                {
                    return;
                }
                if (!IsCustomRunActive())
                {
                    return;
                }
                LevelPlan plan = CustomLevelLoader.EnsurePlan(__instance);
                if (plan == null)
                {
                    return;
                }
                // Checked after EnsurePlan, so a generator that already had its grid applied is
                // left alone on a repeated call.
                if (ReferenceEquals(gridAppliedGenerator, __instance))
                {
                    return;
                }
                gridAppliedGenerator = __instance;
                // The view id limit is raised before anything is spawned through Photon.
                CustomLevelLoader.EnsureViewIdPool(plan);
                CustomLevelLoader.ApplyGrid(__instance, plan);
                CustomLevelLoader.SpawnPropsAndMarkers(__instance, plan);
                REPOLevelEditorPlugin.Log.LogInfo("Custom level plan applied: " + CustomLevelLoader.EffectiveFile() + " (" + plan.byTile.Count + " modules, " + plan.props.Count + " props, " + plan.spawns.Count + " spawn points, grid " + plan.width + "x" + plan.height + ")");
            }
            catch (Exception e)
            {
                REPOLevelEditorPlugin.Log.LogError("Custom level grid apply failed: " + e);
            }
        }
    }

    // Replaces the module planned for a tile with the saved prefab and rotation.
    [HarmonyPatch(typeof(LevelGenerator), "PlanModule")]
    internal static class PlanModulePatch
    {
        /// <summary>
        /// Runs after the generator has planned a module for a tile; when the plan has a module
        /// there, a spawn entry for that tile gets the saved prefab and the saved yaw around the
        /// vertical axis.
        /// </summary>
        private static void Postfix(LevelGenerator __instance, int _x, int _y)
        {
            try
            {
                if (activePlan == null || !ReferenceEquals(planGenerator, __instance))
                {
                    return;
                }
                if (CustomLevelLoader.SpawnPrefabField == null || CustomLevelLoader.SpawnRotationField == null || CustomLevelLoader.SpawnXField == null || CustomLevelLoader.SpawnYField == null || CustomLevelLoader.ModuleSpawnsField == null)
                {
                    return;
                }
                ModuleEntry entry;
                if (!activePlan.byTile.TryGetValue(CustomLevelLoader.TileKey(_x, _y), out entry))
                {
                    return;
                }
                IList spawns = CustomLevelLoader.ModuleSpawnsField.GetValue(__instance) as IList;
                if (spawns == null)
                {
                    return;
                }
                // Searched from the end, so the most recently added entry for the tile is the one
                // changed.
                for (int i = spawns.Count - 1; i >= 0; i--)
                {
                    object spawnItem = spawns[i];
                    if (spawnItem == null)
                    {
                        continue;
                    }
                    if ((int)CustomLevelLoader.SpawnXField.GetValue(spawnItem) == _x && (int)CustomLevelLoader.SpawnYField.GetValue(spawnItem) == _y)
                    {
                        CustomLevelLoader.SpawnPrefabField.SetValue(spawnItem, entry.prefab);
                        CustomLevelLoader.SpawnRotationField.SetValue(spawnItem, new Vector3(0f, entry.rotation, 0f));
                        return;
                    }
                }
                REPOLevelEditorPlugin.Log.LogWarning("Custom level: no planned spawn found for tile " + _x + "," + _y + " (" + entry.prefabName + ")");
            }
            catch (Exception e)
            {
                REPOLevelEditorPlugin.Log.LogWarning("PlanModule rewrite failed: " + e.Message);
            }
        }
    }

    // Restores the planned module types (including mega) on the grid before block objects are generated.
    [HarmonyPatch(typeof(LevelGenerator), "GenerateBlockObjects")]
    internal static class BlockObjectsPatch
    {
        /// <summary>
        /// Writes the plan's own module types back, so tiles planned as mega rooms, which ApplyGrid
        /// entered as Normal, are Mega again when block objects are generated.
        /// </summary>
        private static void Prefix(LevelGenerator __instance)
        {
            try
            {
                if (activePlan == null || !ReferenceEquals(planGenerator, __instance))
                {
                    return;
                }
                if (CustomLevelLoader.LevelGridField == null)
                {
                    return;
                }
                LevelGenerator.Tile[,] grid = CustomLevelLoader.LevelGridField.GetValue(__instance) as LevelGenerator.Tile[,];
                if (grid == null)
                {
                    return;
                }
                foreach (ModuleEntry entry in activePlan.byTile.Values)
                {
                    if (entry.gx < 0 || entry.gx >= grid.GetLength(0) || entry.gy < 0 || entry.gy >= grid.GetLength(1))
                    {
                        continue;
                    }
                    grid[entry.gx, entry.gy].type = entry.planType;
                }
            }
            catch (Exception e)
            {
                REPOLevelEditorPlugin.Log.LogWarning("Block object type fix failed: " + e.Message);
            }
        }
    }

    [HarmonyPatch(typeof(ValuableDirector), "SetupHost")]
    internal static class ValuableSetupPatch
    {
        /// <summary>
        /// Replaces the host's valuable setup when the plan has saved valuables. The director's
        /// target count and total value are set from the totals gathered while spawning, cosmetic
        /// world objects are set to zero and the maximum is raised if needed; the original setup is
        /// skipped and SuppressValuableSetup finishes it.
        /// </summary>
        private static bool Prefix(ValuableDirector __instance, ref IEnumerator __result)
        {
            try
            {
                if (!SemiFunc.IsMasterClientOrSingleplayer())
                {
                    return true;
                }
                if (!IsCustomRunActive())
                {
                    return true;
                }
                if (activePlan == null)
                {
                    return true;
                }
                if (!activePlan.props.Exists(delegate(PropEntry p) { return p.isValuable; }))
                {
                    // All saved props were non valuables, let vanilla use its generated numbers.
                    return true;
                }
                SetDirectorField(__instance, "valuableTargetAmount", pendingValuableTarget);
                SetDirectorField(__instance, "totalCurrentValue", pendingTotalCurrent);
                // No cosmetic world objects are generated for custom levels.
                SetDirectorField(__instance, "cosmeticWorldObjectTargetAmount", 0);
                object totalMaxObj = GetDirectorField(__instance, "totalMaxAmount");
                // Defaults to 50 when the field is missing or not an int; 64 saved valuables
                // against a maximum of 50 raise the maximum to 64.
                int totalMax = (totalMaxObj is int) ? (int)totalMaxObj : 50;
                if (pendingValuableTarget > totalMax)
                {
                    SetDirectorField(__instance, "totalMaxAmount", pendingValuableTarget);
                }
                // In multiplayer the new targets are sent to all players through the director's
                // PhotonView.
                if (GameManager.instance != null && GameManager.instance.gameMode != 0)
                {
                    PhotonView directorView = GetDirectorField(__instance, "PhotonView") as PhotonView;
                    if (directorView != null)
                    {
                        directorView.RPC("ValuablesTargetSetRPC", RpcTarget.All, new object[] { pendingValuableTarget });
                        directorView.RPC("CosmeticWorldObjectTargetSetRPC", RpcTarget.All, new object[] { 0 });
                    }
                }
                // Volumes and the switch are still set up before the replacement coroutine waits
                // for them.
                __instance.VolumesAndSwitchSetup();
                __result = SuppressValuableSetup(__instance);
                REPOLevelEditorPlugin.Log.LogInfo("Custom level: using " + pendingValuableTarget + " saved valuables (procedural valuables suppressed).");
                return false;
            }
            catch (Exception e)
            {
                REPOLevelEditorPlugin.Log.LogWarning("Valuable suppression failed, using procedural: " + e.Message);
                return true;
            }
        }
    }

    // In multiplayer runs with a custom plan, prefab preparation runs without the spare copies.
    [HarmonyPatch(typeof(LevelGenerator), "PrefabsPrepare")]
    internal static class PrefabsPreparePatch
    {
        /// <summary>
        /// Set while this prefix calls PrefabsPrepare again through reflection, so the nested call
        /// runs the original unchanged instead of re-entering this replacement.
        /// </summary>
        private static bool bypass;

        /// <summary>
        /// Acts only on a call with spare paths, in a networked game, for the generator of the
        /// active plan; the same prefabs and resource paths are passed on with null spare paths,
        /// and the resulting enumerator replaces the original.
        /// </summary>
        private static bool Prefix(LevelGenerator __instance, IEnumerable<PrefabRef> _prefabs, IEnumerable<string> _resourcePaths, IEnumerable<string> _sparePaths, ref IEnumerator __result)
        {
            try
            {
                if (bypass)
                {
                    return true;
                }
                if (_sparePaths == null)
                {
                    return true;
                }
                if (GameManager.instance == null || GameManager.instance.gameMode == 0)
                {
                    return true;
                }
                if (activePlan == null || !ReferenceEquals(planGenerator, __instance))
                {
                    return true;
                }
                bypass = true;
                try
                {
                    MethodInfo m = typeof(LevelGenerator).GetMethod("PrefabsPrepare", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    if (m == null)
                    {
                        return true;
                    }
                    __result = m.Invoke(__instance, new object[] { _prefabs, _resourcePaths, null }) as IEnumerator;
                    if (__result == null)
                    {
                        return true;
                    }
                    REPOLevelEditorPlugin.Log.LogInfo("Custom level: skipping spare-copy preparation for prefab preload (multiplayer).");
                    return false;
                }
                finally
                {
                    // Cleared as soon as Invoke returns, because the nested call's prefix runs
                    // during Invoke.
                    bypass = false;
                }
            }
            catch
            {
                return true;
            }
        }
    }

    /// <summary>
    /// Each time the loading animation starts, the ticker is ensured and the level name is checked
    /// once.
    /// </summary>
    [HarmonyPatch(typeof(LoadingUI), "LevelAnimationStart")]
    internal static class LoadingNamePatch
    {
        private static void Postfix(LoadingUI __instance)
        {
            try
            {
                EnsureLoadingTicker();
                RefreshLoadingText();
            }
            catch
            {
            }
        }
    }

    // Refreshes the loading screen level name four times a second while a level generator exists.
    private sealed class LoadingTextTicker : MonoBehaviour
    {
        private float timer;

        /// <summary>
        /// Accumulates frame time and refreshes once it reaches 0.25 seconds, skipping the refresh
        /// while no generator exists.
        /// </summary>
        private void Update()
        {
            timer += Time.deltaTime;
            if (timer < 0.25f)
            {
                return;
            }
            timer = 0f;
            if (LevelGenerator.Instance == null)
            {
                return;
            }
            CustomLevelLoader.RefreshLoadingText();
        }
    }

    // IMGUI window for the level choice prompt.
    private sealed class LevelChoicePrompt : MonoBehaviour
    {
        /// <summary>
        /// Scroll position of the file list, kept between frames.
        /// </summary>
        private Vector2 scrollPos;

        /// <summary>
        /// Draws nothing unless the prompt is active. Example heights: 3 files give 205 + 108 = 313
        /// pixels, and 10 files would give 565, capped at 560. The window is centred, and the GUI
        /// colours are restored after drawing.
        /// </summary>
        private void OnGUI()
        {
            if (!CustomLevelLoader.promptActive)
            {
                return;
            }
            Color prevBg = GUI.backgroundColor;
            Color prevColor = GUI.color;
            GUI.backgroundColor = new Color(0.09f, 0.09f, 0.12f, 0.97f);
            GUI.color = Color.white;
            float w = 480f;
            float h = Mathf.Min(560f, 205f + CustomLevelLoader.promptFiles.Length * 36f);
            Rect rect = new Rect((Screen.width - w) / 2f, (Screen.height - h) / 2f, w, h);
            GUI.Window(9182, rect, DrawWindow, "REPO Level Editor");
            GUI.backgroundColor = prevBg;
            GUI.color = prevColor;
        }

        private void DrawWindow(int id)
        {
            GUILayout.Label("Start of level - custom or regular?");
            string current = CustomLevelLoader.promptCurrent;
            GUILayout.Label(string.IsNullOrEmpty(current) ? "No custom level is selected." : ("Selected custom level: " + current));
            GUILayout.Space(6f);
            if (GUILayout.Button("Regular Level", GUILayout.Height(38f)))
            {
                Choose(false, null);
            }
            GUILayout.Space(8f);
            GUILayout.Label("Custom levels:");
            // Allows 36 pixels per file, at least 80 and at most 260: 1 file gives 80, 3 give 108,
            // and 8 give 260 instead of 288.
            float listH = Mathf.Min(260f, Mathf.Max(80f, CustomLevelLoader.promptFiles.Length * 36f));
            scrollPos = GUILayout.BeginScrollView(scrollPos, GUILayout.Height(listH));
            foreach (string f in CustomLevelLoader.promptFiles)
            {
                // The current selection is marked with a leading arrow.
                if (GUILayout.Button((f == current ? "> " : "") + f, GUILayout.Height(32f)))
                {
                    Choose(true, f);
                }
            }
            GUILayout.EndScrollView();
            GUILayout.Space(6f);
            GUILayout.Label("Regular applies to this level only; your selection is kept.");
            GUILayout.Label("Everyone is waiting in the loading screen.");
        }

        /// <summary>
        /// Stores the choice for PromptStartRoom and hides the window at once.
        /// </summary>
        private static void Choose(bool custom, string file)
        {
            CustomLevelLoader.promptChoiceIsCustom = custom;
            CustomLevelLoader.promptChoiceFile = file;
            CustomLevelLoader.promptChoiceMade = true;
            CustomLevelLoader.promptActive = false;
        }
    }

    /// <summary>
    /// One room module in the plan, keyed by its shifted grid tile.
    /// </summary>
    private sealed class ModuleEntry
    {
        public string prefabName;
        public PrefabRef prefab;
        /// <summary>
        /// Type from the database, Mega included; gridType is what ApplyGrid writes, Normal for
        /// mega rooms.
        /// </summary>
        public Module.Type planType;
        public Module.Type gridType;
        public int gx;
        public int gy;
        /// <summary>
        /// Yaw relative to the start room, in degrees.
        /// </summary>
        public float rotation;
    }

    /// <summary>
    /// A freely placed prefab with a transform relative to the start room.
    /// </summary>
    private sealed class PropEntry
    {
        public string prefabName;
        public PrefabRef prefab;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 scale;
        /// <summary>
        /// Whether the prefab carries a ValuableObject, decided when the plan is built.
        /// </summary>
        public bool isValuable;
    }

    /// <summary>
    /// A player spawn point relative to the start room.
    /// </summary>
    private sealed class SpawnEntry
    {
        public Vector3 position;
        public Quaternion rotation;
    }

    /// <summary>
    /// Result of BuildPlan for one level.
    /// </summary>
    private sealed class LevelPlan
    {
        public PrefabRef startPrefab;
        public int width;
        public int height;
        /// <summary>
        /// Column of the start room; the grid is 2 * half columns wide.
        /// </summary>
        public int half;
        /// <summary>
        /// Modules by the TileKey of their shifted column and row.
        /// </summary>
        public readonly Dictionary<long, CustomLevelLoader.ModuleEntry> byTile = new Dictionary<long, CustomLevelLoader.ModuleEntry>();
        public readonly List<CustomLevelLoader.PropEntry> props = new List<CustomLevelLoader.PropEntry>();
        public readonly List<CustomLevelLoader.SpawnEntry> spawns = new List<CustomLevelLoader.SpawnEntry>();
    }
}
