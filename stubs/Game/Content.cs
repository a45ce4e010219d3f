// Stand-in for the game's content types: PrefabRef (a prefab named and loaded by its Resources
// path), Level and LevelValuables (the lists a level's generator picks rooms and valuables from),
// Module (a room), LevelPoint, SpawnPoint, ValuableVolume, ValuableObject, Enemy and EnemySetup.
using System.Collections.Generic;
using UnityEngine;

/// <summary>A prefab known by name and Resources path; the prefab is loaded on first use.</summary>
public class PrefabRef<T> where T : Object
{
    private string prefabName;
    private string resourcePath;
    private T loaded;

    public string PrefabName => prefabName;
    public string ResourcePath => resourcePath;
    public T Prefab
    {
        get
        {
            if (loaded == null && IsValid()) loaded = Resources.Load<T>(resourcePath);
            return loaded;
        }
    }
    public bool IsValid() => !string.IsNullOrEmpty(prefabName) && !string.IsNullOrEmpty(resourcePath);
    internal void Set(string name, string path) { prefabName = name; resourcePath = path; loaded = null; }
}

public class PrefabRef : PrefabRef<GameObject>
{
    internal static PrefabRef Create(string name, string path) { var r = new PrefabRef(); r.Set(name, path); return r; }
}

public class Level : ScriptableObject
{
    public string NarrativeName = "";
    /// <summary>How many rooms the generator plans for this level.</summary>
    public int ModuleAmount = 6;
    public Sprite LoadingGraphic01, LoadingGraphic02, LoadingGraphic03;
    public List<PrefabRef> StartRooms = new List<PrefabRef>();
    public List<PrefabRef> ModulesNormal1 = new List<PrefabRef>(), ModulesNormal2 = new List<PrefabRef>(), ModulesNormal3 = new List<PrefabRef>();
    public List<PrefabRef> ModulesPassage1 = new List<PrefabRef>(), ModulesPassage2 = new List<PrefabRef>(), ModulesPassage3 = new List<PrefabRef>();
    public List<PrefabRef> ModulesDeadEnd1 = new List<PrefabRef>(), ModulesDeadEnd2 = new List<PrefabRef>(), ModulesDeadEnd3 = new List<PrefabRef>();
    public List<PrefabRef> ModulesExtraction1 = new List<PrefabRef>(), ModulesExtraction2 = new List<PrefabRef>(), ModulesExtraction3 = new List<PrefabRef>();
    public List<PrefabRef> ModulesMega1 = new List<PrefabRef>(), ModulesMega2 = new List<PrefabRef>(), ModulesMega3 = new List<PrefabRef>();
    public List<PrefabRef> ModulesSpecial = new List<PrefabRef>();
    public List<LevelValuables> ValuablePresets = new List<LevelValuables>();

    /// <summary>The three difficulty tiers of one room type (Special has one list).</summary>
    internal List<PrefabRef>[] Tiers(Module.Type type)
    {
        switch (type)
        {
            case Module.Type.StartRoom: return new[] { StartRooms };
            case Module.Type.Passage: return new[] { ModulesPassage1, ModulesPassage2, ModulesPassage3 };
            case Module.Type.DeadEnd: return new[] { ModulesDeadEnd1, ModulesDeadEnd2, ModulesDeadEnd3 };
            case Module.Type.Extraction: return new[] { ModulesExtraction1, ModulesExtraction2, ModulesExtraction3 };
            case Module.Type.Mega: return new[] { ModulesMega1, ModulesMega2, ModulesMega3 };
            case Module.Type.Special: return new[] { ModulesSpecial };
            default: return new[] { ModulesNormal1, ModulesNormal2, ModulesNormal3 };
        }
    }
}

public class LevelValuables : ScriptableObject
{
    public List<PrefabRef> tiny = new List<PrefabRef>(), small = new List<PrefabRef>(), medium = new List<PrefabRef>(), big = new List<PrefabRef>();
    public List<PrefabRef> wide = new List<PrefabRef>(), tall = new List<PrefabRef>(), veryTall = new List<PrefabRef>();

    internal List<PrefabRef> For(ValuableVolume.Type size)
    {
        switch (size)
        {
            case ValuableVolume.Type.Tiny: return tiny;
            case ValuableVolume.Type.Small: return small;
            case ValuableVolume.Type.Medium: return medium;
            case ValuableVolume.Type.Big: return big;
            case ValuableVolume.Type.Wide: return wide;
            case ValuableVolume.Type.Tall: return tall;
            default: return veryTall;
        }
    }
}

/// <summary>A room. Its doorways face local -z (one door), local ±z (passage) or all four sides.</summary>
public class Module : MonoBehaviour
{
    public enum Type { Normal, Passage, DeadEnd, Extraction, StartRoom, Mega, Special }

    public Type type;
    public bool ConnectingTop, ConnectingBottom, ConnectingRight, ConnectingLeft;

    /// <summary>Which neighbouring tiles (+z, -z, +x, -x in the world) this room opens into.</summary>
    public void ModuleConnectionSet(bool _top, bool _bottom, bool _right, bool _left, bool _first)
    {
        ConnectingTop = _top;
        ConnectingBottom = _bottom;
        ConnectingRight = _right;
        ConnectingLeft = _left;
    }
}

/// <summary>A navigation point of a room; the truck point sits in the start room.</summary>
public class LevelPoint : MonoBehaviour
{
    public bool Truck;
}

/// <summary>Where a player appears when the level starts.</summary>
public class SpawnPoint : MonoBehaviour { }

/// <summary>A place in a room where the valuable director may put a valuable of this size.</summary>
public class ValuableVolume : MonoBehaviour
{
    public enum Type { Tiny, Small, Medium, Big, Wide, Tall, VeryTall }
    public Type VolumeType;
}

public class ValuableObject : MonoBehaviour
{
    public float valueMin = 100f, valueMax = 1000f;
    public float dollarValueOriginal, dollarValueCurrent;
    public bool dollarValueSet;

    void Start()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer()) DollarValueSetLogic();
    }

    /// <summary>Rolls the valuable's worth once, in its range, rounded to ten dollars.</summary>
    public void DollarValueSetLogic()
    {
        if (dollarValueSet) return;
        dollarValueOriginal = Mathf.Round(Random.Range(valueMin, valueMax) / 10f) * 10f;
        dollarValueCurrent = dollarValueOriginal;
        dollarValueSet = true;
    }
}

public class Enemy : MonoBehaviour { }

/// <summary>One enemy kind the director can spawn: the prefabs that make it up.</summary>
public class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
}
