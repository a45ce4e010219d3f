// Stand-in for the game's LevelGenerator, which builds a level in the level scene, in this order:
// the start room (a sub-coroutine guarded by waitingForSubCoroutine), the tile grid (a random walk
// from the tile in front of the start room; each tile's room type follows from its neighbours),
// the modules (PlanModule per active tile into moduleSpawns, PrefabsPrepare, then each module
// spawned at its tile), block objects across open doorways, the host's valuables, enemies, and
// then Generated. Tile x, y stands at ((x - LevelWidth / 2) * 15, 0, 7.5 + y * 15); the start room
// at the origin opens forward into tile (LevelWidth / 2, 0).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class LevelGenerator : MonoBehaviour
{
    public enum LevelState { Load, StartRoom, Tiles, ModuleGeneration, BlockObjects, Valuable, Enemy, Done }

    public class Tile
    {
        public int x, y;
        public bool active, first;
        public Module.Type type;
    }

    public class MegaTile
    {
        public int x, y;
    }

    private class ModuleSpawn
    {
        public PrefabRef prefab;
        public int x, y;
        public Vector3 rotation;
    }

    public static LevelGenerator Instance;
    public Level Level;
    public int LevelWidth, LevelHeight;
    public GameObject LevelParent, EnemyParent;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();
    public LevelPoint LevelPathTruck;
    public bool Generated;
    public LevelState State;
    /// <summary>Prefabs made ready by PrefabsPrepare, by resource path.</summary>
    public Dictionary<string, GameObject> PreparedPrefabs = new Dictionary<string, GameObject>();
    /// <summary>Inactive copies kept ready for the room's clients, made from the spare paths.</summary>
    public int SpareCopies;
    public int BlockObjectCount;
    internal bool waitingForSubCoroutine;
    internal Tile[,] LevelGrid = new Tile[0, 0];
    internal List<MegaTile> MegaTiles = new List<MegaTile>();
    private List<ModuleSpawn> moduleSpawns = new List<ModuleSpawn>();
    readonly List<(Module module, int x, int y)> spawnedModules = new List<(Module, int, int)>();
    GameObject spareHolder;

    // Directions on the grid: 0 top (+z), 1 right (+x), 2 bottom (-z), 3 left (-x).
    static readonly int[] DX = { 0, 1, 0, -1 }, DY = { 1, 0, -1, 0 };

    void Awake() { Instance = this; }

    void Start() { StartCoroutine(Generate()); }

    IEnumerator Generate()
    {
        State = LevelState.Load;
        yield return null;
        Level = RunManager.instance.levelCurrent;
        if (Level == null) { Debug.LogError("LevelGenerator: the run has no level to generate."); yield break; }

        waitingForSubCoroutine = true;
        StartCoroutine(StartRoomGeneration());
        while (waitingForSubCoroutine) yield return null;

        TileGeneration();
        yield return null;

        waitingForSubCoroutine = true;
        StartCoroutine(ModuleGeneration());
        while (waitingForSubCoroutine) yield return null;

        GenerateBlockObjects();
        yield return null;

        LevelPathPoints = FindObjectsOfType<LevelPoint>().Where(p => p.gameObject.scene == gameObject.scene).ToList();
        if (SemiFunc.IsMasterClientOrSingleplayer())
        {
            State = LevelState.Valuable;
            ValuableDirector director = ValuableDirector.instance;
            yield return director.StartCoroutine(director.SetupHost());
            State = LevelState.Enemy;
            EnemyDirector.instance.SpawnLevelEnemies(this);
        }
        State = LevelState.Done;
        Generated = true;
        SpawnPoint spawn = FindObjectsOfType<SpawnPoint>().FirstOrDefault(s => s.gameObject.scene == gameObject.scene);
        if (spawn != null && PlayerAvatar.instance != null) PlayerAvatar.instance.transform.position = spawn.transform.position;
        LoadingUI.instance.StopLoading();
        GameDirector.instance.currentState = GameDirector.gameState.Start;
    }

    /// <summary>A random start room of the level, spawned at the origin.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    IEnumerator StartRoomGeneration()
    {
        waitingForSubCoroutine = true;
        State = LevelState.StartRoom;
        List<PrefabRef> rooms = Level.StartRooms.Where(r => r != null && r.IsValid()).ToList();
        if (rooms.Count == 0) Debug.LogError("LevelGenerator: " + Level.name + " has no start room.");
        else
        {
            PrefabRef pick = rooms[Random.Range(0, rooms.Count)];
            yield return PrefabsPrepare(new[] { pick }, null, null);
            SemiFunc.SpawnPrefab(pick, Vector3.zero, Quaternion.identity, LevelParent.transform);
        }
        yield return null;
        waitingForSubCoroutine = false;
    }

    /// <summary>
    /// A random walk of the level's ModuleAmount tiles from the tile in front of the start room;
    /// a tile with one link is a dead end, one with two opposite links a passage, others normal.
    /// The dead end farthest from the start becomes the extraction; another dead end may become
    /// special and a normal tile with three or more links a mega room.
    /// </summary>
    void TileGeneration()
    {
        State = LevelState.Tiles;
        int amount = Level.ModuleAmount;
        LevelWidth = amount > 0 ? Random.Range(3, 6) : 1;
        LevelHeight = amount > 0 ? Random.Range(2, 4) : 1;
        amount = Mathf.Min(amount, LevelWidth * LevelHeight);
        LevelGrid = new Tile[LevelWidth, LevelHeight];
        for (int x = 0; x < LevelWidth; x++)
            for (int y = 0; y < LevelHeight; y++) LevelGrid[x, y] = new Tile { x = x, y = y };
        MegaTiles = new List<MegaTile>();
        if (amount <= 0) return;

        Tile first = LevelGrid[LevelWidth / 2, 0];
        first.active = first.first = true;
        var active = new List<Tile> { first };
        for (int tries = 0; active.Count < amount && tries < 10000; tries++)
        {
            Tile from = active[Random.Range(0, active.Count)];
            int d = Random.Range(0, 4), nx = from.x + DX[d], ny = from.y + DY[d];
            if (nx < 0 || ny < 0 || nx >= LevelWidth || ny >= LevelHeight || LevelGrid[nx, ny].active) continue;
            LevelGrid[nx, ny].active = true;
            active.Add(LevelGrid[nx, ny]);
        }
        foreach (Tile t in active)
        {
            List<int> links = Links(t);
            t.type = links.Count == 1 ? Module.Type.DeadEnd
                : links.Count == 2 && (links[0] + 2) % 4 == links[1] ? Module.Type.Passage : Module.Type.Normal;
        }
        Dictionary<Tile, int> distance = Distances(first);
        List<Tile> deadEnds = active.Where(t => t.type == Module.Type.DeadEnd).OrderByDescending(t => distance[t]).ToList();
        Tile extraction = deadEnds.FirstOrDefault() ?? active.OrderByDescending(t => distance[t]).First();
        extraction.type = Module.Type.Extraction;
        if (deadEnds.Count > 1 && Level.ModulesSpecial.Count > 0 && Random.value < 0.5f) deadEnds[deadEnds.Count - 1].type = Module.Type.Special;
        Tile mega = active.FirstOrDefault(t => t.type == Module.Type.Normal && Links(t).Count >= 3);
        if (mega != null && Level.Tiers(Module.Type.Mega).Any(l => l.Count > 0) && Random.value < 0.5f) MegaTiles.Add(new MegaTile { x = mega.x, y = mega.y });
    }

    bool Connected(Tile t, int d)
    {
        if (d == 2 && t.y == 0 && t.first) return true;
        int nx = t.x + DX[d], ny = t.y + DY[d];
        return nx >= 0 && ny >= 0 && nx < LevelGrid.GetLength(0) && ny < LevelGrid.GetLength(1) && LevelGrid[nx, ny].active;
    }

    List<int> Links(Tile t) => Enumerable.Range(0, 4).Where(d => Connected(t, d)).ToList();

    Dictionary<Tile, int> Distances(Tile from)
    {
        var dist = new Dictionary<Tile, int> { [from] = 0 };
        var queue = new Queue<Tile>();
        queue.Enqueue(from);
        while (queue.Count > 0)
        {
            Tile t = queue.Dequeue();
            for (int d = 0; d < 4; d++)
            {
                int nx = t.x + DX[d], ny = t.y + DY[d];
                if (nx < 0 || ny < 0 || nx >= LevelWidth || ny >= LevelHeight || !LevelGrid[nx, ny].active || dist.ContainsKey(LevelGrid[nx, ny])) continue;
                dist[LevelGrid[nx, ny]] = dist[t] + 1;
                queue.Enqueue(LevelGrid[nx, ny]);
            }
        }
        return dist;
    }

    /// <summary>Plans every active tile, prepares the planned prefabs, then spawns each module at its tile.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    IEnumerator ModuleGeneration()
    {
        waitingForSubCoroutine = true;
        State = LevelState.ModuleGeneration;
        moduleSpawns.Clear();
        spawnedModules.Clear();
        for (int x = 0; x < LevelGrid.GetLength(0); x++)
            for (int y = 0; y < LevelGrid.GetLength(1); y++)
                if (LevelGrid[x, y].active) PlanModule(x, y);

        List<PrefabRef> planned = moduleSpawns.Select(s => s.prefab).Distinct().ToList();
        List<string> valuablePaths = Level.ValuablePresets.Where(p => p != null)
            .SelectMany(p => new[] { p.tiny, p.small, p.medium, p.big, p.wide, p.tall, p.veryTall }.SelectMany(l => l))
            .Where(r => r.IsValid()).Select(r => r.ResourcePath).Distinct().ToList();
        List<string> spares = null;
        if (SemiFunc.IsMultiplayer())
            spares = new[] { Module.Type.Normal, Module.Type.Passage, Module.Type.DeadEnd, Module.Type.Extraction, Module.Type.Mega, Module.Type.Special }
                .SelectMany(t => Level.Tiers(t)).SelectMany(l => l).Where(r => r.IsValid() && !planned.Contains(r))
                .Select(r => r.ResourcePath).Distinct().ToList();
        yield return PrefabsPrepare(planned, valuablePaths, spares);

        int half = LevelWidth / 2;
        foreach (ModuleSpawn spawn in moduleSpawns)
        {
            Vector3 position = new Vector3((spawn.x - half) * 15f, 0f, 7.5f + spawn.y * 15f);
            GameObject go = SemiFunc.SpawnPrefab(spawn.prefab, position, Quaternion.Euler(spawn.rotation), LevelParent.transform);
            Module module = go != null ? go.GetComponent<Module>() : null;
            if (module == null) continue;
            Tile t = LevelGrid[spawn.x, spawn.y];
            module.ModuleConnectionSet(Connected(t, 0), Connected(t, 2), Connected(t, 1), Connected(t, 3), t.first);
            spawnedModules.Add((module, spawn.x, spawn.y));
            yield return null;
        }
        waitingForSubCoroutine = false;
    }

    /// <summary>Picks a room of the tile's type (mega for a mega tile) and its yaw toward the tile's links.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void PlanModule(int _x, int _y)
    {
        Tile tile = LevelGrid[_x, _y];
        Module.Type type = MegaTiles.Exists(m => m.x == _x && m.y == _y) ? Module.Type.Mega : tile.type;
        int tier = Mathf.Min(2, _y * 3 / Mathf.Max(1, LevelGrid.GetLength(1)));
        PrefabRef prefab = PickModule(type, tier) ?? PickModule(Module.Type.Normal, tier);
        if (prefab == null) { Debug.LogWarning($"LevelGenerator: {Level.name} has no room for tile {_x},{_y} ({type})."); return; }
        List<int> links = Links(tile);
        float yaw;
        if (type == Module.Type.DeadEnd || type == Module.Type.Extraction || type == Module.Type.Special)
            yaw = links.Count > 0 ? ((links[0] + 2) % 4) * 90f : 0f;
        else if (type == Module.Type.Passage)
            yaw = (links.Contains(0) || links.Contains(2) ? 0f : 90f) + Random.Range(0, 2) * 180f;
        else yaw = Random.Range(0, 4) * 90f;
        moduleSpawns.Add(new ModuleSpawn { prefab = prefab, x = _x, y = _y, rotation = new Vector3(0f, yaw, 0f) });
    }

    // The tile's difficulty tier first, then easier tiers, then harder ones.
    PrefabRef PickModule(Module.Type type, int tier)
    {
        List<PrefabRef>[] tiers = Level.Tiers(type);
        IEnumerable<int> order = Enumerable.Range(0, tiers.Length).OrderBy(i => i <= tier ? tier - i : i);
        foreach (int i in order)
        {
            List<PrefabRef> list = tiers[i].Where(r => r != null && r.IsValid()).ToList();
            if (list.Count > 0) return list[Random.Range(0, list.Count)];
        }
        return null;
    }

    /// <summary>
    /// Loads the prefabs and resource paths into PreparedPrefabs, a few a frame, and makes one
    /// inactive spare copy for each spare path.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    IEnumerator PrefabsPrepare(IEnumerable<PrefabRef> _prefabs, IEnumerable<string> _resourcePaths, IEnumerable<string> _sparePaths)
    {
        var paths = new List<string>();
        if (_prefabs != null) paths.AddRange(_prefabs.Where(p => p != null && p.IsValid()).Select(p => p.ResourcePath));
        if (_resourcePaths != null) paths.AddRange(_resourcePaths);
        int loaded = 0;
        foreach (string path in paths.Distinct())
        {
            if (PreparedPrefabs.ContainsKey(path)) continue;
            GameObject prefab = Resources.Load<GameObject>(path);
            if (prefab == null) { Debug.LogWarning("PrefabsPrepare: no prefab at " + path); continue; }
            PreparedPrefabs[path] = prefab;
            if (++loaded % 8 == 0) yield return null;
        }
        if (_sparePaths == null) yield break;
        if (spareHolder == null)
        {
            spareHolder = new GameObject("Spare Prefabs");
            spareHolder.SetActive(false);
        }
        foreach (string path in _sparePaths)
        {
            GameObject prefab = Resources.Load<GameObject>(path);
            if (prefab == null) continue;
            Instantiate(prefab, spareHolder.transform);
            if (++SpareCopies % 8 == 0) yield return null;
        }
    }

    /// <summary>A wall across every doorway of a room that opens onto no room; mega rooms close their own sides.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void GenerateBlockObjects()
    {
        State = LevelState.BlockObjects;
        BlockObjectCount = 0;
        foreach ((Module module, int x, int y) in spawnedModules)
        {
            if (module == null) continue;
            Tile t = LevelGrid[x, y];
            if (t.type == Module.Type.Mega || MegaTiles.Exists(m => m.x == x && m.y == y)) continue;
            int turn = Mathf.RoundToInt(module.transform.eulerAngles.y / 90f);
            int[] doorways = t.type == Module.Type.Passage ? new[] { 0, 2 }
                : t.type == Module.Type.DeadEnd || t.type == Module.Type.Extraction || t.type == Module.Type.Special ? new[] { 2 }
                : new[] { 0, 1, 2, 3 };
            foreach (int local in doorways)
            {
                int d = ((local + turn) % 4 + 4) % 4;
                if (Connected(t, d)) continue;
                var wall = new GameObject("Block Wall");
                BoxCollider box = wall.AddComponent<BoxCollider>();
                box.center = new Vector3(0f, 2f, 0f);
                box.size = new Vector3(15f, 4f, 0.3f);
                wall.transform.SetParent(module.transform, false);
                wall.transform.position = module.transform.position + new Vector3(DX[d], 0f, DY[d]) * 7.5f;
                wall.transform.rotation = Quaternion.Euler(0f, d % 2 == 1 ? 90f : 0f, 0f);
                BlockObjectCount++;
            }
        }
    }
}
