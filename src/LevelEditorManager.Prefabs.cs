/*
 * Builds the lookup tables the editor uses to find prefabs. One builder gathers a
 * name-to-reference map from every stock level's room lists and valuable presets, then adds enemy
 * and cart references made by name through reflection. The palette builders fill per-category
 * lists and record each reference in prefabRefByName, with its room type in roomTypeByName when
 * one is given. TagLevelRefs records which level each prefab belongs to. Every collector shares a
 * HashSet that keeps the first reference per key. SetupModuleConnections and
 * RebuildLevelPathPoints write the editor's layout into the game's Module and LevelGenerator
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace REPOLevelEditor
{
    public partial class LevelEditorManager
    {
        // Every room and valuable prefab of every stock level, plus enemies and carts looked up by name.
        private Dictionary<string, PrefabRef> BuildPrefabMap()
        {
            // Keyed by prefab name. For level prefabs the first valid reference met wins, because
            // the seen check runs before any insertion.
            var map = new Dictionary<string, PrefabRef>();
            // Level prefabs are stored here under their bare name, enemies under an "M:" prefix
            // and carts under a "C:" prefix.
            var seen = new HashSet<string>();
            // With no RunManager instance or no level list, the returned map holds only the enemy
            // and cart entries.
            if (RunManager.instance != null && RunManager.instance.levels != null)
            {
                foreach (Level lv in RunManager.instance.levels)
                {
                    if (lv == null) continue;
                    CollectRefs(lv.StartRooms, seen, map);
                    CollectRefs(lv.ModulesNormal1, seen, map);
                    CollectRefs(lv.ModulesNormal2, seen, map);
                    CollectRefs(lv.ModulesNormal3, seen, map);
                    CollectRefs(lv.ModulesPassage1, seen, map);
                    CollectRefs(lv.ModulesPassage2, seen, map);
                    CollectRefs(lv.ModulesPassage3, seen, map);
                    CollectRefs(lv.ModulesDeadEnd1, seen, map);
                    CollectRefs(lv.ModulesDeadEnd2, seen, map);
                    CollectRefs(lv.ModulesDeadEnd3, seen, map);
                    CollectRefs(lv.ModulesExtraction1, seen, map);
                    CollectRefs(lv.ModulesExtraction2, seen, map);
                    CollectRefs(lv.ModulesExtraction3, seen, map);
                    CollectRefs(lv.ModulesMega1, seen, map);
                    CollectRefs(lv.ModulesMega2, seen, map);
                    CollectRefs(lv.ModulesMega3, seen, map);
                    CollectRefs(lv.ModulesSpecial, seen, map);
                    // A level without valuable presets still has its rooms collected before the
                    // loop moves on.
                    if (lv.ValuablePresets == null) continue;
                    foreach (LevelValuables vals in lv.ValuablePresets)
                    {
                        if (vals == null) continue;
                        CollectRefs(vals.tiny, seen, map);
                        CollectRefs(vals.small, seen, map);
                        CollectRefs(vals.medium, seen, map);
                        CollectRefs(vals.big, seen, map);
                        CollectRefs(vals.wide, seen, map);
                        CollectRefs(vals.tall, seen, map);
                        CollectRefs(vals.veryTall, seen, map);
                    }
                }
            }
            // Each of these strings serves both as the map key and as the resource path, through
            // CreateNameRef.
            string[] enemies =
            {
                "Enemy - Animal", "Enemy - Bang", "Enemy - Bomb Thrower", "Enemy - Bowtie", "Enemy - Ceiling Eye", "Enemy - Duck",
                "Enemy - Elsa", "Enemy - Floater", "Enemy - Gnome", "Enemy - Head", "Enemy - Head Grabber", "Enemy - Hidden",
                "Enemy - Hunter", "Enemy - Oogly", "Enemy - Runner", "Enemy - Shadow", "Enemy - Snatcher", "Enemy - Spinny",
                "Enemy - Thin Man", "Enemy - Tick", "Enemy - Tricycle", "Enemy - Tumbler", "Enemy - Upscream", "Enemy - Virus"
            };
            // The "M:" key lives apart from the bare names of level prefabs, so an enemy whose
            // name matches a level prefab overwrites that prefab's map entry.
            foreach (string name in enemies)
                if (seen.Add("M:" + name)) map[name] = CreateNameRef(name);
            // Each of the four spellings gets its own entry, and each resolves to a resource path
            // spelled the same way.
            foreach (string name in new[] { "Mine Cart", "Minecart", "MineCart", "Cart" })
                if (seen.Add("C:" + name)) map[name] = CreateNameRef(name);
            return map;
        }

        // Marks each side of a module as connected when another module sits one tile (15 units) away in that direction.
        private void SetupModuleConnections(List<Module> modules)
        {
            foreach (Module mod in modules)
            {
                if (mod == null) continue;
                Vector3 p = mod.transform.position;
                // Distance is measured in 3D with a 1-unit tolerance. A neighbour one tile away in
                // X or Z but more than 1 unit higher or lower does not count. Top is +Z, bottom
                // −Z, right +X and left −X.
                bool top = modules.Exists(m => m != null && m != mod && Vector3.Distance(m.transform.position, p + Vector3.forward * CustomLevelLoader.ModuleSize) < 1f);
                bool bottom = modules.Exists(m => m != null && m != mod && Vector3.Distance(m.transform.position, p + Vector3.back * CustomLevelLoader.ModuleSize) < 1f);
                bool right = modules.Exists(m => m != null && m != mod && Vector3.Distance(m.transform.position, p + Vector3.right * CustomLevelLoader.ModuleSize) < 1f);
                bool left = modules.Exists(m => m != null && m != mod && Vector3.Distance(m.transform.position, p + Vector3.left * CustomLevelLoader.ModuleSize) < 1f);
                // An exception from one module is swallowed, so the loop still goes on to the rest
                // of the modules.
                try { mod.ModuleConnectionSet(top, bottom, right, left, false); }
                catch { }
            }
        }

        /// <summary>
        /// Replaces the generator's path point list with every active LevelPoint that
        /// FindObjectsOfType finds in the scene.
        /// </summary>
        private void RebuildLevelPathPoints()
        {
            try
            {
                LevelPoint[] points = FindObjectsOfType<LevelPoint>();
                // The list is created if it is null, so Clear and AddRange can run. If
                // LevelGenerator.Instance is null, the exception is caught and nothing is changed.
                if (LevelGenerator.Instance.LevelPathPoints == null) LevelGenerator.Instance.LevelPathPoints = new List<LevelPoint>();
                LevelGenerator.Instance.LevelPathPoints.Clear();
                LevelGenerator.Instance.LevelPathPoints.AddRange(points);
            }
            catch { }
        }

        /// <summary>
        /// Appends each new, valid room reference to a palette list under an "R:" key, so a room
        /// listed in several levels or categories appears only once.
        /// </summary>
        private void AddModuleRefs(List<PrefabRef> list, HashSet<string> seen, List<PrefabRef> target, string moduleType = null)
        {
            if (list == null) return;
            foreach (PrefabRef r in list)
            {
                // A duplicate is skipped before the dictionaries are touched, so the first
                // reference for a name stays in prefabRefByName.
                if (r == null || !r.IsValid() || !seen.Add("R:" + r.PrefabName)) continue;
                target.Add(r);
                prefabRefByName[r.PrefabName] = r;
                // The type label is written only when the caller supplies one.
                if (moduleType != null) roomTypeByName[r.PrefabName] = moduleType;
            }
        }

        /// <summary>
        /// The display name doubles as the resource path.
        /// </summary>
        private PrefabRef CreateNameRef(string name)
        {
            return CreatePathRef(name, name);
        }

        // PrefabRef has no public setters, so its name and resource path are written through its base type's private fields.
        private PrefabRef CreatePathRef(string name, string resourcePath)
        {
            var r = new PrefabRef();
            Type baseType = typeof(PrefabRef).BaseType;
            FieldInfo nameField = baseType.GetField("prefabName", BindingFlags.Instance | BindingFlags.NonPublic);
            FieldInfo pathField = baseType.GetField("resourcePath", BindingFlags.Instance | BindingFlags.NonPublic);
            // If either named field is missing, the first and second private instance string
            // fields, in the order GetFields returns them, are used instead. If no field is found,
            // the PrefabRef is returned with that value unset.
            if (nameField == null || pathField == null)
            {
                List<FieldInfo> strings = baseType.GetFields(BindingFlags.Instance | BindingFlags.NonPublic).Where(f => f.FieldType == typeof(string)).ToList();
                if (nameField == null && strings.Count > 0) nameField = strings[0];
                if (pathField == null && strings.Count > 1) pathField = strings[1];
            }
            if (nameField != null) nameField.SetValue(r, name);
            if (pathField != null) pathField.SetValue(r, resourcePath);
            return r;
        }

        // Records which stock level each room and valuable prefab belongs to.
        private void TagLevelRefs(Level level)
        {
            if (level == null) return;
            // levelNames keeps the order in which levels are first tagged and never holds a
            // duplicate.
            if (!levelNames.Contains(level.name)) levelNames.Add(level.name);
            string levelName = level.name;
            var roomLists = new List<List<PrefabRef>>
            {
                level.StartRooms, level.ModulesNormal1, level.ModulesNormal2, level.ModulesNormal3,
                level.ModulesPassage1, level.ModulesPassage2, level.ModulesPassage3,
                level.ModulesDeadEnd1, level.ModulesDeadEnd2, level.ModulesDeadEnd3,
                level.ModulesExtraction1, level.ModulesExtraction2, level.ModulesExtraction3,
                level.ModulesMega1, level.ModulesMega2, level.ModulesMega3,
                level.ModulesSpecial
            };
            foreach (List<PrefabRef> list in roomLists)
            {
                if (list == null) continue;
                foreach (PrefabRef r in list)
                    if (r != null) prefabLevel[r.PrefabName] = levelName;
            }
            if (level.ValuablePresets == null) return;
            foreach (LevelValuables vals in level.ValuablePresets)
            {
                if (vals == null) continue;
                var valuableLists = new List<List<PrefabRef>> { vals.tiny, vals.small, vals.medium, vals.big, vals.wide, vals.tall, vals.veryTall };
                foreach (List<PrefabRef> list in valuableLists)
                {
                    if (list == null) continue;
                    foreach (PrefabRef r in list)
                        if (r != null) prefabLevel[r.PrefabName] = levelName;
                }
            }
        }

        /// <summary>
        /// Uses bare prefab names as seen keys, the same namespace that BuildPrefabMap uses for
        /// level prefabs.
        /// </summary>
        private void CollectRefs(List<PrefabRef> list, HashSet<string> seen, Dictionary<string, PrefabRef> map)
        {
            if (list == null) return;
            foreach (PrefabRef r in list)
                if (r != null && r.IsValid() && seen.Add(r.PrefabName)) map[r.PrefabName] = r;
        }

        /// <summary>
        /// Appends new, valid valuables to a palette list under a "V:" key.
        /// </summary>
        private void AddValuableRefs(List<PrefabRef> list, HashSet<string> seen, List<PrefabRef> target)
        {
            if (list == null) return;
            foreach (PrefabRef r in list)
            {
                // Because the "V:" key differs from the "R:" key, a valuable and a room with the
                // same name both reach their palettes.
                if (r == null || !r.IsValid() || !seen.Add("V:" + r.PrefabName)) continue;
                target.Add(r);
                // The later of the two references for a shared name overwrites the earlier one
                // here.
                prefabRefByName[r.PrefabName] = r;
            }
        }

        /// <summary>
        /// Fills currentPalette for the main window's category: 0 Rooms, 1 Valuables, 2 Monsters,
        /// 3 Spawns (no palette), 4 All, 5 Carts. The selection is reset.
        /// </summary>
        private void RefreshPalette()
        {
            currentPalette.Clear();
            selectedPalette = -1;

            if (categoryIndex == 0)
            {
                currentPalette.AddRange(roomRefs);
            }
            else if (categoryIndex == 1)
            {
                currentPalette.AddRange(valuableRefs);
            }
            else if (categoryIndex == 2)
            {
                currentPalette.AddRange(monsterRefs);
            }
            else if (categoryIndex == 3)
            {
                // Spawns - no palette items, special place handling
                currentPalette.Clear();
            }
            else if (categoryIndex == 5)
            {
                currentPalette.AddRange(cartRefs);
            }
            else // All
            {
                currentPalette.AddRange(roomRefs);
                currentPalette.AddRange(valuableRefs);
                currentPalette.AddRange(monsterRefs);
                currentPalette.AddRange(cartRefs);
            }
        }
    }
}
