/*
 * Handles the editor's working state for placed pieces. It tints the placement preview,
 * duplicates, copies and pastes pieces, frames and flies the camera, turns placed pieces into
 * LevelData, caches scene statistics, door-grid occupancy and the level-file listing, writes the
 * placeables catalogue, and keeps snapshot-based undo and redo. Everything works on the shared
 * `placed` list, the `selectedPlaced` index (negative means nothing is selected) and the
 * `placedVersion` counter. Each change to placed pieces must bump `placedVersion`, because the
 * statistics text and the door cache compare against it to decide when to rebuild. Non-drag edits
 * call PushUndoBeforeAction before they change anything, while drags keep `pendingDragUndo` until
 * EndGizmoDrag decides whether the drag changed anything.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace REPOLevelEditor
{
    public partial class LevelEditorManager : MonoBehaviour
    {
        /// <summary>Avoid tinting every hover; only apply when preview state changes.</summary>
        private void SetPreviewTint(int mode)
        {
            // The early return makes repeated calls with the same mode free, so callers can call
            // this every frame. When there are no preview materials the stored mode is left
            // unchanged, so a later call made after materials exist still applies the tint.
            if (mode == previewTintState || previewMats.Count == 0)
                return;
            previewTintState = mode;
            // Mode 2 boosts red and damps green and blue, mode 1 boosts green, and any other value
            // restores the base colours. For a base of (0.4, 0.4, 0.4), mode 1 gives (0.26, 0.6,
            // 0.26).
            Color m = mode switch
            {
                2 => new Color(1.5f, 0.55f, 0.55f),
                1 => new Color(0.65f, 1.5f, 0.65f),
                _ => Color.white,
            };
            for (int i = 0; i < previewMats.Count; i++)
            {
                // previewBaseColors is read at the same index as previewMats, so the two lists
                // must stay in step. Multiplying the stored base colour, not the current one,
                // keeps repeated mode changes from compounding, and alpha is kept as is.
                if (previewMats[i] == null) continue;
                Color b = previewBaseColors[i];
                previewMats[i].color = new Color(b.r * m.r, b.g * m.g, b.b * m.b, b.a);
            }
        }

        private void DuplicateSelected()
        {
            // The range check also rejects -1, the no-selection value, and any index left stale
            // after `placed` shrank.
            if (selectedPlaced < 0 || selectedPlaced >= placed.Count)
                return;
            PlacedHandle src = placed[selectedPlaced];
            if (src.go == null)
                return;
            // The snapshot is taken before the clone exists, so undo hides the copy:
            // RestoreSnapshot deactivates objects that are not in the snapshot.
            PushUndoBeforeAction();
            // The copy is offset one unit along world +X so it does not sit exactly inside the
            // source.
            GameObject dup = UnityEngine.Object.Instantiate(src.go, src.go.transform.position + Vector3.right, src.go.transform.rotation);
            // The name is built from prefabName rather than the source's own name, so copies of
            // copies do not stack suffixes.
            dup.name = src.prefabName + "(Clone)";
            DisablePhysics(dup);
            // Reparenting with worldPositionStays keeps the world position, but it can change
            // localScale to preserve world scale. The next line therefore puts back the source's
            // local scale.
            if (contentRoot != null) dup.transform.SetParent(contentRoot.transform, true);
            dup.transform.localScale = src.go.transform.localScale;
            // The module type is copied from the source handle rather than resolved again.
            placed.Add(new PlacedHandle
            {
                go = dup,
                prefabName = src.prefabName,
                moduleType = src.moduleType,
                hasModuleType = src.hasModuleType
            });
            // Bumping the version invalidates the cached statistics text and the door cache.
            placedVersion++;
            // The new copy becomes the selection, and the gizmo tied to the previous selection is
            // dropped.
            selectedPlaced = placed.Count - 1;
            DestroyGizmo();
        }

        private void CopySelectedPrefab()
        {
            if (selectedPlaced < 0 || selectedPlaced >= placed.Count)
                return;
            // Only the prefab name goes on the clipboard; position, rotation and scale are not
            // kept, so pasting starts a fresh placement.
            clipboardPrefabName = placed[selectedPlaced].prefabName;
            status = "Copied: " + clipboardPrefabName;
            REPOLevelEditorPlugin.Log.LogInfo(status);
        }

        private void PasteClipboardPrefab()
        {
            if (string.IsNullOrEmpty(clipboardPrefabName))
            {
                status = "Clipboard is empty";
                return;
            }
            // The search runs through rooms, valuables, monsters and carts in that order, and the
            // first match wins. foundCategory records the category number for that list (0, 1, 2
            // or 5), which becomes categoryIndex below. A name that is in none of these lists is
            // refused with a status message.
            int foundCategory = -1;
            int foundIndex = roomRefs.FindIndex(pr => pr != null && pr.PrefabName == clipboardPrefabName);
            if (foundIndex >= 0) foundCategory = 0;
            if (foundIndex < 0)
            {
                foundCategory = 1;
                foundIndex = valuableRefs.FindIndex(pr => pr != null && pr.PrefabName == clipboardPrefabName);
            }
            if (foundIndex < 0)
            {
                foundCategory = 2;
                foundIndex = monsterRefs.FindIndex(pr => pr != null && pr.PrefabName == clipboardPrefabName);
            }
            if (foundIndex < 0)
            {
                foundCategory = 5;
                foundIndex = cartRefs.FindIndex(pr => pr != null && pr.PrefabName == clipboardPrefabName);
            }
            if (foundIndex < 0)
            {
                status = "Clipboard prefab not in palette: " + clipboardPrefabName;
                return;
            }
            categoryIndex = foundCategory;
            // The palette must be rebuilt for the new category before searching currentPalette. If
            // the name is missing there, selectedPalette becomes -1.
            RefreshPalette();
            selectedPalette = currentPalette.FindIndex(pr => pr != null && pr.PrefabName == clipboardPrefabName);
            // The tool index is set to 0, the mode the status text describes as click-to-place.
            toolIndex = 0;
            status = "Placing: " + clipboardPrefabName + " (click to place)";
        }

        /// <summary>Selected object focus distance vs overview for all placed objects.</summary>
        private Vector3 GetCameraFocusTarget(out float autoDist)
        {
            // 40 is the distance used when nothing is placed or every handle's object is gone; the
            // target is then the origin.
            autoDist = 40f;
            if (selectedPlaced >= 0 && selectedPlaced < placed.Count && placed[selectedPlaced].go != null)
            {
                // A live selection is framed close up at 20 units, on its own position.
                autoDist = 20f;
                return placed[selectedPlaced].go.transform.position;
            }
            if (placed.Count == 0)
                return Vector3.zero;
            // The overview target is the centroid of live objects only; entries whose object is
            // null are skipped in both passes.
            Vector3 sum = Vector3.zero;
            int n = 0;
            foreach (PlacedHandle ph in placed)
            {
                if (ph.go == null) continue;
                sum += ph.go.transform.position;
                n++;
            }
            if (n == 0)
                return Vector3.zero;
            sum /= n;
            float maxDist = 0f;
            foreach (PlacedHandle ph in placed)
            {
                if (ph.go == null) continue;
                maxDist = Mathf.Max(maxDist, Vector3.Distance(ph.go.transform.position, sum));
            }
            // The distance grows with the farthest object's distance from the centroid and is
            // clamped to 25–250. A farthest distance of 50 gives 50 × 1.4 + 15 = 85. A single
            // object gives 15, which clamps to 25.
            autoDist = Mathf.Clamp(maxDist * 1.4f + 15f, 25f, 250f);
            return sum;
        }

        private void FrameCamera(float pitchDeg, float yawDeg, float dist)
        {
            pitch = pitchDeg;
            yaw = yawDeg;
            float autoDist;
            Vector3 target = GetCameraFocusTarget(out autoDist);
            // A dist of zero or less means "use the automatic distance".
            float d = dist > 0f ? dist : autoDist;
            Vector3 view = Quaternion.Euler(pitch, yaw, 0f) * Vector3.forward;
            // The camera is placed d units behind the target along its view direction.
            // HandleCamera uses the same Euler rotation, so the camera ends up looking at the
            // target. With pitch 90 the view is (0, -1, 0), so the camera sits d units straight
            // above the target.
            camPosition = target - view * d;
        }

        /// <summary>
        /// Writes world position, the Euler angles of the world rotation (each 0–360) and
        /// localScale for each live piece. Handles with a null object are left out.
        /// </summary>
        private LevelData BuildPlacedLevelData()
        {
            LevelData data = new LevelData { version = "1.0" };
            foreach (PlacedHandle ph in placed)
            {
                if (ph.go == null) continue;
                data.objects.Add(new PlacedObjectData
                {
                    prefabName = ph.prefabName,
                    px = ph.go.transform.position.x,
                    py = ph.go.transform.position.y,
                    pz = ph.go.transform.position.z,
                    rx = ph.go.transform.rotation.eulerAngles.x,
                    ry = ph.go.transform.rotation.eulerAngles.y,
                    rz = ph.go.transform.rotation.eulerAngles.z,
                    sx = ph.go.transform.localScale.x,
                    sy = ph.go.transform.localScale.y,
                    sz = ph.go.transform.localScale.z
                });
            }
            return data;
        }

        private string GetSceneStatsText()
        {
            // The text is cached by placedVersion, so any change made without bumping the version
            // shows stale counts.
            if (cachedStatsVersion == placedVersion && cachedStatsText != null)
                return cachedStatsText;
            int rooms = 0, startRooms = 0, props = 0, spawns = 0;
            foreach (PlacedHandle h in placed)
            {
                if (h.go == null)
                    continue;
                // The spawn-point name is checked before the module type. Pieces with a module
                // type are rooms, split into start rooms and the rest, and everything else counts
                // as a prop. The total uses placed.Count, which includes handles whose object is
                // gone, so it can exceed the sum of the parts.
                if (h.prefabName == "__SpawnPoint__")
                    spawns++;
                else if (TryGetModuleType(h, out Module.Type ty))
                {
                    if (ty == Module.Type.StartRoom) startRooms++;
                    else rooms++;
                }
                else
                    props++;
            }
            cachedStatsText = $"Scene: {rooms} rooms, {startRooms} start, {props} props, {spawns} spawns ({placed.Count} total)";
            cachedStatsVersion = placedVersion;
            return cachedStatsText;
        }

        private void RebuildDoorCache()
        {
            // The anchor is the first start room in `placed`. If there is none, the first piece
            // with any module type is used, and doorAnchorIsStart records which case applied.
            doorOccupiedCache = new Dictionary<long, PlacedHandle>();
            doorAnchorValid = false;
            PlacedHandle anchor = null;
            bool startAnchor = false;
            foreach (PlacedHandle p in placed)
            {
                if (p.go != null && IsPlacedStartRoom(p))
                {
                    anchor = p;
                    startAnchor = true;
                    break;
                }
            }
            if (anchor == null)
            {
                foreach (PlacedHandle p in placed)
                {
                    if (p.go != null && TryGetModuleType(p, out _))
                    {
                        anchor = p;
                        break;
                    }
                }
            }
            if (anchor != null && anchor.go != null)
            {
                doorAnchorPos = anchor.go.transform.position;
                doorAnchorIsStart = startAnchor;
                doorAnchorValid = true;
                // Every non-start room is mapped to grid coordinates relative to the anchor and
                // stored under TileKey. Two rooms on the same tile leave the later one in the map.
                // Start rooms never occupy a cell.
                foreach (PlacedHandle p in placed)
                {
                    if (p.go == null || !TryGetModuleType(p, out Module.Type ty))
                        continue;
                    if (ty == Module.Type.StartRoom)
                        continue;
                    WorldToTile(p.go.transform.position, doorAnchorPos, doorAnchorIsStart, out int gx, out int gy);
                    doorOccupiedCache[TileKey(gx, gy)] = p;
                }
            }
            // The version is recorded even when no anchor was found, so an empty map with
            // doorAnchorValid false counts as up to date.
            doorCacheVersion = placedVersion;
        }

        /// <summary>Level file search does disk I/O each OnGUI; cache the listing briefly.</summary>
        private string[] GetCachedLevelFiles()
        {
            // Real time is used, so a paused or scaled game clock does not stop the refresh.
            float t = Time.realtimeSinceStartup;
            if (cachedLevelFiles == null || t >= nextLevelFileRefresh)
            {
                // The next refresh time is set before the try, so a failing directory read is
                // retried at most every 2 seconds instead of every call.
                nextLevelFileRefresh = t + 2f;
                try
                {
                    string dir = REPOLevelEditorPlugin.GetLevelsDirectory();
                    // A missing directory or any exception yields an empty array rather than null,
                    // so callers can always iterate the result.
                    cachedLevelFiles = Directory.Exists(dir)
                        ? Directory.GetFiles(dir, "*.repo")
                        : Array.Empty<string>();
                    Array.Sort(cachedLevelFiles);
                }
                catch { cachedLevelFiles = Array.Empty<string>(); }
            }
            return cachedLevelFiles;
        }

        private void DumpPlaceables()
        {
            try
            {
                // Resources are scanned on first use, so the catalogue can be written before the
                // palette was ever opened.
                if (!scanned)
                {
                    ScanResources();
                    scanned = true;
                    RefreshPalette();
                }
                // The catalogue goes in the parent of the levels directory, not among the .repo
                // files.
                string writeDir = Path.GetDirectoryName(REPOLevelEditorPlugin.GetLevelsDirectory());
                Directory.CreateDirectory(writeDir);
                string dumpPath = Path.Combine(writeDir, "AGENT_TILES.txt");
                var roomLines = new List<string>();
                foreach (PrefabRef r in roomRefs)
                {
                    if (r == null) continue;
                    // A room with no recorded module type is labelled Unknown. The bracketed type
                    // prefix makes the sorted room list group by type.
                    string ty = roomTypeByName.TryGetValue(r.PrefabName, out string t) ? t : "Unknown";
                    roomLines.Add($"[{ty}] {CustomLevelLoader.GetCodecToken(r.PrefabName)} {r.PrefabName}{LevelSuffix(r.PrefabName)}");
                }
                roomLines.Sort();

                var valuableLines = new List<string>();
                foreach (PrefabRef r in valuableRefs)
                {
                    if (r != null) valuableLines.Add($"{CustomLevelLoader.GetCodecToken(r.PrefabName)} {r.PrefabName}{LevelSuffix(r.PrefabName)}");
                }
                valuableLines.Sort();

                var monsterLines = new List<string>();
                foreach (PrefabRef r in monsterRefs)
                {
                    if (r != null) monsterLines.Add($"{CustomLevelLoader.GetCodecToken(r.PrefabName)} {r.PrefabName}");
                }
                monsterLines.Sort();

                var cartLines = new List<string>();
                foreach (PrefabRef r in cartRefs)
                {
                    // Cart lines also show the resource path, in parentheses after two spaces.
                    if (r != null) cartLines.Add($"{CustomLevelLoader.GetCodecToken(r.PrefabName)} {r.PrefabName}  ({r.ResourcePath})");
                }
                cartLines.Sort();

                // The codebook fingerprint and count are written into both headers so a generated
                // file's first line can match the loader's codebook.
                string codecFingerprint = CustomLevelLoader.GetCodecFingerprint();
                int codecCount = CustomLevelLoader.GetCodecNames().Count;
                var sb = new System.Text.StringBuilder();
                // Each line of the help text begins with "#", and the list sections come after a
                // blank line. The file is written in one call at the end, so a failure while
                // building it leaves any earlier file untouched.
                sb.AppendLine("# AGENT_TILES.txt");
                sb.AppendLine("# Complete list of prefabs placeable in the REPO Level Editor (2.5.0), with the compact v2 token for each one.");
                sb.AppendLine("# Generated " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + ". Regenerate in-game: editor Settings tab, 'Dump placeables to AGENT_TILES.txt'.");
                sb.AppendLine("#");
                sb.AppendLine("# === HOW TO GENERATE A LEVEL FILE (agents: read this first) ===");
                sb.AppendLine("# Output format is REPO2 text. One object per line:");
                sb.AppendLine("#   <token> <px100> <py100> <pz100> <rx10> <ry10> <rz10> <sx1000> <sy1000> <sz1000>");
                sb.AppendLine("# - token: \"@\" = player spawn point. \"c<base36>\" = codebook prefab (every entry in the");
                sb.AppendLine("#   sections below starts with its token). \"l<base36>\" = a name from the optional L line");
                sb.AppendLine("#   for prefabs NOT in the codebook.");
                sb.AppendLine("# - Numbers are integers: positions in centimetres (x100), rotations in tenths of a");
                sb.AppendLine("#   degree (x10, the middle rotation value is yaw), scales in thousandths (x1000).");
                sb.AppendLine("#   Example: x = 15m -> 1500, yaw 90 -> 900, scale 1 -> 1000.");
                sb.AppendLine("# - First line must be: REPO2 <fingerprint> <codebookCount> (values in the CODEBOOK line below).");
                sb.AppendLine("# - Only if you use a prefab missing from the codebook: second line starts with L");
                sb.AppendLine("#   followed by TAB-separated names in order of first use, referenced as l0, l1, ...");
                sb.AppendLine("# - Include exactly one StartRoom. The loader re-anchors everything relative to it,");
                sb.AppendLine("#   so put it first and give every other object consistent world positions.");
                sb.AppendLine("# - Rooms sit on a 15-unit tile grid around the start room: tile centres at");
                sb.AppendLine("#   start + (gx*15, 0, 7.5 + gy*15) for integers gx, gy >= 0. In file units that is");
                sb.AppendLine("#   x = startX + gx*1500, z = startZ + 750 + gy*1500. Tile gx=0, gy=0 is directly in");
                sb.AppendLine("#   front of the start-room door. If the start room yaw is not 0, offsets rotate with it.");
                sb.AppendLine("# - Doors must line up on shared edges. Normal rooms have switchable doors on all 4 sides.");
                sb.AppendLine("#   Passage rooms only connect along one axis (yaw 0/180 = north-south, 90/270 = east-west).");
                sb.AppendLine("#   DeadEnd, Extraction and Special rooms have ONE door: yaw 0 faces a south neighbour (-Z),");
                sb.AppendLine("#   yaw 90 faces west (-X), yaw 180 faces north (+Z), yaw 270 faces east (+X).");
                sb.AppendLine("#   Mega rooms occupy a 2x2 block of tiles.");
                sb.AppendLine("# - Valuables, monsters and carts can sit anywhere inside a room with any yaw.");
                sb.AppendLine("# - Player spawns (\"@\") go in the truck area behind the start room (negative Z side");
                sb.AppendLine("#   relative to the start room), 1 to 6 of them. The game's own spawn points also exist.");
                sb.AppendLine("# - Keep the layout connected: every room reachable from the start, and a room at gx=0, gy=0");
                sb.AppendLine("#   so the entrance is not sealed. Normal scale is 1000 1000 1000; rotation X/Z usually 0.");
                sb.AppendLine("# - MONSTERS entries are palette placements only; runtime enemy spawning is handled by EnemyDirector.");
                sb.AppendLine("#");
                sb.AppendLine("# --- COPY-PASTE PROMPT FOR AI AGENTS (use together with this file) ---");
                sb.AppendLine("# BEGIN PROMPT");
                sb.AppendLine("# You are generating a level file for the REPO Level Editor mod. Output ONLY the file");
                sb.AppendLine("# content, no explanation and no markdown fences, just the REPO2 text.");
                sb.AppendLine("# Rules:");
                sb.AppendLine("# 1. First line: REPO2 <fingerprint> <count> from the CODEBOOK line in AGENT_TILES.txt.");
                sb.AppendLine("# 2. One object per line: <token> <px100> <py100> <pz100> <rx10> <ry10> <rz10> <sx1000> <sy1000> <sz1000>");
                sb.AppendLine("# 3. Tokens come from the sections of AGENT_TILES.txt (\"@\" for player spawns). Never invent tokens.");
                sb.AppendLine("#    For a prefab missing from the codebook, add a second line L<TAB>name... and use l0, l1, ... in first-use order.");
                sb.AppendLine("# 4. Include exactly one StartRoom, first. Everything else is relative to it.");
                sb.AppendLine("# 5. Rooms go on the tile grid: x = startX + gx*1500, z = startZ + 750 + gy*1500 (file units, gy >= 0).");
                sb.AppendLine("# 6. Doors must line up: Passage rooms connect along one axis only, DeadEnd/Extraction/Special");
                sb.AppendLine("#    face exactly one neighbour (south yaw 0, west 90, north 180, east 270), Normal rooms connect anywhere.");
                sb.AppendLine("# 7. Put a room at gx=0, gy=0 or the entrance is sealed. Keep every room reachable from the start.");
                sb.AppendLine("# 8. Add valuables inside rooms (not outside geometry), a cart or two near the start,");
                sb.AppendLine("#    and 1-6 player spawns behind the start room.");
                sb.AppendLine("# 9. Quantize: positions x100, rotations x10, scale x1000 (normal scale is 1000 1000 1000).");
                sb.AppendLine("# END PROMPT");
                sb.AppendLine("# --- end prompt ---");
                sb.AppendLine("#");
                sb.AppendLine("# CODEBOOK: fingerprint " + codecFingerprint + ", " + codecCount + " prefabs. Every section entry below starts with its token.");
                sb.AppendLine("# Room entries are prefixed with their module type in [brackets]. A trailing (Level) names the");
                sb.AppendLine("# source level asset the prefab was first found in. Carts show (ResourcePath) too.");
                sb.AppendLine();
                sb.AppendLine("REPO Level Editor 2.5.0 - placeable objects");
                // The timestamp uses local time in a fixed format.
                sb.AppendLine("Generated " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine("Every prefab you can place in the editor, with its v2 token (rooms include their module type).");
                sb.AppendLine("Codebook fingerprint: " + codecFingerprint + " (" + codecCount + " prefabs)");
                sb.AppendLine();
                AppendDumpSection(sb, "ROOMS", roomLines);
                AppendDumpSection(sb, "VALUABLES", valuableLines);
                AppendDumpSection(sb, "MONSTERS", monsterLines);
                AppendDumpSection(sb, "CARTS", cartLines);
                sb.AppendLine("SPAWN POINTS (1)");
                sb.AppendLine("__SpawnPoint__  (place via the Spawns category)");
                sb.AppendLine();
                File.WriteAllText(dumpPath, sb.ToString());
                status = $"Dumped placeables: {dumpPath}";
                REPOLevelEditorPlugin.Log.LogInfo(status);
            }
            catch (Exception ex)
            {
                // Any failure from scanning, directory creation or writing is reported in both the
                // status text and the log; nothing is rethrown.
                status = "Dump failed: " + ex.Message;
                REPOLevelEditorPlugin.Log.LogWarning($"DumpPlaceables failed: {ex.Message}");
            }
        }

        private string LevelSuffix(string prefabName)
        {
            // Returns an empty string when the prefab has no recorded level or an empty one, so
            // callers can append the result unconditionally.
            if (prefabLevel.TryGetValue(prefabName, out string lvl) && !string.IsNullOrEmpty(lvl))
                return "  (" + lvl + ")";
            return "";
        }

        private static void AppendDumpSection(System.Text.StringBuilder sb, string title, List<string> lines)
        {
            // Each section header shows its line count, and a blank line follows each section.
            sb.AppendLine(title + " (" + lines.Count + ")");
            foreach (string l in lines)
                sb.AppendLine(l);
            sb.AppendLine();
        }

        private bool IsPointerOverUI()
        {
            // Input.mousePosition has its origin at the bottom-left, while GUI rects use top-left,
            // so y is flipped before the hit tests.
            Vector2 mp = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            if (windowRect.Contains(mp) || saveRect.Contains(mp))
                return true;
            // A fixed 310 × 340 area, 10 pixels in from the top-right corner, counts as UI only
            // while there is a live selection. On a 1920-wide screen that spans x 1600–1910.
            if (selectedPlaced >= 0 && selectedPlaced < placed.Count && placed[selectedPlaced].go != null)
            {
                Rect inspectorRect = new Rect(Screen.width - 320f, 10f, 310f, 340f);
                if (inspectorRect.Contains(mp))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A snapshot keeps references to the same GameObjects plus their transform values; the
        /// objects themselves are not duplicated. Undo can therefore bring back only objects that
        /// still exist, and destroyed ones become null and are skipped.
        /// </summary>
        private EditorSnapshot CaptureSnapshot()
        {
            EditorSnapshot snap = new EditorSnapshot();
            foreach (PlacedHandle ph in placed)
            {
                if (ph.go == null) continue;
                // The module type is resolved again for each piece; hasModuleType records whether
                // that lookup succeeded.
                bool ok = TryGetModuleType(ph, out Module.Type mt);
                snap.items.Add(new PlacedSnapshotItem
                {
                    go = ph.go,
                    prefabName = ph.prefabName,
                    pos = ph.go.transform.position,
                    rot = ph.go.transform.rotation,
                    scale = ph.go.transform.localScale,
                    moduleType = mt,
                    hasModuleType = ok
                });
            }
            return snap;
        }

        private void PushUndo(EditorSnapshot before)
        {
            if (before == null) return;
            undoList.Add(before);
            // History is capped at 100 entries by dropping the oldest. Any new action clears redo,
            // because the redo branch no longer follows from the current state.
            while (undoList.Count > 100)
                undoList.RemoveAt(0);
            redoList.Clear();
        }

        /// <summary>Call immediately before removing/replacing a placed object (non-drag actions).</summary>
        private void PushUndoBeforeAction()
        {
            PushUndo(CaptureSnapshot());
        }

        private void RestoreSnapshot(EditorSnapshot s)
        {
            if (s == null) return;
            // Objects missing from the target snapshot are deactivated, not destroyed, so a later
            // redo or undo can turn them back on.
            HashSet<GameObject> keep = new HashSet<GameObject>();
            foreach (PlacedSnapshotItem item in s.items)
                if (item.go != null) keep.Add(item.go);

            foreach (PlacedHandle ph in placed)
            {
                if (ph.go != null && !keep.Contains(ph.go))
                    ph.go.SetActive(false);
            }

            // `placed` is rebuilt entirely from the snapshot, in snapshot order, with each
            // transform reset to its saved values.
            placed.Clear();
            foreach (PlacedSnapshotItem item in s.items)
            {
                if (item.go == null) continue;
                item.go.SetActive(true);
                item.go.transform.position = item.pos;
                item.go.transform.rotation = item.rot;
                item.go.transform.localScale = item.scale;
                placed.Add(new PlacedHandle
                {
                    go = item.go,
                    prefabName = item.prefabName,
                    moduleType = item.moduleType,
                    hasModuleType = item.hasModuleType
                });
            }
            // The selection, the drag state and the gizmo are cleared because indices into the old
            // list no longer apply. The version bump forces caches to rebuild.
            selectedPlaced = -1;
            isDraggingGizmo = false;
            pendingDragUndo = null;
            placedVersion++;
            DestroyGizmo();
        }

        private void UndoOnce()
        {
            if (undoList.Count == 0) return;
            EditorSnapshot target = undoList[undoList.Count - 1];
            undoList.RemoveAt(undoList.Count - 1);
            // The current state is captured into redo before restoring, so redo can return to it.
            // Undo and redo add to the lists directly, bypassing PushUndo's trim and its redo
            // clearing.
            redoList.Add(CaptureSnapshot());
            RestoreSnapshot(target);
        }

        private void RedoOnce()
        {
            if (redoList.Count == 0) return;
            EditorSnapshot target = redoList[redoList.Count - 1];
            redoList.RemoveAt(redoList.Count - 1);
            // Redo mirrors undo: the present state goes back onto the undo list before the redo
            // target is restored.
            undoList.Add(CaptureSnapshot());
            RestoreSnapshot(target);
        }

        private void EndGizmoDrag()
        {
            // pendingDragUndo holds the snapshot taken at drag start. It is pushed only if the
            // selected object's transform differs from its drag-start values, so a click without
            // movement adds no history.
            if (pendingDragUndo != null)
            {
                bool changed = false;
                if (selectedPlaced >= 0 && selectedPlaced < placed.Count && placed[selectedPlaced].go != null)
                {
                    Transform t = placed[selectedPlaced].go.transform;
                    // Unity's Vector3 and Quaternion inequality operators compare approximately,
                    // so tiny float jitter counts as unchanged.
                    changed = t.position != dragStartObjectPos || t.rotation != dragStartObjectRot || t.localScale != dragStartObjectScale;
                }
                if (changed)
                {
                    PushUndo(pendingDragUndo);
                    placedVersion++;
                }
                pendingDragUndo = null;
            }
            // The dragging flag is cleared even when no drag snapshot was pending.
            isDraggingGizmo = false;
        }

        private void HandleCamera()
        {
            if (cam == null) return;
            bool overUi = IsPointerOverUI();
            // Any focused named control counts as text entry, and while one is focused the
            // movement keys are ignored so typing does not fly the camera.
            bool textFocused = !string.IsNullOrEmpty(GUI.GetNameOfFocusedControl());

            if (!overUi && Input.GetMouseButton(1))
            {
                yaw += Input.GetAxis("Mouse X") * 3f;
                pitch -= Input.GetAxis("Mouse Y") * 3f;
                // Pitch is clamped to ±80 degrees so the view never reaches straight up or down
                // and flips.
                pitch = Mathf.Clamp(pitch, -80f, 80f);
            }

            // Movement uses the yaw-only basis, so W and S stay level whatever the pitch, and Q
            // and E alone change height.
            Vector3 forward = Quaternion.Euler(0f, yaw, 0f) * Vector3.forward;
            Vector3 right = Quaternion.Euler(0f, yaw, 0f) * Vector3.right;

            Vector3 move = Vector3.zero;
            if (!textFocused)
            {
                if (Input.GetKey(KeyCode.W)) move += forward;
                if (Input.GetKey(KeyCode.S)) move -= forward;
                if (Input.GetKey(KeyCode.A)) move -= right;
                if (Input.GetKey(KeyCode.D)) move += right;
                if (Input.GetKey(KeyCode.Q)) move += Vector3.down;
                if (Input.GetKey(KeyCode.E)) move += Vector3.up;
            }

            // The configured speeds are used when present; otherwise the defaults are 10, or 25
            // with Left Shift held.
            float baseSpeed = REPOLevelEditorPlugin.EditorMoveSpeed != null ? REPOLevelEditorPlugin.EditorMoveSpeed.Value : 10f;
            float fastSpeed = REPOLevelEditorPlugin.EditorFastSpeed != null ? REPOLevelEditorPlugin.EditorFastSpeed.Value : 25f;
            float speed = Input.GetKey(KeyCode.LeftShift) ? fastSpeed : baseSpeed;
            // Scaling by deltaTime makes key movement per second instead of per frame.
            camPosition += move * speed * Time.deltaTime;

            // The scroll wheel moves 20 units per axis unit along the level forward direction. It
            // is not scaled by deltaTime, and it is ignored over UI so scrolling a panel does not
            // move the camera.
            if (!overUi)
                camPosition += forward * Input.GetAxis("Mouse ScrollWheel") * 20f;

            // camPosition, pitch and yaw are the source of truth: the camera transform is
            // overwritten every call, so any other change to it is lost.
            cam.transform.position = camPosition;
            cam.transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
        }
    }
}
