/*
 * Builds the editor's IMGUI look once and then draws its panels on every GUI pass. OnGUI runs only
 * while the editor is active. It makes sure the styles exist and places the main and save windows
 * on the first pass. Then it handles corner-resize drags and draws both windows through their
 * callbacks. When a valid placed object is selected, it also draws a fixed inspector at the right
 * edge that edits that object's transform directly. Resize state lives in resizingWindowId, shared
 * by HandleWindowResizeDrag and DrawResizeHandle, where -1 means no drag. The small helpers (float
 * fields, segmented tabs, section headers, shortcut rows, status colours) draw with the style
 * fields filled here, so they must run after InitStyles in the same pass.
 */
using System;
using UnityEngine;

namespace REPOLevelEditor
{
    public partial class LevelEditorManager : MonoBehaviour
    {
        /// <summary>
        /// Creates every texture and style on the first call. stylesReady is set on both success
        /// and failure, so a failing build is logged once and not retried each pass. It reads and
        /// assigns GUI.skin, which Unity only allows inside OnGUI, so it has to be called from
        /// there.
        /// </summary>
        private void InitStyles()
        {
            if (stylesReady) return;

            // fall back to the default skin styling if anything fails
            try
            {
                // Shared palette for the textures and text colours below; changing one of these
                // recolours every style that uses it.
                Color accent = new Color(1.0f, 0.42f, 0.08f); // reimagined REPO orange
                Color accentBright = new Color(1.0f, 0.56f, 0.20f);
                Color accentDeep = new Color(0.82f, 0.34f, 0.04f);
                Color textPrimary = new Color(0.91f, 0.915f, 0.93f);
                Color textSecondary = new Color(0.73f, 0.75f, 0.79f);
                Color textMuted = new Color(0.50f, 0.52f, 0.57f);
                Color deepText = new Color(0.14f, 0.07f, 0.015f);

                // The window panel texture; it is later assigned to all six window states so the
                // window looks the same whether idle, clicked or focused.
                Texture2D TexPanel = MakeRoundedTexture(32, new Color(0.075f, 0.078f, 0.09f, 0.97f), new Color(0.24f, 0.245f, 0.28f), 2, 8);

                // barely-raised slightly warmer buttons
                Texture2D TexButton = MakeRoundedTexture(24, new Color(0.145f, 0.150f, 0.175f), new Color(0.25f, 0.255f, 0.29f), 1, 5);
                Texture2D TexButtonHover = MakeRoundedTexture(24, new Color(0.20f, 0.205f, 0.24f), new Color(0.33f, 0.34f, 0.39f), 1, 5);
                // The pressed button texture pairs a darker colour with the accent, so a held
                // button and an "on" button share this look.
                Texture2D TexButtonActive = MakeRoundedTexture(24, new Color(0.09f, 0.09f, 0.11f), accent, 1, 5); // going inward
                Texture2D TexAccent = MakeRoundedTexture(24, accent, accentBright, 1, 5);
                Texture2D TexAccentHover = MakeRoundedTexture(24, accentBright, new Color(1.0f, 0.68f, 0.32f), 1, 5);
                Texture2D TexAccentActive = MakeRoundedTexture(24, accentDeep, accent, 1, 5);
                Texture2D TexDanger = MakeRoundedTexture(24, new Color(0.20f, 0.10f, 0.09f), new Color(0.45f, 0.20f, 0.16f), 1, 5);
                Texture2D TexDangerHover = MakeRoundedTexture(24, new Color(0.29f, 0.14f, 0.12f), new Color(0.60f, 0.27f, 0.20f), 1, 5);

                Texture2D TexField = MakeRoundedTexture(24, new Color(0.055f, 0.058f, 0.068f), new Color(0.22f, 0.225f, 0.26f), 1, 5);
                Texture2D TexFieldHover = MakeRoundedTexture(24, new Color(0.07f, 0.072f, 0.084f), new Color(0.3f, 0.31f, 0.35f), 1, 5);
                Texture2D TexFieldFocus = MakeRoundedTexture(24, new Color(0.07f, 0.072f, 0.084f), accent, 1, 5);

                Texture2D TexList = MakeRoundedTexture(24, new Color(0.11f, 0.112f, 0.13f), new Color(0.2f, 0.205f, 0.23f), 1, 5);
                Texture2D TexListRow = MakeRoundedTexture(24, new Color(0.16f, 0.115f, 0.075f), new Color(0.34f, 0.22f, 0.10f), 1, 4);
                Texture2D TexSectionBar = MakeRoundedTexture(24, new Color(0.105f, 0.108f, 0.125f), new Color(0.21f, 0.215f, 0.24f), 1, 5);
                Texture2D TexTab = MakeRoundedTexture(24, new Color(0.125f, 0.128f, 0.145f), new Color(0.19f, 0.195f, 0.22f), 1, 4);
                Texture2D TexButtonAlt = MakeRoundedTexture(24, new Color(0.095f, 0.098f, 0.112f), new Color(0.17f, 0.175f, 0.2f), 1, 4);
                Texture2D TexListRowActive = MakeRoundedTexture(24, new Color(0.23f, 0.135f, 0.055f), accent, 1, 4);

                // thin scrollbar track
                Texture2D TexScrollTrack = MakeRoundedTexture(16, new Color(0.08f, 0.082f, 0.095f), new Color(0.08f, 0.082f, 0.095f), 0, 4);
                Texture2D TexScrollThumb = MakeRoundedTexture(16, new Color(0.23f, 0.235f, 0.27f), new Color(0.30f, 0.31f, 0.35f), 1, 4);
                Texture2D TexScrollThumbHover = MakeRoundedTexture(16, new Color(0.30f, 0.31f, 0.35f), new Color(0.38f, 0.39f, 0.43f), 1, 4);

                // custom toggle
                Texture2D TexTogBox = MakeRoundedTexture(16, new Color(0.06f, 0.062f, 0.07f), new Color(0.32f, 0.33f, 0.37f), 1, 3);
                Texture2D TexTogCheck = MakeRoundedTexture(16, accent, accentBright, 1, 3);

                Texture2D TexAccentBar = MakeRoundedTexture(8, accent, accent, 0, 2);

                // styles ready for draw
                // main window
                styleWindow = new GUIStyle(GUI.skin.window);
                styleWindow.normal.background = TexPanel;
                styleWindow.onNormal.background = TexPanel;
                styleWindow.active.background = TexPanel;
                styleWindow.onActive.background = TexPanel;
                styleWindow.focused.background = TexPanel;
                styleWindow.onFocused.background = TexPanel;
                styleWindow.normal.textColor = textPrimary;
                styleWindow.fontSize = 13;
                styleWindow.fontStyle = FontStyle.Bold;
                styleWindow.alignment = TextAnchor.UpperLeft;
                // Border 8 marks how much of each texture edge stays unstretched when the window
                // is scaled; padding top 28 keeps the content below the title text.
                styleWindow.border = new RectOffset(8, 8, 8, 8);
                styleWindow.padding = new RectOffset(12, 12, 28, 12);

                // Buttons
                styleButton = new GUIStyle(GUI.skin.button);
                styleButton.normal.background = TexButton;
                styleButton.hover.background = TexButtonHover;
                styleButton.active.background = TexButtonActive;
                styleButton.focused.background = TexButtonHover;
                styleButton.onNormal.background = TexButtonActive;
                styleButton.onHover.background = TexButtonHover;
                styleButton.onActive.background = TexButtonActive;
                styleButton.normal.textColor = textPrimary;
                styleButton.hover.textColor = Color.white;
                styleButton.active.textColor = accentBright;
                styleButton.focused.textColor = Color.white;
                styleButton.fontSize = 12;
                styleButton.border = new RectOffset(5, 5, 5, 5);
                styleButton.padding = new RectOffset(10, 10, 5, 5);
                styleButton.alignment = TextAnchor.MiddleCenter;

                // Copies styleButton as it stands here, so padding, border, font size and
                // alignment carry over. It must stay after the styleButton setup above, or it
                // would copy unconfigured skin values.
                styleButtonAccent = new GUIStyle(styleButton);
                styleButtonAccent.normal.background = TexAccent;
                styleButtonAccent.hover.background = TexAccentHover;
                styleButtonAccent.active.background = TexAccentActive;
                styleButtonAccent.focused.background = TexAccentHover;
                styleButtonAccent.onNormal.background = TexAccentActive;
                styleButtonAccent.onHover.background = TexAccentHover;
                styleButtonAccent.onActive.background = TexAccentActive;
                styleButtonAccent.normal.textColor = deepText;
                styleButtonAccent.hover.textColor = deepText;
                styleButtonAccent.active.textColor = deepText;
                styleButtonAccent.focused.textColor = deepText;
                styleButtonAccent.fontStyle = FontStyle.Bold;

                // Only the plain states are replaced; the onNormal, onHover and onActive textures
                // stay as copied from styleButton.
                styleButtonDanger = new GUIStyle(styleButton);
                styleButtonDanger.normal.background = TexDanger;
                styleButtonDanger.hover.background = TexDangerHover;
                styleButtonDanger.active.background = TexDanger;
                styleButtonDanger.focused.background = TexDangerHover;
                styleButtonDanger.normal.textColor = new Color(0.94f, 0.68f, 0.62f);
                styleButtonDanger.hover.textColor = new Color(1.0f, 0.83f, 0.78f);

                // list item for palette
                stylePaletteItem = new GUIStyle(GUI.skin.button);
                stylePaletteItem.normal.background = TexTab;
                stylePaletteItem.hover.background = TexButtonHover;
                stylePaletteItem.active.background = TexButtonActive;
                stylePaletteItem.focused.background = TexButtonHover;
                stylePaletteItem.onNormal.background = TexListRowActive;
                stylePaletteItem.onHover.background = TexListRowActive;
                stylePaletteItem.normal.textColor = textSecondary;
                stylePaletteItem.hover.textColor = Color.white;
                stylePaletteItem.fontSize = 11;
                stylePaletteItem.border = new RectOffset(4, 4, 4, 4);
                stylePaletteItem.padding = new RectOffset(10, 8, 3, 3);
                stylePaletteItem.alignment = TextAnchor.MiddleLeft;

                // Differs from stylePaletteItem only in its normal background.
                stylePaletteItemAlt = new GUIStyle(stylePaletteItem);
                stylePaletteItemAlt.normal.background = TexButtonAlt;

                // All four states point at the active row texture, so the highlighted item keeps
                // its look under hover and press; only the text colour brightens.
                stylePaletteItemActive = new GUIStyle(stylePaletteItem);
                stylePaletteItemActive.normal.background = TexListRowActive;
                stylePaletteItemActive.hover.background = TexListRowActive;
                stylePaletteItemActive.active.background = TexListRowActive;
                stylePaletteItemActive.focused.background = TexListRowActive;
                stylePaletteItemActive.normal.textColor = new Color(1.0f, 0.72f, 0.45f);
                stylePaletteItemActive.hover.textColor = new Color(1.0f, 0.78f, 0.52f);
                stylePaletteItemActive.fontStyle = FontStyle.Bold;

                // labels
                styleLabel = new GUIStyle(GUI.skin.label);
                styleLabel.normal.textColor = textSecondary;
                styleLabel.fontSize = 11;
                styleLabel.wordWrap = true;

                styleLabelDim = new GUIStyle(styleLabel);
                styleLabelDim.normal.textColor = textMuted;
                styleLabelDim.fontSize = 10;

                styleLabelStrong = new GUIStyle(styleLabel);
                styleLabelStrong.normal.textColor = textPrimary;
                styleLabelStrong.fontStyle = FontStyle.Bold;

                styleLabelCenter = new GUIStyle(styleLabelStrong);
                styleLabelCenter.alignment = TextAnchor.MiddleCenter;

                // inputs
                styleField = new GUIStyle(GUI.skin.textField);
                styleField.normal.background = TexField;
                styleField.hover.background = TexFieldHover;
                styleField.focused.background = TexFieldFocus;
                styleField.normal.textColor = Color.white;
                styleField.hover.textColor = Color.white;
                styleField.focused.textColor = Color.white;
                styleField.fontSize = 12;
                styleField.border = new RectOffset(5, 5, 5, 5);
                styleField.padding = new RectOffset(8, 8, 4, 4);

                // Right-aligned so the label text sits against the input in the fixed 44-pixel
                // column that FloatField gives it.
                styleFieldLabel = new GUIStyle(GUI.skin.label);
                styleFieldLabel.normal.textColor = textMuted;
                styleFieldLabel.fontSize = 11;
                styleFieldLabel.alignment = TextAnchor.MiddleRight;

                // custom toggle
                styleToggle = new GUIStyle(GUI.skin.toggle);
                styleToggle.normal.background = TexTogBox;
                styleToggle.onNormal.background = TexTogCheck;
                styleToggle.hover.background = TexTogBox;
                styleToggle.onHover.background = TexTogCheck;
                styleToggle.normal.textColor = textSecondary;
                styleToggle.onNormal.textColor = textPrimary;
                styleToggle.hover.textColor = Color.white;
                styleToggle.onHover.textColor = Color.white;
                styleToggle.fontSize = 11;
                styleToggle.border = new RectOffset(3, 3, 3, 3);

                // toolbar
                styleToolbar = new GUIStyle(styleButton);
                styleToolbar.fontSize = 11;
                styleToolbar.fontStyle = FontStyle.Bold;

                // header
                styleHeader = new GUIStyle(styleLabel);
                styleHeader.fontSize = 15;
                styleHeader.fontStyle = FontStyle.Bold;
                styleHeader.normal.textColor = Color.white;

                // titlebars
                styleSection = new GUIStyle(GUI.skin.box);
                styleSection.normal.background = TexListRow;
                styleSection.hover.background = TexListRow;
                styleSection.active.background = TexListRow;
                styleSection.focused.background = TexListRow;
                styleSection.onNormal.background = TexListRow;
                styleSection.normal.textColor = accentBright;
                styleSection.fontSize = 11;
                styleSection.fontStyle = FontStyle.Bold;
                styleSection.alignment = TextAnchor.MiddleLeft;
                styleSection.border = new RectOffset(4, 4, 4, 4);
                styleSection.padding = new RectOffset(8, 6, 4, 4);

                styleSectionText = new GUIStyle(styleLabel);
                styleSectionText.normal.textColor = accentBright;
                styleSectionText.fontSize = 11;
                styleSectionText.fontStyle = FontStyle.Bold;

                // tabs for segmented edit
                styleTab = new GUIStyle(GUI.skin.button);
                styleTab.normal.background = TexSectionBar;
                styleTab.hover.background = TexButtonHover;
                styleTab.active.background = TexButtonActive;
                styleTab.focused.background = TexButtonHover;
                styleTab.normal.textColor = new Color(0.57f, 0.59f, 0.64f);
                styleTab.hover.textColor = Color.white;
                styleTab.fontSize = 11;
                styleTab.fontStyle = FontStyle.Bold;
                styleTab.alignment = TextAnchor.MiddleCenter;
                styleTab.border = new RectOffset(5, 5, 5, 5);
                styleTab.padding = new RectOffset(6, 6, 4, 4);

                styleTabActive = new GUIStyle(styleTab);
                styleTabActive.normal.background = TexAccent;
                styleTabActive.hover.background = TexAccentHover;
                styleTabActive.active.background = TexAccentActive;
                styleTabActive.focused.background = TexAccentHover;
                styleTabActive.normal.textColor = deepText;
                styleTabActive.hover.textColor = deepText;

                // keys pill
                styleKeyChip = new GUIStyle(GUI.skin.box);
                styleKeyChip.normal.background = TexList;
                styleKeyChip.hover.background = TexList;
                styleKeyChip.active.background = TexList;
                styleKeyChip.focused.background = TexList;
                styleKeyChip.onNormal.background = TexList;
                styleKeyChip.normal.textColor = new Color(1.0f, 0.78f, 0.6f);
                styleKeyChip.fontSize = 10;
                styleKeyChip.fontStyle = FontStyle.Bold;
                styleKeyChip.alignment = TextAnchor.MiddleCenter;
                styleKeyChip.border = new RectOffset(4, 4, 4, 4);
                styleKeyChip.padding = new RectOffset(6, 6, 3, 3);

                // accent divider
                styleAccentBar = new GUIStyle();
                styleAccentBar.normal.background = TexAccentBar;

                // status label
                styleStatus = new GUIStyle(styleLabel);
                styleStatus.wordWrap = true;
                styleStatus.normal.background = TexList;
                styleStatus.padding = new RectOffset(8, 8, 5, 5);
                styleStatus.border = new RectOffset(5, 5, 5, 5);
                styleStatus.normal.textColor = textSecondary;

                styleStatusOk = new GUIStyle(styleStatus);
                styleStatusOk.normal.textColor = new Color(0.45f, 0.95f, 0.6f);

                styleStatusErr = new GUIStyle(styleStatus);
                styleStatusErr.normal.textColor = new Color(1.0f, 0.45f, 0.4f);

                // skins
                // scrollbar override
                GUIStyle scrollBarStyle = new GUIStyle(GUI.skin.verticalScrollbar);
                scrollBarStyle.normal.background = TexScrollTrack;
                scrollBarStyle.hover.background = TexScrollTrack;
                scrollBarStyle.active.background = TexScrollTrack;
                scrollBarStyle.fixedWidth = 12.0f;
                scrollBarStyle.border = new RectOffset(4, 4, 4, 4);
                GUI.skin.verticalScrollbar = scrollBarStyle;

                GUIStyle scrollThumbStyle = new GUIStyle(GUI.skin.verticalScrollbarThumb);
                scrollThumbStyle.normal.background = TexScrollThumb;
                scrollThumbStyle.hover.background = TexScrollThumbHover;
                scrollThumbStyle.active.background = TexScrollThumbHover;
                scrollThumbStyle.border = new RectOffset(4, 4, 4, 4);
                GUI.skin.verticalScrollbarThumb = scrollThumbStyle;

                GUIStyle scrollBarHStyle = new GUIStyle(GUI.skin.horizontalScrollbar);
                scrollBarHStyle.normal.background = TexScrollTrack;
                scrollBarHStyle.hover.background = TexScrollTrack;
                scrollBarHStyle.active.background = TexScrollTrack;
                scrollBarHStyle.fixedHeight = 12.0f;
                scrollBarHStyle.border = new RectOffset(4, 4, 4, 4);
                GUI.skin.horizontalScrollbar = scrollBarHStyle;

                GUIStyle scrollThumbHStyle = new GUIStyle(GUI.skin.horizontalScrollbarThumb);
                scrollThumbHStyle.normal.background = TexScrollThumb;
                scrollThumbHStyle.hover.background = TexScrollThumbHover;
                scrollThumbHStyle.active.background = TexScrollThumbHover;
                scrollThumbHStyle.border = new RectOffset(4, 4, 4, 4);
                GUI.skin.horizontalScrollbarThumb = scrollThumbHStyle;

                GUIStyle scrollViewStyle = new GUIStyle(GUI.skin.scrollView);
                scrollViewStyle.normal.background = TexField;
                scrollViewStyle.border = new RectOffset(5, 5, 5, 5);
                GUI.skin.scrollView = scrollViewStyle;

                // Set last, so an exception anywhere above leaves it false until the catch block
                // sets it.
                stylesReady = true;
            }
            catch (Exception ex)
            {
                REPOLevelEditorPlugin.Log.LogError($"InitStyles failed: {ex}");

                // Fall back to the stock skin so OnGUI can still run
                styleWindow = GUI.skin.window;
                styleButton = GUI.skin.button;
                styleButtonAccent = GUI.skin.button;
                styleButtonDanger = GUI.skin.button;
                stylePaletteItem = GUI.skin.button;
                stylePaletteItemAlt = GUI.skin.button;
                stylePaletteItemActive = GUI.skin.button;
                styleLabel = GUI.skin.label;
                styleLabelDim = GUI.skin.label;
                styleLabelStrong = GUI.skin.label;
                styleLabelCenter = GUI.skin.label;
                styleField = GUI.skin.textField;
                styleFieldLabel = GUI.skin.label;
                styleToolbar = GUI.skin.button;
                styleHeader = GUI.skin.label;
                styleSection = GUI.skin.box;
                styleSectionText = GUI.skin.label;
                styleStatus = GUI.skin.label;
                styleStatusOk = GUI.skin.label;
                styleStatusErr = GUI.skin.label;
                styleTab = GUI.skin.button;
                styleTabActive = GUI.skin.button;
                styleToggle = GUI.skin.toggle;
                styleKeyChip = GUI.skin.box;
                styleAccentBar = GUI.skin.label;
                // Set on failure too, so the fallback stays in place and the build is not
                // attempted again.
                stylesReady = true;
            }
        }

        /// <summary>
        /// Square texture of size by size pixels: fill inside, a border band borderWidth pixels
        /// wide along the edge, corners rounded by radius, and transparent outside the outline.
        /// </summary>
        private static Texture2D MakeRoundedTexture(int size, Color fill, Color border, int borderWidth, int radius)
        {
            var tex = new Texture2D(size, size);
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    // depth is how far the pixel centre lies inside the outline: the distance to
                    // the nearest edge, or, in a corner square, to the arc of radius around the
                    // corner's centre. Example: size 24, radius 5, pixel (0,0) gives 5 - 6.36 < 0,
                    // so it stays transparent.
                    float px = x + 0.5f, py = y + 0.5f;
                    float dx = px - Mathf.Clamp(px, radius, size - radius);
                    float dy = py - Mathf.Clamp(py, radius, size - radius);
                    float depth = Mathf.Min(Mathf.Min(px, size - px), Mathf.Min(py, size - py));
                    if (dx != 0f && dy != 0f) depth = radius - Mathf.Sqrt(dx * dx + dy * dy);
                    tex.SetPixel(x, y, depth <= 0f ? Color.clear : (depth <= borderWidth ? border : fill));
                }
            tex.Apply();
            return tex;
        }

        private void OnGUI()
        {
            if (!Active) return;

            try 
            {
                // OnGUI runs once per GUI event, several times a frame; after the first pass
                // InitStyles returns at once on its flag.
                InitStyles();
                // Cleared at the start of every pass; anything that marks the pointer as over the
                // UI must do so later in this same pass.
                pointerOverUI = false;

                // Runs once only; after that windowRect and saveRect keep the user's moves and
                // resizes. The save window starts at x = 10 + 384 + 10 = 404, beside the main one.
                if (!windowsInitialized)
                {
                    windowRect = new Rect(10, 10, 384, 620);
                    saveRect = new Rect(10 + 384 + 10, 10, 372, 380);
                    windowsInitialized = true;
                }

                // Runs before GUI.Window so it sees the mouse in screen coordinates, the same
                // space as windowRect and saveRect. It can also consume the event before either
                // window reacts. Inside a window callback, positions are window-local instead.
                HandleWindowResizeDrag();

                // Window ids 0 and 1 are the numbers HandleWindowResizeDrag stores in
                // resizingWindowId. Assigning the returned rect back keeps any title-bar drag the
                // window applied.
                windowRect = GUI.Window(0, windowRect, DrawMainWindow, "REPO Level Editor", styleWindow);
                saveRect   = GUI.Window(1, saveRect,   DrawSaveWindow, "Save / Load",      styleWindow);

                // The bounds check makes a stale index draw nothing instead of throwing. The ph.go
                // check uses Unity's overloaded equality, which also treats a destroyed object as
                // null.
                if (selectedPlaced >= 0 && selectedPlaced < placed.Count)
                {
                    var ph = placed[selectedPlaced];
                    if (ph.go != null)
                    {
                        // Anchored to the right edge: on a 1920-wide screen x is 1600, and the 310
                        // width leaves a 10-pixel margin. It is a plain box, not a GUI.Window, so
                        // it cannot be moved and is not covered by the resize handling.
                        Rect inspectorRect = new Rect(Screen.width - 320, 10, 310, 340);
                        GUI.Box(inspectorRect, "", styleWindow);

                        // Fixed offsets from the box top place the title at +8, the prefab name at
                        // +26 and the divider at +44. The layout area below starts at +52, with
                        // height 340 − 62 = 278.
                        GUI.Label(new Rect(inspectorRect.x + 12, inspectorRect.y + 8, inspectorRect.width - 24, 18), "INSPECTOR", styleSectionText);
                        GUI.Label(new Rect(inspectorRect.x + 12, inspectorRect.y + 26, inspectorRect.width - 24, 16), ph.prefabName, styleLabelDim);
                        GUI.Box(new Rect(inspectorRect.x + 12, inspectorRect.y + 44, inspectorRect.width - 24, 1), "", styleAccentBar); // split

                        // Everything up to EndArea uses automatic layout inside this rect; the
                        // Delete branch still falls through to EndArea, so the group stays
                        // balanced.
                        GUILayout.BeginArea(new Rect(inspectorRect.x + 12, inspectorRect.y + 52, inspectorRect.width - 24, inspectorRect.height - 62));

                        // Position
                        GUILayout.Label("Position", styleLabelDim);
                        // Read, edit, write back: the position is assigned again on every pass,
                        // whether or not a field changed.
                        Vector3 myPos = ph.go.transform.position;
                        myPos.x = FloatField("X", myPos.x);
                        myPos.y = FloatField("Y", myPos.y);
                        myPos.z = FloatField("Z", myPos.z);
                        ph.go.transform.position = myPos;

                        // Rotation
                        GUILayout.Space(6f);
                        GUILayout.Label("Rotation", styleLabelDim);
                        // Edited as Euler angles and rebuilt with Quaternion.Euler; eulerAngles
                        // reports 0 to 360, so a typed -10 shows as 350 on the next pass.
                        Vector3 myRot = ph.go.transform.rotation.eulerAngles;
                        myRot.x = FloatField("Rot X", myRot.x);
                        myRot.y = FloatField("Rot Y", myRot.y);
                        myRot.z = FloatField("Rot Z", myRot.z);
                        ph.go.transform.rotation = Quaternion.Euler(myRot);

                        // Actions
                        GUILayout.Space(6f);
                        GUILayout.BeginHorizontal();
                        if (GUILayout.Button("Ground Y=0", styleButton, GUILayout.Height(24f)))
                        {
                            // Undo is pushed before the move so the snapshot holds the old
                            // position; only Y changes, then placedVersion is bumped as after
                            // every other edit here.
                            PushUndoBeforeAction();
                            Vector3 snapped = ph.go.transform.position;
                            snapped.y = 0f;
                            ph.go.transform.position = snapped;
                            placedVersion++;
                        }
                        if (GUILayout.Button("Duplicate", styleButton, GUILayout.Height(24f)))
                            DuplicateSelected();
                        GUILayout.EndHorizontal();

                        GUILayout.Space(3f);
                        if (GUILayout.Button("Copy prefab", styleButton, GUILayout.Height(24f)))
                            CopySelectedPrefab();

                        GUILayout.Space(3f);
                        if (GUILayout.Button("Delete", styleButtonDanger, GUILayout.Height(24f)))
                        {
                            // Undo is pushed first, while the object is still active and in the
                            // list.
                            PushUndoBeforeAction();
                            int deleteIdx = selectedPlaced;
                            // The object is only deactivated and dropped from the list, so the
                            // GameObject stays in the scene, hidden.
                            ph.go.SetActive(false);
                            if (deleteIdx >= 0 && deleteIdx < placed.Count) placed.RemoveAt(deleteIdx);
                            placedVersion++;
                            // Clearing the selection stops the next pass from drawing the
                            // inspector for an index that now points at a different object, or
                            // past the end.
                            selectedPlaced = -1;
                            DestroyGizmo();
                        }

                        GUILayout.EndArea();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed so the next pass still runs; since OnGUI runs
                // several times a frame, a repeating error is logged on each pass.
                REPOLevelEditorPlugin.Log.LogError($"OnGUI error: {ex}");
            }
        }

        /// <summary>
        /// Works in window-local coordinates: the 20-pixel handle sits at the bottom-right of a
        /// rect whose origin is the window's own corner, so it is meant to run inside a window
        /// callback. The ref lets it resize the caller's rect in place.
        /// </summary>
        private void DrawResizeHandle(ref Rect rect, int id)
        {
            // handle the mouse controls
            Rect handleRect = new Rect(rect.width - 20, rect.height - 20, 20, 20);
            GUI.Label(handleRect, "↘", styleLabelDim);

            Event e = Event.current;
            if (e == null) return;

            if (e.type == EventType.MouseDown && handleRect.Contains(e.mousePosition))
            {
                resizingWindowId = id; // found one 
                // Claiming hotControl with a fresh passive control id makes other controls ignore
                // the mouse until it is released.
                GUIUtility.hotControl = GUIUtility.GetControlID(FocusType.Passive);
                e.Use();
            }
            else if (resizingWindowId == id && e.type == EventType.MouseDrag)
            {
                // Each drag event adds its delta, clamped to at least 200 × 120: a width of 210
                // dragged by -30 becomes 200, not 180.
                rect.width = Mathf.Max(200, rect.width + e.delta.x);
                rect.height = Mathf.Max(120, rect.height + e.delta.y); // always a min
                e.Use();
            }
            else if (resizingWindowId == id && e.type == EventType.MouseUp)
            {
                // Going back to -1 means no later drag event resizes anything until a new press on
                // a handle.
                resizingWindowId = -1; // release drag
                GUIUtility.hotControl = 0; // release input
            }
        }

        /// <summary>
        /// Window resize handler. Drag detection runs outside the window callback.
        /// </summary>
        private void HandleWindowResizeDrag()
        {
            Event e = Event.current;
            if (e == null) return;

            if (e.type == EventType.MouseDown)
            {
                // Handles are 24-pixel squares at each window's bottom-right in screen space. For
                // the first-pass main window (10, 10, 384, 620) that is x 370–394, y 606–630. The
                // main window is tested first, so it wins where the two handles overlap.
                Rect mainHandle = new Rect(windowRect.xMax - 24f, windowRect.yMax - 24f, 24f, 24f);
                Rect saveHandle = new Rect(saveRect.xMax - 24f, saveRect.yMax - 24f, 24f, 24f);
                if (mainHandle.Contains(e.mousePosition))
                {
                    resizingWindowId = 0;
                    // Reset so the first drag event of each new resize logs once.
                    resizeDragLogged = false;
                    GUIUtility.hotControl = GUIUtility.GetControlID(FocusType.Passive);
                    e.Use();
                    REPOLevelEditorPlugin.Log.LogInfo($"Resize drag start: main window at {e.mousePosition}, rect {windowRect}");
                }
                else if (saveHandle.Contains(e.mousePosition))
                {
                    resizingWindowId = 1;
                    resizeDragLogged = false;
                    GUIUtility.hotControl = GUIUtility.GetControlID(FocusType.Passive);
                    e.Use();
                    REPOLevelEditorPlugin.Log.LogInfo($"Resize drag start: save window at {e.mousePosition}, rect {saveRect}");
                }
            }
            else if (resizingWindowId >= 0)
            {
                // Once a resize has started, only drag and release events matter, and a MouseUp
                // anywhere on screen ends it.
                if (e.type == EventType.MouseDrag)
                {
                    if (!resizeDragLogged)
                    {
                        resizeDragLogged = true;
                        REPOLevelEditorPlugin.Log.LogInfo($"Resize drag engaged, delta {e.delta}");
                    }
                    // Id 0 resizes the main window; any other non-negative id resizes saveRect.
                    // Both are clamped to 200 × 120 as in DrawResizeHandle.
                    if (resizingWindowId == 0)
                    {
                        windowRect.width = Mathf.Max(200f, windowRect.width + e.delta.x);
                        windowRect.height = Mathf.Max(120f, windowRect.height + e.delta.y);
                    }
                    else
                    {
                        saveRect.width = Mathf.Max(200f, saveRect.width + e.delta.x);
                        saveRect.height = Mathf.Max(120f, saveRect.height + e.delta.y);
                    }
                    // Consuming the drag keeps the window under the pointer from treating the same
                    // motion as a move.
                    e.Use();
                }
                else if (e.type == EventType.MouseUp)
                {
                    resizingWindowId = -1;
                    GUIUtility.hotControl = 0;
                }
            }
        }

        // input field for floats, with parse errors returning the current value 
        private float FloatField(string label, float value)
        {
            // The text is rebuilt from value on every pass with two decimals, so 3.14159 shows as
            // 3.14; the field keeps no text of its own between passes.
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, styleFieldLabel, GUILayout.Width(44f));
            string str = GUILayout.TextField(value.ToString("F2"), styleField, GUILayout.Width(84f), GUILayout.Height(22f));
            GUILayout.EndHorizontal();
            GUILayout.Space(3f);
            float result;
            // Parsing uses the current culture, like the ToString above. Untouched text, and input
            // that does not parse, such as an empty string, a lone minus or letters, return value
            // unchanged, so showing a value never rounds it.
            return str != value.ToString("F2") && float.TryParse(str, out result) ? result : value;
        }

        // segmented tabs in a horizontal layout 
        private int Segmented(int current, string[] labels, float height)
        {
            // Returns current unless a tab was clicked during this pass; GUILayout.Button is true
            // only on the click event. If current is outside the labels, no tab is highlighted.
            int result = current;
            GUILayout.BeginHorizontal();
            for (int i = 0; i < labels.Length; i++)
            {
                var st = (i == current) ? styleTabActive : styleTab;
                if (GUILayout.Button(labels[i], st, GUILayout.ExpandWidth(true), GUILayout.Height(height))) result = i;
            }
            GUILayout.EndHorizontal();
            return result;
        }

        //segmented tabs in a grid layout
        private int SegmentedGrid(int current, string[] labels, int columns, float height)
        {
            // Lays out rows of up to columns buttons: 5 labels in 2 columns give rows 0–1, 2–3 and
            // 4, and the last lone button stretches across the row. columns must be at least 1, or
            // row never advances.
            int result = current;
            for (int row = 0; row < labels.Length; row += columns)
            {
                GUILayout.BeginHorizontal();
                for (int i = row; i < Mathf.Min(row + columns, labels.Length); i++)
                {
                    var st = (i == current) ? styleTabActive : styleTab;
                    if (GUILayout.Button(labels[i], st, GUILayout.ExpandWidth(true), GUILayout.Height(height))) result = i;
                }
                GUILayout.EndHorizontal();
            }
            return result;
        }

        // pill titlebars
        private void SectionHeader(string text)
        {
            // The fixed 22-pixel height and 5-pixel gap give every section header the same
            // vertical footprint.
            GUILayout.Box(text, styleSection, GUILayout.ExpandWidth(true), GUILayout.Height(22f));
            GUILayout.Space(5f);
        }

        // shortcut key row
        private void ShortcutRow(string key, string desc)
        {
            GUILayout.BeginHorizontal();
            // The chip's fixed 108-pixel width lines the descriptions up in one column across
            // rows.
            GUILayout.Box(key, styleKeyChip, GUILayout.Width(108f), GUILayout.Height(20f));
            GUILayout.Space(6f);
            GUILayout.Label(desc, styleLabel);
            GUILayout.EndHorizontal();
            GUILayout.Space(3f);
        }

        // match the file status string to a color
        private GUIStyle StatusStyleFor(string s)
        {
            // A null or empty status is drawn dim.
            if (string.IsNullOrEmpty(s)) return styleLabelDim;
            string l = s.ToLowerInvariant();
            // Matching is case-insensitive. Error words are looked for anywhere and before the
            // success prefixes, so "Saved, 2 prefabs missing" shows as an error while "Loaded 12
            // objects" shows as success.
            if (l.Contains("fail") || l.Contains("not found") || l.Contains("missing") || l.Contains("error")) return styleStatusErr;
            if (l.StartsWith("saved") || l.StartsWith("loaded") || l.StartsWith("level ready") || l.StartsWith("selected")) return styleStatusOk;
            // Anything matching neither list uses the neutral status colour.
            return styleStatus;
        }
    }
}
