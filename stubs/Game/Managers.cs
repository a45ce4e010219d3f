// Stand-in for the game's managers: RunManager (the run's levels and which one is played),
// GameManager (single or multiplayer), GameDirector (the game state), SemiFunc (the game's static
// helpers), LocalizationManager (language and TTS locale), LoadingUI (the loading screen),
// EnemyDirector (enemies by difficulty, spawned into a generated level) and ValuableDirector (valuables
// placed in the rooms' valuable volumes).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public List<Level> levels = new List<Level>();
    public Level levelCurrent;
    public Level levelArena;
    /// <summary>The level asked for next; null lets SetRunLevel pick one.</summary>
    public Level levelNext;

    void Awake() { instance = this; }

    /// <summary>Picks the level to play: the one asked for, or a random one other than the last.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRunLevel()
    {
        if (levelNext != null)
        {
            levelCurrent = levelNext;
            levelNext = null;
            return;
        }
        List<Level> choices = levels.Where(l => l != levelCurrent).ToList();
        if (choices.Count == 0) choices = levels.ToList();
        levelCurrent = choices.Count == 0 ? null : choices[Random.Range(0, choices.Count)];
    }

    /// <summary>
    /// Starts the next level: the level is picked (the arena, not one of the run's levels, is set
    /// directly), the loading screen shows its name and the level scene loads.
    /// </summary>
    public void ChangeLevel()
    {
        GameDirector.instance.currentState = GameDirector.gameState.Load;
        if (levelNext != null && levelNext == levelArena)
        {
            levelCurrent = levelArena;
            levelNext = null;
        }
        else SetRunLevel();
        LoadingUI.instance.LevelAnimationStart();
        SceneManager.LoadScene("Level");
    }
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;
    /// <summary>0 singleplayer, 1 multiplayer.</summary>
    public int gameMode;
    void Awake() { instance = this; }
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main, Outro, End }

    public static GameDirector instance;
    public gameState currentState = gameState.Load;
    /// <summary>Seconds the Start state lasts (the fade into the level) before Main.</summary>
    public float startDuration = 1f;
    float stateTimer;

    void Awake() { instance = this; }

    void Update()
    {
        if (currentState != gameState.Start) { stateTimer = 0f; return; }
        stateTimer += Time.deltaTime;
        if (stateTimer >= startDuration) currentState = gameState.Main;
    }
}

public static class SemiFunc
{
    public static bool IsMultiplayer() => GameManager.instance != null && GameManager.instance.gameMode == 1;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;
    /// <summary>True while the run plays one of its levels (not the menu, the arena or nothing).</summary>
    public static bool RunIsLevel() => RunManager.instance != null && RunManager.instance.levelCurrent != null && RunManager.instance.levels.Contains(RunManager.instance.levelCurrent);
    public static bool IsLevelArena(Level level) => level != null && RunManager.instance != null && level == RunManager.instance.levelArena;

    /// <summary>The game's spawn: a Photon room object in multiplayer as master client, a local copy otherwise.</summary>
    public static GameObject SpawnPrefab(PrefabRef prefab, Vector3 position, Quaternion rotation, Transform parent)
    {
        GameObject go;
        if (IsMultiplayer() && PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient) go = PhotonNetwork.InstantiateRoomObject(prefab.ResourcePath, position, rotation);
        else
        {
            if (prefab.Prefab == null) { Debug.LogWarning("Prefab not found: " + prefab.ResourcePath); return null; }
            go = Object.Instantiate(prefab.Prefab, position, rotation);
        }
        if (parent != null) go.transform.SetParent(parent, true);
        return go;
    }
}

public class LocalizationManager : MonoBehaviour
{
    public static LocalizationManager instance;
    public string language = "English";
    static readonly Dictionary<string, string> ttsLocales = new Dictionary<string, string>
    {
        ["English"] = "en-US", ["German"] = "de-DE", ["French"] = "fr-FR", ["Spanish"] = "es-ES",
        ["Italian"] = "it-IT", ["Japanese"] = "ja-JP", ["Russian"] = "ru-RU"
    };

    void Awake() { instance = this; }

    /// <summary>The text-to-speech locale of the chosen language.</summary>
    public string TTSLocaleGetCode() => ttsLocales.TryGetValue(language, out string code) ? code : "en-US";
}

public class LoadingUI : MonoBehaviour
{
    public static LoadingUI instance;
    public TextMeshProUGUI levelNameText;
    public bool loadingActive;

    void Awake() { instance = this; }

    /// <summary>The loading screen for the run's level: its name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LevelAnimationStart()
    {
        Level level = RunManager.instance.levelCurrent;
        loadingActive = true;
        levelNameText.text = level != null ? level.NarrativeName : "";
    }

    public void StopLoading() { loadingActive = false; }
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>(), enemiesDifficulty2 = new List<EnemySetup>(), enemiesDifficulty3 = new List<EnemySetup>();

    void Awake() { instance = this; }

    /// <summary>One enemy of each difficulty, each at a path point of a room other than the start room.</summary>
    public void SpawnLevelEnemies(LevelGenerator lg)
    {
        List<LevelPoint> points = lg.LevelPathPoints.Where(p => p != null && !p.Truck).ToList();
        if (points.Count == 0) return;
        foreach (List<EnemySetup> list in new[] { enemiesDifficulty1, enemiesDifficulty2, enemiesDifficulty3 })
        {
            if (list.Count == 0) continue;
            EnemySetup setup = list[Random.Range(0, list.Count)];
            LevelPoint point = points[Random.Range(0, points.Count)];
            foreach (PrefabRef r in setup.spawnObjects)
                SemiFunc.SpawnPrefab(r, point.transform.position, Quaternion.Euler(0f, Random.Range(0, 4) * 90f, 0f), lg.EnemyParent.transform);
        }
    }
}

public class ValuableDirector : MonoBehaviour
{
    public static ValuableDirector instance;
    public PhotonView PhotonView;
    public int totalMaxAmount = 50;
    public int valuableTargetAmount;
    public int valuableSpawnAmount;
    /// <summary>Worth of the placed valuables, in thousands of dollars.</summary>
    public float totalCurrentValue;
    public int cosmeticWorldObjectTargetAmount;
    public bool setupComplete;
    List<ValuableVolume> volumes;

    void Awake() { instance = this; PhotonView = GetComponent<PhotonView>(); }

    /// <summary>Gathers the level's valuable volumes (the stand-in's rooms have no prop switches).</summary>
    public void VolumesAndSwitchSetup()
    {
        Scene scene = gameObject.scene;
        volumes = FindObjectsOfType<ValuableVolume>().Where(v => v.gameObject.scene == scene).ToList();
    }

    public bool VolumesAndSwitchReady() => volumes != null;

    /// <summary>
    /// The host's valuables: half the volumes (at most totalMaxAmount) get a valuable of their size
    /// from one of the level's presets; the other volumes are left to cosmetic world objects.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator SetupHost()
    {
        VolumesAndSwitchSetup();
        LevelGenerator lg = LevelGenerator.Instance;
        List<ValuableVolume> free = volumes.OrderBy(v => Random.value).ToList();
        List<LevelValuables> presets = lg.Level.ValuablePresets.Where(p => p != null).ToList();
        int target = Mathf.Min(totalMaxAmount, (free.Count + 1) / 2);
        valuableSpawnAmount = 0;
        totalCurrentValue = 0f;
        foreach (ValuableVolume volume in free)
        {
            if (valuableSpawnAmount >= target) break;
            List<PrefabRef> choices = presets.SelectMany(p => p.For(volume.VolumeType)).Where(r => r.IsValid()).ToList();
            if (choices.Count == 0) continue;
            PrefabRef pick = choices[Random.Range(0, choices.Count)];
            GameObject go = SemiFunc.SpawnPrefab(pick, volume.transform.position, volume.transform.rotation, lg.LevelParent.transform);
            ValuableObject valuable = go != null ? go.GetComponent<ValuableObject>() : null;
            if (valuable == null) continue;
            valuable.DollarValueSetLogic();
            totalCurrentValue += valuable.dollarValueCurrent * 0.001f;
            valuableSpawnAmount++;
            if (valuableSpawnAmount % 5 == 0) yield return null;
        }
        valuableTargetAmount = valuableSpawnAmount;
        cosmeticWorldObjectTargetAmount = free.Count - valuableSpawnAmount;
        if (SemiFunc.IsMultiplayer() && PhotonView != null)
        {
            PhotonView.RPC("ValuablesTargetSetRPC", RpcTarget.All, valuableTargetAmount);
            PhotonView.RPC("CosmeticWorldObjectTargetSetRPC", RpcTarget.All, cosmeticWorldObjectTargetAmount);
        }
        setupComplete = true;
    }

    [PunRPC]
    public void ValuablesTargetSetRPC(int _amount) { valuableTargetAmount = _amount; }

    [PunRPC]
    public void CosmeticWorldObjectTargetSetRPC(int _amount) { cosmeticWorldObjectTargetAmount = _amount; }
}
