/*
 * Drives the editor each frame. F9 enters it; while it is active the cursor is freed, the
 * placement ghost is updated, the gizmo follows the selected placed object, the level autosaves,
 * and then camera and input are handled. The ghost is re-instantiated only when the palette
 * selection changes. It is moved only when the mouse, camera, placed set, rotation offset or
 * palette differ from cached values. With Ctrl held for rooms, it snaps to a 15-unit tile grid
 * around the cached door anchor: tiles are packed into long keys by TileKey and turned into world
 * positions by TileCentre. The rotations that R cycles through are then limited by room type and
 * by which neighbouring tiles are occupied.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace REPOLevelEditor
{
    public partial class LevelEditorManager
    {
        private void Update()
        {
            // While the editor is inactive, the only thing polled is the F9 key.
            if (!Active)
            {
                if (Input.GetKeyDown(KeyCode.F9)) EnterEditor();
                return;
            }
            // Reapplied every frame for as long as the editor is active.
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            UpdatePlacementPreview();
            // If the selection index is out of range or its object has been destroyed, the gizmo
            // is removed.
            if (selectedPlaced >= 0 && selectedPlaced < placed.Count && placed[selectedPlaced].go != null)
            {
                if (gizmoRoot == null) CreateGizmo();
                gizmoRoot.transform.position = placed[selectedPlaced].go.transform.position;
                // When gizmoLocal is set, the gizmo follows the object's rotation; otherwise it
                // stays aligned to the world axes.
                gizmoRoot.transform.rotation = gizmoLocal ? placed[selectedPlaced].go.transform.rotation : Quaternion.identity;
            }
            else DestroyGizmo();
            // Saves only when the setting is absent or enabled, the placed set changed since the
            // last save, and the throttle time has passed. Example: an edit at t=100 with
            // nextAutosaveTime 0 saves at once and sets 130, so later edits wait until 130.
            if ((REPOLevelEditorPlugin.AutosaveEnabled == null || REPOLevelEditorPlugin.AutosaveEnabled.Value) && placedVersion != lastSavedVersion && Time.realtimeSinceStartup >= nextAutosaveTime)
            {
                // The next time is set before the write. A failed write is swallowed and leaves
                // lastSavedVersion unchanged, so it is retried 30 seconds later.
                nextAutosaveTime = Time.realtimeSinceStartup + 30f;
                try { string dir = REPOLevelEditorPlugin.GetLevelsDirectory(); Directory.CreateDirectory(dir); File.WriteAllText(Path.Combine(dir, "autosave.repo"), RepoSerializer.Serialize(BuildPlacedLevelData())); lastSavedVersion = placedVersion; }
                catch { }
            }
            HandleCamera();
            HandleInput();
        }

        // Ghost of the selected palette prefab under the cursor. Holding Ctrl snaps it to a free tile next to placed rooms;
        // R then cycles through the rotations allowed there.
        private void UpdatePlacementPreview()
        {
            // The ghost is removed for any tool other than index 0, for category 3, or for a
            // palette selection outside currentPalette.
            if (!Active || toolIndex != 0 || categoryIndex == 3 || selectedPalette < 0 || selectedPalette >= currentPalette.Count)
            {
                DestroyPreview();
                return;
            }
            PrefabRef pref = currentPalette[selectedPalette];
            if (pref == null || !pref.IsValid())
            {
                DestroyPreview();
                return;
            }

            // Re-instantiates only when there is no ghost yet or the palette index has changed.
            if (previewObj == null || previewPaletteIndex != selectedPalette)
            {
                DestroyPreview();
                GameObject prefab = pref.Prefab;
                // A null prefab leaves the ghost destroyed and previewPaletteIndex at -1, so the
                // next frame tries again.
                if (prefab == null) return;
                previewObj = Instantiate(prefab);
                previewObj.name = "Preview";
                Module module = previewObj.GetComponent<Module>();
                // The module type is cached once per ghost. Prefabs without a Module component
                // report the enum's default value.
                previewModuleType = module != null ? module.type : default(Module.Type);
                previewHasModule = module != null;
                DisablePhysics(previewObj);
                // Colliders are turned off so the cursor raycast below cannot hit the ghost
                // itself.
                foreach (Collider col in previewObj.GetComponentsInChildren<Collider>()) col.enabled = false;
                // If neither shader is found, the renderers keep their own shader, but the alpha
                // is still lowered to 0.4.
                Shader shader = Shader.Find("Transparent/Diffuse");
                if (shader == null) shader = Shader.Find("Sprites/Default");
                previewMats.Clear();
                previewBaseColors.Clear();
                previewTintState = -1;
                // Reading rend.material gives each renderer its own material instance. Only that
                // first material is faded and stored, with its faded colour kept beside it for
                // tinting.
                foreach (Renderer rend in previewObj.GetComponentsInChildren<Renderer>())
                {
                    if (shader != null) rend.material.shader = shader;
                    Color c = rend.material.color;
                    Color faded = new Color(c.r, c.g, c.b, 0.4f);
                    rend.material.color = faded;
                    previewMats.Add(rend.material);
                    previewBaseColors.Add(faded);
                }
                previewPaletteIndex = selectedPalette;
                // A new ghost starts unrotated, with the snap rotation cycle reset.
                previewRotation = Quaternion.identity;
                doorRotOffset = 0;
            }

            // Snapping needs Ctrl held, category 0 and at least one placed object.
            bool doorSnap = Input.GetKey(KeyCode.LeftControl) && categoryIndex == 0 && placed.Count > 0;
            if (Input.GetKeyDown(KeyCode.R))
            {
                // In snap mode, R steps through the allowed rotations; start rooms and free
                // placement rotate by 90° about Y instead.
                if (doorSnap && previewModuleType != Module.Type.StartRoom) doorRotOffset++;
                else previewRotation *= Quaternion.Euler(0f, 90f, 0f);
            }
            if (cam == null) return;

            Vector2 mouse = Input.mousePosition;
            bool changed = mouse != lastPreviewMouse || cam.transform.position != lastPreviewCamPos || cam.transform.rotation != lastPreviewCamRot
                || placedVersion != lastPreviewPlacedVersion || doorRotOffset != lastPreviewDoorRot || previewRotation != lastPreviewRotation
                || selectedPalette != lastPreviewPalette;
            // A ghost created this frame always goes on to be positioned. Otherwise an unchanged
            // frame skips the raycast.
            if (!changed && previewObj != null) return;
            lastPreviewMouse = mouse;
            lastPreviewCamPos = cam.transform.position;
            lastPreviewCamRot = cam.transform.rotation;
            lastPreviewPlacedVersion = placedVersion;
            lastPreviewDoorRot = doorRotOffset;
            lastPreviewPalette = selectedPalette;

            RaycastHit hit;
            // The cached values are already updated, so on a miss the ghost stays where it was
            // until something changes.
            if (!Physics.Raycast(cam.ScreenPointToRay(Input.mousePosition), out hit, 1000f)) return;
            Vector3 pos = hit.point;
            // Only X and Z are rounded. Example: with snapSize 2, x=3.4 gives Round(1.7)=2, then
            // 4.
            if (snapEnabled && !doorSnap)
                pos = new Vector3(Mathf.Round(pos.x / snapSize) * snapSize, pos.y, Mathf.Round(pos.z / snapSize) * snapSize);
            Quaternion rot = previewRotation;
            bool snapped = false;

            if (doorSnap)
            {
                // The door cache is rebuilt lazily, only after the placed set has changed.
                if (doorCacheVersion != placedVersion) RebuildDoorCache();
                // Without a valid anchor, the ghost stays at the hit point and is tinted as not
                // snapped.
                if (doorAnchorValid)
                {
                    Vector3 anchor = doorAnchorPos;
                    bool anchorIsStart = doorAnchorIsStart;
                    if (previewModuleType == Module.Type.StartRoom)
                    {
                        // A start room goes half a tile behind the nearest placed room, facing along its current rotation.
                        PlacedHandle nearest = null;
                        float nearestDist = float.MaxValue;
                        foreach (PlacedHandle h in placed)
                        {
                            Module.Type t;
                            if (h.go == null || !TryGetModuleType(h, out t) || t == Module.Type.StartRoom) continue;
                            Vector3 hp = h.go.transform.position;
                            float dx = hp.x - pos.x;
                            float dz = hp.z - pos.z;
                            float dist = Mathf.Sqrt(dx * dx + dz * dz);
                            if (dist < nearestDist)
                            {
                                nearestDist = dist;
                                nearest = h;
                            }
                        }
                        // Snaps only when a non-start room lies within 20 units horizontally. The
                        // rotation is kept, and rot still holds previewRotation.
                        if (nearest != null && nearestDist <= 20f)
                        {
                            Vector3 fwd = previewRotation * Vector3.forward;
                            fwd.y = 0f;
                            // A rotation whose forward vector points almost straight up or down
                            // falls back to world forward.
                            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
                            fwd.Normalize();
                            // Example: nearest room at (30,0,15) with an identity rotation gives
                            // fwd (0,0,1), so the start room goes to (30,0,7.5).
                            pos = nearest.go.transform.position - fwd * CustomLevelLoader.ModuleHalf;
                            snapped = true;
                        }
                    }
                    else if (previewModuleType == Module.Type.Mega)
                    {
                        // A mega room covers 2x2 tiles; try the eight blocks beside each occupied
                        // tile, each keyed by its lowest tile: two to its right, two to its left,
                        // two above and two below.
                        Dictionary<long, PlacedHandle> occupied = doorOccupiedCache;
                        var candidates = new HashSet<long>();
                        foreach (long key in occupied.Keys)
                        {
                            // The high 32 bits give gx; the low 32 bits, cast back to int, give
                            // gy, negative values included.
                            int gx = (int)(key >> 32);
                            int gy = (int)(key & 0xFFFFFFFFL);
                            candidates.Add(TileKey(gx + 1, gy - 1));
                            candidates.Add(TileKey(gx + 1, gy));
                            candidates.Add(TileKey(gx - 2, gy - 1));
                            candidates.Add(TileKey(gx - 2, gy));
                            candidates.Add(TileKey(gx - 1, gy + 1));
                            candidates.Add(TileKey(gx, gy + 1));
                            candidates.Add(TileKey(gx - 1, gy - 2));
                            candidates.Add(TileKey(gx, gy - 2));
                        }
                        // With a start anchor, the four 2x2 blocks that have tile (0,0) as a
                        // corner are also tried.
                        if (anchorIsStart)
                        {
                            candidates.Add(TileKey(0, 0));
                            candidates.Add(TileKey(-1, -1));
                            candidates.Add(TileKey(-1, 0));
                            candidates.Add(TileKey(0, -1));
                        }
                        float best = float.MaxValue;
                        Vector3 bestPos = Vector3.zero;
                        int bestX = 0, bestY = 0;
                        bool found = false;
                        foreach (long key in candidates)
                        {
                            int gx = (int)(key >> 32);
                            int gy = (int)(key & 0xFFFFFFFFL);
                            // With a start anchor, any block whose lowest row is negative is
                            // rejected.
                            if (anchorIsStart && gy < 0) continue;
                            // A block is accepted only if all four of its tiles, (gx,gy) through
                            // (gx+1,gy+1), are free.
                            if (occupied.ContainsKey(TileKey(gx, gy)) || occupied.ContainsKey(TileKey(gx + 1, gy))
                                || occupied.ContainsKey(TileKey(gx, gy + 1)) || occupied.ContainsKey(TileKey(gx + 1, gy + 1))) continue;
                            // The block's centre is half a tile up in X and Z from its lowest
                            // tile. Example: anchor (0,0,0), not a start room, with gx=1 and gy=2
                            // gives tile (15,0,30) and a centre of (22.5,0,37.5).
                            Vector3 centre = TileCentre(gx, gy, anchor, anchorIsStart) + Vector3.right * CustomLevelLoader.ModuleHalf + Vector3.forward * CustomLevelLoader.ModuleHalf;
                            float dx = centre.x - pos.x;
                            float dz = centre.z - pos.z;
                            float dist = Mathf.Sqrt(dx * dx + dz * dz);
                            if (dist < best)
                            {
                                best = dist;
                                bestPos = centre;
                                bestX = gx;
                                bestY = gy;
                                found = true;
                            }
                        }
                        // Snaps within 12 units. Moving to another block resets the rotation
                        // offset, so the cycle starts at 0°.
                        if (found && best <= 12f)
                        {
                            string snapKey = "mega:" + bestX + "," + bestY;
                            if (snapKey != doorSnapKey)
                            {
                                doorSnapKey = snapKey;
                                doorRotOffset = 0;
                            }
                            int[] angles = { 0, 90, 180, 270 };
                            // The double modulo keeps the index in 0..3 for any offset. Example:
                            // -1 gives (-1 % 4 + 4) % 4 = 3, which is 270°.
                            int angle = angles[(doorRotOffset % angles.Length + angles.Length) % angles.Length];
                            pos = bestPos;
                            snapped = true;
                            rot = Quaternion.Euler(0f, angle, 0f);
                        }
                    }
                    else
                    {
                        // Single-tile rooms: the nearest free tile beside an occupied one.
                        Dictionary<long, PlacedHandle> occupied = doorOccupiedCache;
                        var candidates = new HashSet<long>();
                        foreach (long key in occupied.Keys)
                        {
                            // Every tile one step from an occupied tile, using the DoorDir tables,
                            // becomes a candidate.
                            int gx = (int)(key >> 32);
                            int gy = (int)(key & 0xFFFFFFFFL);
                            for (int d = 0; d < 4; d++) candidates.Add(TileKey(gx + DoorDirDX[d], gy + DoorDirDY[d]));
                        }
                        // A start anchor also offers tile (0,0), even when nothing around it is
                        // occupied.
                        if (anchorIsStart) candidates.Add(TileKey(0, 0));
                        float best = float.MaxValue;
                        Vector3 bestPos = Vector3.zero;
                        int bestX = 0, bestY = 0;
                        bool found = false;
                        foreach (long key in candidates)
                        {
                            if (occupied.ContainsKey(key)) continue;
                            int gx = (int)(key >> 32);
                            int gy = (int)(key & 0xFFFFFFFFL);
                            if (anchorIsStart && gy < 0) continue;
                            Vector3 centre = TileCentre(gx, gy, anchor, anchorIsStart);
                            float dx = centre.x - pos.x;
                            float dz = centre.z - pos.z;
                            float dist = Mathf.Sqrt(dx * dx + dz * dz);
                            if (dist < best)
                            {
                                best = dist;
                                bestPos = centre;
                                bestX = gx;
                                bestY = gy;
                                found = true;
                            }
                        }
                        // Snaps only when the chosen tile centre is within 11 units of the cursor.
                        if (found && best <= 11f)
                        {
                            bool[] neighbour = new bool[4];
                            for (int d = 0; d < 4; d++)
                                neighbour[d] = occupied.ContainsKey(TileKey(bestX + DoorDirDX[d], bestY + DoorDirDY[d]));
                            bool atStart = anchorIsStart && bestX == 0 && bestY == 0;
                            // Beside the start anchor, direction 0 always counts as a neighbour,
                            // standing for the start room.
                            if (atStart) neighbour[0] = true;

                            // Face the neighbour closest to the cursor.
                            int facing = 0;
                            float facingDist = float.MaxValue;
                            for (int d = 0; d < 4; d++)
                            {
                                if (!neighbour[d]) continue;
                                Vector3 np;
                                // When tile (0,-1) is empty, the start anchor's own position
                                // stands in for that neighbour.
                                if (d == 0 && atStart && !occupied.ContainsKey(TileKey(bestX, bestY - 1))) np = anchor;
                                else np = TileCentre(bestX + DoorDirDX[d], bestY + DoorDirDY[d], anchor, anchorIsStart);
                                float dx = np.x - pos.x;
                                float dz = np.z - pos.z;
                                // Comparing squared distances picks the same neighbour as
                                // comparing real distances would.
                                float sq = dx * dx + dz * dz;
                                if (sq < facingDist)
                                {
                                    facingDist = sq;
                                    facing = d;
                                }
                            }

                            // The list is ordered and has no duplicates. facingRy always comes
                            // first, so offset 0 faces the neighbour nearest the cursor.
                            var valid = new List<int>();
                            Action<int> addRot = ry => { if (!valid.Contains(ry)) valid.Add(ry); };
                            int facingRy = DoorDirRy[facing];
                            // These room types may only face toward an occupied neighbour.
                            if (previewModuleType == Module.Type.DeadEnd || previewModuleType == Module.Type.Extraction || previewModuleType == Module.Type.Special)
                            {
                                addRot(facingRy);
                                for (int d = 0; d < 4; d++)
                                    if (neighbour[d]) addRot(DoorDirRy[d]);
                            }
                            else if (previewModuleType == Module.Type.Passage)
                            {
                                // Occupied neighbours only in directions 0 and 2, or only in 1 and
                                // 3, limit a passage to two rotations. Example: facingRy 180 gives
                                // [180, 0].
                                bool alongZ = neighbour[0] || neighbour[2];
                                bool alongX = neighbour[1] || neighbour[3];
                                if (alongZ && !alongX)
                                {
                                    addRot(facingRy);
                                    addRot(facingRy == 0 ? 180 : 0);
                                }
                                else if (alongX && !alongZ)
                                {
                                    addRot(facingRy);
                                    addRot(facingRy == 90 ? 270 : 90);
                                }
                                else
                                {
                                    addRot(facingRy);
                                    addRot(0);
                                    addRot(90);
                                    addRot(180);
                                    addRot(270);
                                }
                            }
                            else
                            {
                                // Other room types allow all four angles, with the facing angle
                                // first.
                                addRot(facingRy);
                                addRot(0);
                                addRot(90);
                                addRot(180);
                                addRot(270);
                            }
                            if (valid.Count == 0) valid.Add(0);

                            // Both the tile and the room type are part of the key, so a change in
                            // either resets the cycle. Example: valid [90,0,180,270] with offset 5
                            // gives index 1, which is 0°.
                            string snapKey = bestX + "," + bestY + "|" + (int)previewModuleType;
                            if (snapKey != doorSnapKey)
                            {
                                doorSnapKey = snapKey;
                                doorRotOffset = 0;
                            }
                            int angle = valid[(doorRotOffset % valid.Count + valid.Count) % valid.Count];
                            pos = bestPos;
                            snapped = true;
                            rot = Quaternion.Euler(0f, angle, 0f);
                        }
                    }
                }
            }

            previewObj.transform.position = pos;
            previewObj.transform.rotation = rot;
            // Writing the result back means R and free placement carry on from the snapped angle.
            // Updating lastPreviewRotation keeps this write from counting as a change next frame.
            previewRotation = rot;
            lastPreviewRotation = previewRotation;
            if (doorSnap)
            {
                // Tint 1 marks a snapped ghost, 2 an unsnapped ghost in snap mode, and 0 free
                // placement.
                SetPreviewTint(snapped ? 1 : 2);
                return;
            }
            SetPreviewTint(0);
        }

        private static long TileKey(int gx, int gy)
        {
            // Casting to uint stops a negative gy from sign-extending over gx. Example: (1,-1)
            // packs to 0x00000001FFFFFFFF and unpacks back to 1 and -1.
            return (long)gx << 32 | (uint)gy;
        }

        private bool TryGetModuleType(GameObject go, out Module.Type type)
        {
            type = default(Module.Type);
            if (go == null) return false;
            Module module = go.GetComponent<Module>();
            if (module == null) return false;
            type = module.type;
            return true;
        }

        /// <summary>
        /// After the first successful lookup, the type is cached on the handle, and the cached
        /// value is returned even if the object is gone.
        /// </summary>
        private bool TryGetModuleType(PlacedHandle h, out Module.Type type)
        {
            type = default(Module.Type);
            if (h == null) return false;
            if (h.hasModuleType)
            {
                type = h.moduleType;
                return true;
            }
            if (h.go == null) return false;
            if (TryGetModuleType(h.go, out type))
            {
                h.moduleType = type;
                h.hasModuleType = true;
                return true;
            }
            return false;
        }

        private bool IsPlacedStartRoom(PlacedHandle h)
        {
            if (h == null || h.go == null) return false;
            Module.Type type;
            if (TryGetModuleType(h, out type) && type == Module.Type.StartRoom) return true;
            // If there is no Module component, the handle counts as a start room when its prefab
            // name begins with "Start Room".
            return !string.IsNullOrEmpty(h.prefabName) && h.prefabName.StartsWith("Start Room");
        }

        private static void WorldToTile(Vector3 pos, Vector3 anchorPos, bool anchorIsStart, out int gx, out int gy)
        {
            gx = Mathf.RoundToInt((pos.x - anchorPos.x) / CustomLevelLoader.ModuleSize);
            // This is the inverse of TileCentre. Example: with a start anchor at z=0, z=22.5 gives
            // dz=15 and gy=1, and TileCentre(0,1) returns z=22.5.
            float dz = pos.z - anchorPos.z - (anchorIsStart ? CustomLevelLoader.ModuleHalf : 0f);
            gy = Mathf.RoundToInt(dz / CustomLevelLoader.ModuleSize);
        }

        private static Vector3 TileCentre(int gx, int gy, Vector3 anchorPos, bool anchorIsStart)
        {
            // Height always copies the anchor's y. A start anchor shifts the whole grid by half a
            // tile in Z.
            return new Vector3(anchorPos.x + gx * CustomLevelLoader.ModuleSize, anchorPos.y, anchorPos.z + (anchorIsStart ? CustomLevelLoader.ModuleHalf : 0f) + gy * CustomLevelLoader.ModuleSize);
        }

        private void DisablePhysics(GameObject go)
        {
            if (go == null) return;
            // Rigidbodies, joints and lights are destroyed, while audio sources are only disabled.
            foreach (Rigidbody rb in go.GetComponentsInChildren<Rigidbody>()) Destroy(rb);
            foreach (Joint joint in go.GetComponentsInChildren<Joint>()) Destroy(joint);
            foreach (Light light in go.GetComponentsInChildren<Light>()) Destroy(light);
            foreach (AudioSource audio in go.GetComponentsInChildren<AudioSource>()) audio.enabled = false;
            // Particle systems and their children stop emitting, and particles already alive are
            // cleared.
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>()) ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        private void DestroyPreview()
        {
            if (previewObj != null)
            {
                Destroy(previewObj);
                previewObj = null;
                previewPaletteIndex = -1;
                // The next ghost is positioned even if nothing else changed meanwhile.
                lastPreviewPalette = -999;
            }
            // The material lists are cleared even when no ghost exists, so they never refer to the
            // materials of a destroyed ghost.
            previewMats.Clear();
            previewBaseColors.Clear();
            previewTintState = -1;
        }

        /// <summary>
        /// Keys are read wherever the pointer is, while clicks over the windows or the inspector
        /// are left to the UI. During a gizmo drag only F9 and the button release are read.
        /// </summary>
        private void HandleInput()
        {
            // F9 toggles the editor: Update enters on it, and here it leaves.
            if (Input.GetKeyDown(KeyCode.F9))
            {
                ExitEditor();
                return;
            }
            if (cam == null) return;

            // Gizmo dragging
            if (isDraggingGizmo)
            {
                // Releasing the left button, or losing the selection, ends the drag. EndGizmoDrag
                // pushes the snapshot taken at its start only if the object changed.
                if (!Input.GetMouseButton(0) || selectedPlaced < 0 || selectedPlaced >= placed.Count || placed[selectedPlaced].go == null)
                {
                    EndGizmoDrag();
                    return;
                }

                PlacedHandle h = placed[selectedPlaced];
                Ray ray = cam.ScreenPointToRay(Input.mousePosition);
                float enter;
                if (dragPlane.Raycast(ray, out enter))
                {
                    Vector3 worldPoint = ray.GetPoint(enter);
                    // Delta is measured from the point grabbed at drag start, not the last frame,
                    // so the object moves relative to its starting transform without accumulating
                    // error.
                    Vector3 delta = worldPoint - dragStartWorldPoint;

                    if (gizmoMode == 0) // move
                    {
                        // Only the part of the drag along dragAxisDir moves the object; with grid
                        // snapping on, that distance is rounded to whole steps of snapSize.
                        float amount = Vector3.Dot(delta, dragAxisDir);
                        if (snapEnabled) amount = Mathf.Round(amount / snapSize) * snapSize;
                        h.go.transform.position = dragStartObjectPos + dragAxisDir * amount;
                    }
                    else if (gizmoMode == 2) // scale
                    {
                        float amount = Vector3.Dot(delta, dragAxisDir);
                        Vector3 s = dragStartObjectScale;
                        // Scale on the chosen axis never drops below 0.01, so dragging past zero
                        // cannot flip or collapse the object.
                        s[dragAxis] = Mathf.Max(0.01f, s[dragAxis] + amount);
                        h.go.transform.localScale = s;
                    }
                    else if (gizmoMode == 1) // rotate
                    {
                        Vector3 centerToHit = Vector3.ProjectOnPlane(worldPoint - h.go.transform.position, dragAxisDir);
                        // Near the pivot the direction to the cursor is undefined, so rotation
                        // holds until the cursor moves away from the center.
                        if (centerToHit.sqrMagnitude > 0.0001f)
                        {
                            // Atan2 of the sine (cross along the axis) and cosine (dot) gives a
                            // signed angle in the range -180 to 180 from the start vector to the
                            // current one.
                            float angle = Mathf.Atan2(Vector3.Dot(Vector3.Cross(dragStartVector, centerToHit), dragAxisDir),
                                                      Vector3.Dot(dragStartVector, centerToHit)) * Mathf.Rad2Deg;
                            // The angle is applied on top of the starting rotation, so each frame
                            // recomputes from the drag start rather than adding up.
                            h.go.transform.rotation = Quaternion.AngleAxis(angle, dragAxisDir) * dragStartObjectRot;
                        }
                    }
                }
                return;
            }

            bool ctrl = Input.GetKey(KeyCode.LeftControl);
            if (ctrl && Input.GetKeyDown(KeyCode.Z)) UndoOnce();
            if (ctrl && Input.GetKeyDown(KeyCode.Y)) RedoOnce();
            if (ctrl && Input.GetKeyDown(KeyCode.C)) CopySelectedPrefab();
            if (ctrl && Input.GetKeyDown(KeyCode.V)) PasteClipboardPrefab();
            if (Input.GetKeyDown(KeyCode.D)) DuplicateSelected();
            if (Input.GetKeyDown(KeyCode.Delete)) DeletePlaced(selectedPlaced);

            if (!Input.GetMouseButtonDown(0) || IsPointerOverUI()) return;
            Ray clickRay = cam.ScreenPointToRay(Input.mousePosition);
            RaycastHit hit;
            bool didHit = Physics.Raycast(clickRay, out hit, 1000f);
            // A hit counts for a placed object when the collider is the object, its child, or its
            // parent, so clicking any collider part of a placed prefab finds it.
            int hitIndex = didHit ? placed.FindIndex(p => p.go != null && (p.go == hit.collider.gameObject || p.go.transform.IsChildOf(hit.collider.transform) || hit.collider.transform.IsChildOf(p.go.transform))) : -1;

            if (toolIndex == 0) // place
            {
                // Palette items go where the preview ghost stands, with its grid- or door-snapped
                // position and rotation; spawn markers, which have no ghost, go where the click hits.
                if (categoryIndex == 3)
                {
                    if (didHit) PlaceSelected(hit.point, Quaternion.identity);
                }
                else if (previewObj != null) PlaceSelected(previewObj.transform.position, previewObj.transform.rotation);
            }
            else if (toolIndex == 1) // select
            {
                GizmoHandle gh = didHit ? hit.collider.GetComponent<GizmoHandle>() : null;
                if (gh != null && selectedPlaced >= 0 && selectedPlaced < placed.Count && placed[selectedPlaced].go != null)
                {
                    PlacedHandle h = placed[selectedPlaced];
                    pendingDragUndo = CaptureSnapshot();
                    isDraggingGizmo = true;
                    dragAxis = gh.axis;
                    dragStartObjectPos = h.go.transform.position;
                    dragStartObjectRot = h.go.transform.rotation;
                    dragStartObjectScale = h.go.transform.localScale;

                    // With Local gizmo the handle stands for the object's own axis, turned by its
                    // rotation at drag start.
                    dragAxisDir = dragAxis == 0 ? Vector3.right : (dragAxis == 1 ? Vector3.up : Vector3.forward);
                    if (gizmoLocal) dragAxisDir = dragStartObjectRot * dragAxisDir;
                    if (gizmoMode == 1)
                    {
                        // Rotation drags on a plane perpendicular to the axis through the
                        // object, so the cursor circles the pivot.
                        dragPlane = new Plane(dragAxisDir, h.go.transform.position);
                        dragStartVector = Vector3.ProjectOnPlane(hit.point - h.go.transform.position, dragAxisDir);
                        // If the click lands on the pivot itself a fixed start direction
                        // is used so the angle has a reference.
                        if (dragStartVector.sqrMagnitude < 0.0001f)
                            dragStartVector = Vector3.forward;
                    }
                    else
                    {
                        // Move and scale drag on a plane facing the camera through the
                        // object, so the cursor always hits it.
                        dragPlane = new Plane(cam.transform.forward, h.go.transform.position);
                    }

                    float enter;
                    if (dragPlane.Raycast(clickRay, out enter))
                    {
                        dragStartWorldPoint = clickRay.GetPoint(enter);
                    }
                    return;
                }
                selectedPlaced = hitIndex;
                // The gizmo is cleared so Update rebuilds it for the new selection, or
                // removes it when nothing was hit.
                DestroyGizmo();
            }
            else if (toolIndex == 2) // delete
            {
                DeletePlaced(hitIndex);
            }
        }

        private void PlaceSelected(Vector3 point, Quaternion rotation)
        {
            string prefabName = null;

            // Spawn markers are created directly rather than from a palette; the collider is
            // removed so the sphere cannot be hit by the placement raycast.
            if (categoryIndex == 3) // spawn point
            {
                PushUndoBeforeAction();
                GameObject sp = new GameObject("SpawnPoint");
                sp.AddComponent<SpawnPoint>();
                GameObject marker = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                marker.transform.SetParent(sp.transform, false);
                marker.transform.localScale = Vector3.one * 0.5f;
                Renderer ren = marker.GetComponent<Renderer>();
                if (ren != null) { ren.material.color = Color.yellow; }
                UnityEngine.Object.Destroy(marker.GetComponent<Collider>());

                prefabName = "__SpawnPoint__";
                // In this branch contentRoot is used without a null check, unlike the prefab
                // branch below.
                sp.transform.SetParent(contentRoot.transform, true);
                // The marker is raised by its radius, 0.5 scale giving 0.25, so it sits on the
                // surface instead of half inside it.
                sp.transform.position = point + Vector3.up * 0.25f;
                placed.Add(new PlacedHandle { go = sp, prefabName = prefabName });
            }
            else
            {
                if (selectedPalette < 0 || selectedPalette >= currentPalette.Count)
                    return;

                PrefabRef prefRef = currentPalette[selectedPalette];
                if (prefRef == null || !prefRef.IsValid())
                    return;

                GameObject prefab = prefRef.Prefab;
                if (prefab == null)
                    return;

                prefabName = prefRef.PrefabName;
                PushUndoBeforeAction();

                GameObject go = UnityEngine.Object.Instantiate(prefab, point, rotation);
                go.name = prefabName + "(Clone)";
                DisablePhysics(go);
                if (contentRoot != null)
                {
                    go.transform.SetParent(contentRoot.transform, true);
                }
                // The module type cached for the preview ghost is the one of this prefab.
                placed.Add(new PlacedHandle { go = go, prefabName = prefabName, moduleType = previewModuleType, hasModuleType = previewHasModule });
                // An existing name entry is kept so a ref found during scanning is not replaced.
                if (!prefabRefByName.ContainsKey(prefabName))
                {
                    prefabRefByName[prefabName] = prefRef;
                }
            }
            placedVersion++;
        }

        /// <summary>
        /// Removes placed[index] the way the inspector's Delete button does: undo first, then the
        /// object is deactivated and dropped from placed. An index out of range does nothing.
        /// </summary>
        private void DeletePlaced(int index)
        {
            if (index < 0 || index >= placed.Count)
                return;
            PushUndoBeforeAction();
            if (placed[index].go != null) placed[index].go.SetActive(false);
            placed.RemoveAt(index);
            placedVersion++;
            // Removing the entry shifts indexes of later objects, so the selection is cleared
            // with it.
            selectedPlaced = -1;
            DestroyGizmo();
        }

        private void CreateGizmo()
        {
            DestroyGizmo();

            if (selectedPlaced < 0 || selectedPlaced >= placed.Count)
                return;

            GameObject target = placed[selectedPlaced].go;
            if (target == null)
                return;

            gizmoRoot = new GameObject("GizmoRoot");

            Color[] colors = new Color[] { Color.red, Color.green, Color.blue };
            Vector3[] dirs = new Vector3[] { Vector3.right, Vector3.up, Vector3.forward };

            for (int i = 0; i < 3; i++)
            {
                GameObject arrow = GameObject.CreatePrimitive(PrimitiveType.Cube);
                arrow.name = "GizmoHandle";
                arrow.transform.SetParent(gizmoRoot.transform, false);
                arrow.transform.localPosition = dirs[i];
                if (gizmoMode == 0) // move
                {
                    // A bar 0.8 long along its own axis and 0.05 thick across it.
                    arrow.transform.localScale = Vector3.one * 0.05f + dirs[i] * 0.75f;
                }
                else if (gizmoMode == 2) // scale
                {
                    arrow.transform.localScale = new Vector3(0.15f, 0.15f, 0.15f);
                    arrow.transform.localPosition = dirs[i] * 1.2f;
                }
                else // rotate
                {
                    arrow.transform.localScale = new Vector3(0.15f, 0.15f, 0.15f);
                    arrow.transform.localPosition = dirs[i] * 1.2f;
                }
                Renderer ren = arrow.GetComponent<Renderer>();
                if (ren != null)
                {
                    ren.material.color = colors[i];
                }
                GizmoHandle gh = arrow.AddComponent<GizmoHandle>();
                gh.axis = i;
            }
        }

        private void DestroyGizmo()
        {
            if (gizmoRoot != null)
            {
                UnityEngine.Object.Destroy(gizmoRoot);
                gizmoRoot = null;
            }
        }
    }
}
