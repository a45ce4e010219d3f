// Stand-in for the game's own start-up, which the real game does from its scenes and assets: reads
// the content file (levels with their rooms and valuables, enemies, carts), builds the prefabs and
// registers them in Resources, creates the persistent managers and the players' avatars, registers
// the main menu and level scenes, and loads the main menu. The host example calls only this class.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Photon.Pun;
using Photon.Voice.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

public static class GameBoot
{
    static GameObject assets;
    static readonly Dictionary<string, PrefabRef> valuables = new Dictionary<string, PrefabRef>();
    static readonly Dictionary<string, LevelValuables> presets = new Dictionary<string, LevelValuables>();
    static readonly Dictionary<string, PrefabRef> rooms = new Dictionary<string, PrefabRef>();
    static readonly Dictionary<string, PrefabRef> enemyRefs = new Dictionary<string, PrefabRef>();
    static PlayerAvatar remoteAvatar;
    static int roomCount;

    static readonly string[] ValuableSizes = { "tiny", "small", "medium", "big", "wide", "tall", "veryTall" };
    static readonly Vector3[] ValuableBoxes =
    {
        new Vector3(0.2f, 0.2f, 0.2f), new Vector3(0.4f, 0.4f, 0.4f), new Vector3(0.7f, 0.7f, 0.7f), new Vector3(1.2f, 1.2f, 1.2f),
        new Vector3(2f, 0.8f, 1f), new Vector3(0.6f, 2f, 0.6f), new Vector3(0.8f, 3f, 0.8f)
    };

    /// <summary>Boots the game from its content file and loads the main menu scene.</summary>
    public static void Boot(string contentFile)
    {
        assets = Engine.AsAsset(new GameObject("Game Assets"));
        assets.SetActive(false);

        GameObject managers = new GameObject("Game Managers");
        Object.DontDestroyOnLoad(managers);
        RunManager run = managers.AddComponent<RunManager>();
        managers.AddComponent<GameManager>();
        managers.AddComponent<GameDirector>();
        EnemyDirector enemies = managers.AddComponent<EnemyDirector>();
        managers.AddComponent<LocalizationManager>();

        LoadContent(contentFile, run, enemies);

        GameObject loading = new GameObject("Loading UI");
        Object.DontDestroyOnLoad(loading);
        LoadingUI ui = loading.AddComponent<LoadingUI>();
        GameObject label = new GameObject("Level Name", typeof(RectTransform));
        label.transform.SetParent(loading.transform, false);
        ui.levelNameText = label.AddComponent<TextMeshProUGUI>();

        PlayerAvatar.instance = MakeAvatar("Player", true);
        remoteAvatar = MakeAvatar("Remote Player", false);

        Engine.SceneBuilders["Main"] = BuildMainMenu;
        Engine.SceneBuilders["Level"] = BuildLevelScene;
        SceneManager.LoadScene("Main");
    }

    /// <summary>Starts a level as the game does; null lets the game pick the level.</summary>
    public static void StartRun(string levelName)
    {
        RunManager run = RunManager.instance;
        if (levelName != null)
        {
            Level level = run.levels.Concat(new[] { run.levelArena }).FirstOrDefault(l => l != null &&
                (string.Equals(l.name, levelName, StringComparison.OrdinalIgnoreCase) || string.Equals(l.NarrativeName, levelName, StringComparison.OrdinalIgnoreCase)));
            if (level == null) throw new ArgumentException($"no level \"{levelName}\" (levels: {string.Join(", ", run.levels.Select(l => l.name))})");
            run.levelNext = level;
        }
        run.ChangeLevel();
    }

    public static void SetMultiplayer(bool multiplayer) { GameManager.instance.gameMode = multiplayer ? 1 : 0; }

    /// <summary>Another player's avatar receives a chat message, as its RPC arrives.</summary>
    public static void RemoteChat(string text)
    {
        remoteAvatar.photonView.RPC("ChatMessageSendRPC", RpcTarget.All, text, false, "en-US");
    }

    // ---- content ----------------------------------------------------------------------------

    // One entry a line, "#" starts a comment:
    //   preset NAME                       a valuable preset, filled by the size lines after it:
    //   SIZE: NAME MIN-MAX; ...           tiny, small, medium, big, wide, tall or veryTall valuables
    //   level NAME | NARRATIVE | ROOMS    a run level and the number of rooms its generator plans
    //   arena NAME | NARRATIVE            the arena level (not among the run's levels)
    //   LIST: ROOM; ...                   start, normal1-3, passage1-3, deadend1-3, extraction1-3,
    //                                     mega1-3 or special rooms of the level above
    //   valuables: PRESET; ...            the level's valuable presets
    //   enemy 1|2|3: NAME + NAME; ...     enemy setups (their spawn objects) of that difficulty
    //   cart PATH | NAME                  an item cart loadable at that Resources path
    static void LoadContent(string file, RunManager run, EnemyDirector enemies)
    {
        LevelValuables preset = null;
        Level level = null;
        int lineNo = 0;
        foreach (string raw in File.ReadAllLines(file))
        {
            lineNo++;
            string line = raw.Split('#')[0].Trim();
            if (line.Length == 0) continue;
            int colon = line.IndexOf(':'), space = line.IndexOf(' ');
            string head = colon >= 0 && (space < 0 || colon < space) ? line.Substring(0, colon) : space >= 0 ? line.Substring(0, space) : line;
            string[] bar = line.Substring(head.Length).TrimStart(':').Split('|').Select(s => s.Trim()).ToArray();
            IEnumerable<string> items = colon >= 0 ? line.Substring(colon + 1).Split(';').Select(s => s.Trim()).Where(s => s.Length > 0) : new string[0];
            switch (head)
            {
                case "preset":
                    preset = ScriptableObject.CreateInstance<LevelValuables>();
                    preset.name = bar[0];
                    presets[preset.name] = preset;
                    level = null;
                    break;
                case "level":
                case "arena":
                    level = ScriptableObject.CreateInstance<Level>();
                    level.name = bar[0];
                    level.NarrativeName = bar.Length > 1 ? bar[1] : bar[0];
                    level.ModuleAmount = bar.Length > 2 ? int.Parse(bar[2], CultureInfo.InvariantCulture) : 0;
                    // Each loading graphic is a bare Sprite with only a name and no texture,
                    // unlike the game's loading images; DescribeLevel prints these names.
                    level.LoadingGraphic01 = new Sprite { name = level.NarrativeName + " Loading 1" };
                    level.LoadingGraphic02 = new Sprite { name = level.NarrativeName + " Loading 2" };
                    level.LoadingGraphic03 = new Sprite { name = level.NarrativeName + " Loading 3" };
                    if (head == "arena") run.levelArena = level; else run.levels.Add(level);
                    preset = null;
                    break;
                case "enemy":
                    int difficulty = int.Parse(line.Substring(space + 1, colon - space - 1).Trim(), CultureInfo.InvariantCulture);
                    List<EnemySetup> list = difficulty == 1 ? enemies.enemiesDifficulty1 : difficulty == 2 ? enemies.enemiesDifficulty2 : enemies.enemiesDifficulty3;
                    foreach (string setupText in items)
                    {
                        EnemySetup setup = ScriptableObject.CreateInstance<EnemySetup>();
                        setup.name = "Enemy Setup - " + setupText;
                        foreach (string enemyName in setupText.Split('+').Select(s => s.Trim()))
                            setup.spawnObjects.Add(EnemyRef(enemyName));
                        list.Add(setup);
                    }
                    break;
                case "cart":
                    Register(MakeCart(bar[1]), bar[0]);
                    break;
                case "valuables":
                    foreach (string name in items)
                        level.ValuablePresets.Add(presets.TryGetValue(name, out LevelValuables p) ? p : throw new FormatException($"{file}:{lineNo}: no preset {name}"));
                    break;
                default:
                    int size = Array.IndexOf(ValuableSizes, head);
                    if (size >= 0 && preset != null)
                        foreach (string item in items) preset.For((ValuableVolume.Type)size).Add(Valuable(item, (ValuableVolume.Type)size));
                    else if (level != null && RoomList(level, head) is (List<PrefabRef> roomList, Module.Type type))
                        foreach (string name in items) roomList.Add(Room(name, type));
                    else throw new FormatException($"{file}:{lineNo}: cannot read \"{line}\"");
                    break;
            }
        }
    }

    static (List<PrefabRef>, Module.Type)? RoomList(Level level, string key)
    {
        if (key == "start") return (level.StartRooms, Module.Type.StartRoom);
        if (key == "special") return (level.ModulesSpecial, Module.Type.Special);
        foreach (Module.Type type in new[] { Module.Type.Normal, Module.Type.Passage, Module.Type.DeadEnd, Module.Type.Extraction, Module.Type.Mega })
        {
            string prefix = type.ToString().ToLowerInvariant();
            if (key.Length == prefix.Length + 1 && key.StartsWith(prefix) && key[prefix.Length] >= '1' && key[prefix.Length] <= '3')
                return (level.Tiers(type)[key[prefix.Length] - '1'], type);
        }
        return null;
    }

    static PrefabRef Register(GameObject prefab, string path)
    {
        Resources.Register(path, prefab);
        return PrefabRef.Create(prefab.name, path);
    }

    // Prefabs live under an inactive holder outside every scene, so they never run or get found.
    static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(assets.transform, false);
        return go;
    }

    static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    static BoxCollider Box(GameObject go, Vector3 center, Vector3 size)
    {
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.center = center;
        box.size = size;
        return box;
    }

    // A 15 x 15 room with a floor and a path point. The floor's top stands a millimetre above y 0,
    // so a click on a placed room hits the room, not the editor's ground. The start room lies behind
    // its doorway at the origin and holds the truck and four player spawn points; other rooms are
    // centred on their tile and have four valuable volumes.
    static PrefabRef Room(string name, Module.Type type)
    {
        if (rooms.TryGetValue(name, out PrefabRef known)) return known;
        GameObject go = Prefab(name);
        go.AddComponent<Module>().type = type;
        float back = type == Module.Type.StartRoom ? -7.5f : 0f;
        Box(go, new Vector3(0f, -0.099f, back), new Vector3(15f, 0.2f, 15f));
        Child(go, "Level Point", new Vector3(0f, 0f, back)).AddComponent<LevelPoint>().Truck = type == Module.Type.StartRoom;
        if (type == Module.Type.StartRoom)
        {
            int n = 0;
            foreach (Vector3 p in new[] { new Vector3(-2f, 0f, -10f), new Vector3(2f, 0f, -10f), new Vector3(-2f, 0f, -6f), new Vector3(2f, 0f, -6f) })
                Child(go, "Spawn Point " + ++n, p).AddComponent<SpawnPoint>();
        }
        else
        {
            int k = 0;
            foreach (Vector3 p in new[] { new Vector3(-4f, 0f, -4f), new Vector3(4f, 0f, -4f), new Vector3(-4f, 0f, 4f), new Vector3(4f, 0f, 4f) })
            {
                var size = (ValuableVolume.Type)((roomCount + k++) % 7);
                Child(go, "Valuable Volume - " + size, p).AddComponent<ValuableVolume>().VolumeType = size;
            }
            roomCount++;
        }
        return rooms[name] = Register(go, "Modules/" + name);
    }

    // "NAME MIN-MAX": a valuable of that size worth between MIN and MAX dollars.
    static PrefabRef Valuable(string item, ValuableVolume.Type size)
    {
        int cut = item.LastIndexOf(' ');
        string name = item.Substring(0, cut).Trim();
        if (valuables.TryGetValue(name, out PrefabRef known)) return known;
        string[] range = item.Substring(cut + 1).Split('-');
        GameObject go = Prefab(name);
        ValuableObject v = go.AddComponent<ValuableObject>();
        v.valueMin = float.Parse(range[0], CultureInfo.InvariantCulture);
        v.valueMax = float.Parse(range[1], CultureInfo.InvariantCulture);
        Vector3 box = ValuableBoxes[(int)size];
        Box(go, new Vector3(0f, box.y / 2f, 0f), box);
        go.AddComponent<Rigidbody>();
        return valuables[name] = Register(go, "Valuables/" + name);
    }

    // Enemies lie at the top of Resources, their path being their name.
    static PrefabRef EnemyRef(string name)
    {
        if (enemyRefs.TryGetValue(name, out PrefabRef known)) return known;
        GameObject go = Prefab(name);
        go.AddComponent<Enemy>();
        Box(go, new Vector3(0f, 1f, 0f), new Vector3(1f, 2f, 1f));
        go.AddComponent<Rigidbody>();
        return enemyRefs[name] = Register(go, name);
    }

    static GameObject MakeCart(string name)
    {
        GameObject go = Prefab(name);
        Box(go, new Vector3(0f, 0.6f, 0f), new Vector3(1.4f, 1.2f, 2.2f));
        go.AddComponent<Rigidbody>();
        go.AddComponent<AudioSource>();
        Child(go, "Cart Light", new Vector3(0f, 1.5f, 1f)).AddComponent<Light>();
        return go;
    }

    static PlayerAvatar MakeAvatar(string playerName, bool local)
    {
        var go = new GameObject("Player Avatar - " + playerName);
        Object.DontDestroyOnLoad(go);
        // In PUN, a PhotonView's ownership comes from the network and is read through IsMine. Here
        // the other player's avatar is marked as remote by a flag set when it is made.
        go.AddComponent<PhotonView>().IsRemote = !local;
        PlayerAvatar avatar = go.AddComponent<PlayerAvatar>();
        avatar.playerName = playerName;
        GameObject voice = Child(go, "Voice", Vector3.zero);
        PlayerVoiceChat chat = voice.AddComponent<PlayerVoiceChat>();
        if (local) chat.SetRecorder(voice.AddComponent<Recorder>());
        GameObject speech = Child(voice, "TTS Voice", Vector3.zero);
        speech.AddComponent<AudioSource>();
        chat.ttsVoice = speech.AddComponent<TTSVoice>();
        chat.ttsVoice.playerAvatar = avatar;
        avatar.voiceChat = chat;
        return avatar;
    }

    // ---- scenes -----------------------------------------------------------------------------

    static void BuildMainMenu(Scene scene)
    {
        GameObject cam = new GameObject("Main Menu Camera");
        cam.AddComponent<Camera>();
        cam.AddComponent<AudioListener>();
        new GameObject("Main Menu");
        GameDirector.instance.currentState = GameDirector.gameState.Main;
        LoadingUI.instance.StopLoading();
    }

    static void BuildLevelScene(Scene scene)
    {
        GameObject gen = new GameObject("Level Generator");
        LevelGenerator lg = gen.AddComponent<LevelGenerator>();
        lg.LevelParent = new GameObject("Level");
        lg.EnemyParent = new GameObject("Enemies");
        GameObject director = new GameObject("Valuable Director");
        director.AddComponent<PhotonView>();
        director.AddComponent<ValuableDirector>();
    }

    // ---- the level as it stands -------------------------------------------------------------

    /// <summary>The level as it stands: environment, loading screen, modules, props, spawn points, valuable figures.</summary>
    public static string DescribeLevel()
    {
        var sb = new StringBuilder();
        LevelGenerator lg = LevelGenerator.Instance;
        Level env = lg != null && lg.Level != null ? lg.Level : RunManager.instance.levelCurrent;
        sb.AppendLine(env == null ? "environment level: none"
            : $"environment level: {env.name} \"{env.NarrativeName}\" (loading graphics: {string.Join(", ", new[] { env.LoadingGraphic01, env.LoadingGraphic02, env.LoadingGraphic03 }.Select(g => g != null ? g.name : "none"))})");
        sb.AppendLine($"loading screen: \"{LoadingUI.instance.levelNameText.text}\"{(LoadingUI.instance.loadingActive ? " (showing)" : "")}");
        sb.AppendLine($"game state: {GameDirector.instance.currentState}, game mode: {(SemiFunc.IsMultiplayer() ? "multiplayer" : "singleplayer")}");
        if (lg == null) { sb.Append("no level scene"); return sb.ToString(); }
        sb.AppendLine($"generator: state {lg.State}, generated {lg.Generated}, grid {lg.LevelWidth}x{lg.LevelHeight}, {lg.PreparedPrefabs.Count} prefabs prepared, {lg.SpareCopies} spare copies, {lg.BlockObjectCount} block objects");
        Scene scene = lg.gameObject.scene;

        List<Module> modules = Object.FindObjectsOfType<Module>().Where(m => m.gameObject.scene == scene).ToList();
        sb.AppendLine($"modules: {modules.Count}");
        foreach (Module m in modules)
        {
            Vector3 p = m.transform.position;
            string tile = m.type == Module.Type.StartRoom ? "start room"
                : $"tile {Mathf.RoundToInt(p.x / 15f) + lg.LevelWidth / 2},{Mathf.RoundToInt((p.z - 7.5f) / 15f)}";
            sb.AppendLine($"  {Clean(m.name)} [{m.type}] {tile} pos {p} yaw {Angle(m.transform.eulerAngles.y)}");
        }

        var props = new List<GameObject>();
        foreach (GameObject parent in new[] { lg.LevelParent, lg.EnemyParent })
            if (parent != null)
                foreach (Transform c in parent.transform)
                    if (c.gameObject.activeInHierarchy && c.GetComponent<Module>() == null && c.GetComponent<SpawnPoint>() == null) props.Add(c.gameObject);
        foreach (ValuableObject v in Object.FindObjectsOfType<ValuableObject>())
            if (v.gameObject.scene == scene && !props.Contains(v.gameObject)) props.Add(v.gameObject);
        sb.AppendLine($"props: {props.Count}");
        foreach (GameObject go in props)
        {
            ValuableObject v = go.GetComponent<ValuableObject>();
            string kind = v != null ? $"valuable ${v.dollarValueCurrent:0}" : go.GetComponent<Enemy>() != null ? "enemy" : "item";
            Vector3 e = go.transform.eulerAngles, s = go.transform.localScale;
            sb.AppendLine($"  {Clean(go.name)} [{kind}] pos {go.transform.position} rot ({Angle(e.x)}, {Angle(e.y)}, {Angle(e.z)}){(s == Vector3.one ? "" : " scale " + s)}");
        }

        List<SpawnPoint> spawns = Object.FindObjectsOfType<SpawnPoint>().Where(sp => sp.gameObject.scene == scene).ToList();
        sb.AppendLine($"spawn points: {spawns.Count}");
        foreach (SpawnPoint sp in spawns) sb.AppendLine($"  pos {sp.transform.position} yaw {Angle(sp.transform.eulerAngles.y)}");

        ValuableDirector vd = ValuableDirector.instance;
        List<ValuableObject> placed = Object.FindObjectsOfType<ValuableObject>().Where(v => v.gameObject.scene == scene).ToList();
        if (vd != null)
            sb.Append($"valuable director: target {vd.valuableTargetAmount}, total max {vd.totalMaxAmount}, total current value {vd.totalCurrentValue.ToString("0.###", CultureInfo.InvariantCulture)}k, " +
                $"cosmetic target {vd.cosmeticWorldObjectTargetAmount}, setup complete {vd.setupComplete}; {placed.Count} valuables in the level worth ${placed.Sum(v => v.dollarValueCurrent):0}");
        return sb.ToString();
    }

    static string Clean(string name) => name.Replace("(Clone)", "").Trim();
    static int Angle(float degrees) => ((Mathf.RoundToInt(degrees) % 360) + 360) % 360;
}
