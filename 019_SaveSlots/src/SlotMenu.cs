/*
 * Builds and drives the lobby's save-slot browser on top of a game SimpleDialogBox. Open creates
 * the dialog. Build clones the dialog's header, description and button prefab into ten fixed rows
 * plus a pager, and Refresh rewrites every row from SlotStore for the current page whenever state
 * changes. Row buttons route to the On* handlers, which share static confirm indices, a session
 * clipboard and the status string; Copy, Paste, New Run and Delete always end by calling Refresh,
 * and Load calls it only when loading fails. FitToScreen is attached after building and keeps the
 * window scaled and inside the canvas every frame, while Close destroys the UI and nulls the
 * widget references that IsOpen and Refresh check first.
 */
using System;
using System.Collections.Generic;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SaveSlots
{
    /// <summary>
    /// The "Save Slots" window opened from the lobby: a dialog over a dimmed backdrop
    /// with the result of the last action (only once there is something to report),
    /// ten rows to a page (number, portrait, then the run's stage / survivor / kind,
    /// time, difficulty, mode, saved-at and mod-list status, then Load | New Run |
    /// Copy | Paste | Delete) and a page switcher above the Close button.
    /// </summary>
    internal static class SlotMenu
    {
        /// <summary>Keeps the window on screen. Attach centres the window's mover
        /// vertically once; every frame after that the panel is scaled down to fit the
        /// canvas and the mover shifted back inside the canvas's margins.</summary>
        private class FitToScreen : MonoBehaviour
        {
            /// The window's ancestor chain is logged once, as an install aid.
            private static bool hierarchyLogged;

            /// <summary>
            /// Walks from the header label's parent up to, but not including, the root canvas,
            /// collecting RectTransforms, so chain[0] is nearest the header and the last entry is
            /// nearest the canvas. Any exception is only logged as a warning, and the window is
            /// then left unfitted.
            /// </summary>
            internal static void Attach(SimpleDialogBox box, TextMeshProUGUI headerLabel)
            {
                try
                {
                    var canvas = headerLabel.canvas;
                    var root = canvas ? canvas.rootCanvas.transform : null;
                    var chain = new List<RectTransform>();
                    for (var transform = headerLabel.transform.parent; transform && transform != root;
                         transform = transform.parent)
                    {
                        if (transform is RectTransform rect) chain.Add(rect);
                    }
                    // With nothing between the header and the canvas, no component is added and
                    // the window is never refitted.
                    if (chain.Count == 0) return;

                    RectTransform panel = null;
                    // Scanned from the canvas end, so the window is the outermost ancestor whose
                    // ContentSizeFitter controls its height, the rect whose size follows its
                    // content.
                    for (var i = chain.Count - 1; i >= 0; i--)
                    {
                        var fitter = chain[i].GetComponent<ContentSizeFitter>();
                        if (fitter && fitter.verticalFit != ContentSizeFitter.FitMode.Unconstrained)
                        {
                            panel = chain[i];
                            break;
                        }
                    }
                    // Without such a fitter, the dialog's own rect is used, or failing that the
                    // outermost ancestor in the chain.
                    if (!panel) panel = box.transform as RectTransform ?? chain[chain.Count - 1];

                    var mover = panel;
                    // The mover climbs past parents that carry a LayoutGroup, since a layout group
                    // positions its children and would undo a shift of the panel. It stops at the
                    // first parent without one, at a parent that isn't a RectTransform, or just
                    // below the root canvas.
                    while (mover.parent && mover.parent != root)
                    {
                        if (!mover.parent.GetComponent<LayoutGroup>()) break;
                        if (mover.parent is not RectTransform parentRect) break;
                        mover = parentRect;
                    }
                    // Only a mover with equal y anchors (no vertical stretch) is re-anchored:
                    // anchors and pivot y of 0.5 plus an anchored y of 0 put its centre on its
                    // parent's centre. A vertically stretched mover is left as it is.
                    if (mover.anchorMin.y == mover.anchorMax.y)
                    {
                        var anchorMin = mover.anchorMin;
                        var anchorMax = mover.anchorMax;
                        var pivot = mover.pivot;
                        anchorMin.y = 0.5f;
                        anchorMax.y = 0.5f;
                        pivot.y = 0.5f;
                        mover.anchorMin = anchorMin;
                        mover.anchorMax = anchorMax;
                        mover.pivot = pivot;
                        mover.anchoredPosition = new Vector2(mover.anchoredPosition.x, 0f);
                    }

                    // The component lives on the dialog's object, so it goes away with the dialog.
                    // LateUpdate returns early until both panel and mover are set.
                    var fitToScreen = box.gameObject.AddComponent<FitToScreen>();
                    fitToScreen.panel = panel;
                    fitToScreen.mover = mover;
                    // The static flag limits the layout report to the first Attach of the game
                    // session, however often the window is opened.
                    if (hierarchyLogged) return;
                    hierarchyLogged = true;
                    var report = new System.Text.StringBuilder("Save Slots window layout (header up to the canvas):");
                    foreach (var ancestor in chain)
                    {
                        report.Append("\n  ").Append(ancestor.name)
                            .Append(ancestor == panel ? " [window]" : "")
                            .Append(ancestor == mover ? " [moved]" : "")
                            .Append("  anchors ").Append(ancestor.anchorMin).Append('-').Append(ancestor.anchorMax)
                            .Append(" pivot ").Append(ancestor.pivot)
                            .Append(" size ").Append(ancestor.sizeDelta)
                            .Append(" pos ").Append(ancestor.anchoredPosition).Append("  ")
                            .Append(string.Join(", ", System.Linq.Enumerable.Select(
                                ancestor.GetComponents<Component>(), c => c == null ? "?" : c.GetType().Name)));
                    }
                    SaveSlotsPlugin.Log.LogInfo(report.ToString());
                }
                catch (Exception exception)
                {
                    SaveSlotsPlugin.Log.LogWarning("Save Slots window fit: " + exception.Message);
                }
            }

            /// <summary>
            /// Reused buffer for GetWorldCorners, so LateUpdate allocates nothing per frame.
            /// </summary>
            private readonly Vector3[] corners = new Vector3[4];
            private RectTransform panel;
            private RectTransform mover;

            /// <summary>
            /// Works in two phases across frames. While the needed scale differs from the current
            /// one, it only rescales and returns; once the scale has settled, it nudges the mover
            /// back inside the margins. All measurements are in the root canvas's local units.
            /// </summary>
            private void LateUpdate()
            {
                try
                {
                    if (!panel || !mover) return;
                    var canvas = panel.GetComponentInParent<Canvas>();
                    var canvasRect = canvas ? canvas.rootCanvas.transform as RectTransform : null;
                    if (!canvasRect) return;
                    var bounds = canvasRect.rect;
                    panel.GetWorldCorners(corners);
                    // Corner 0 is bottom-left and corner 2 is top-right; converting them into
                    // canvas space gives the panel's on-screen extent, including its current
                    // scale.
                    var min = canvasRect.InverseTransformPoint(corners[0]);
                    var max = canvasRect.InverseTransformPoint(corners[2]);
                    var scale = Mathf.Max(panel.localScale.y, 0.01f); // corners always follow the panel's own scale
                    // Dividing by the scale recovers the unscaled size, so fit is worked out from
                    // the natural size each frame. Example: a panel 1200 units tall on a 1080-unit
                    // canvas gives fit = 1080 * 0.96 / 1200 = 0.864. Next frame it measures 1036.8
                    // / 0.864 = 1200 again, fit matches within 0.001, and the shift step runs.
                    var heightNow = (max.y - min.y) / scale;
                    var widthNow = (max.x - min.x) / scale;
                    // A collapsed or not yet laid-out panel (1 unit or less) is skipped, which
                    // also avoids dividing by a near-zero size.
                    if (heightNow <= 1f || widthNow <= 1f) return;
                    // Capped at 1, so the window is only ever shrunk, leaving 4% of the canvas
                    // height and 2% of its width free.
                    var fit = Mathf.Min(1f, bounds.height * 0.96f / heightNow, bounds.width * 0.98f / widthNow);
                    if (Mathf.Abs(fit - panel.localScale.x) > 0.001f)
                    {
                        panel.localScale = new Vector3(fit, fit, 1f);
                        return; // next frame's read is the scaled rect
                    }
                    // Margins are 2% of the canvas height at top and bottom and 1% of its width at
                    // the sides. One edge per axis is corrected, with the top and right edges
                    // checked first.
                    var margin = bounds.height * 0.02f;
                    var sideMargin = bounds.width * 0.01f;
                    var shift = Vector2.zero;
                    if (max.y > bounds.yMax - margin) shift.y = bounds.yMax - margin - max.y;
                    else if (min.y < bounds.yMin + margin) shift.y = bounds.yMin + margin - min.y;
                    if (max.x > bounds.xMax - sideMargin) shift.x = bounds.xMax - sideMargin - max.x;
                    else if (min.x < bounds.xMin + sideMargin) shift.x = bounds.xMin + sideMargin - min.x;
                    // Shifts under half a unit (squared length 0.25) are ignored so the window
                    // doesn't jitter. The canvas-space shift is turned into a world vector before
                    // it moves the mover.
                    if (shift.sqrMagnitude > 0.25f)
                    {
                        mover.position += canvasRect.TransformVector(new Vector3(shift.x, shift.y, 0f));
                    }
                }
                catch
                {
                    // Decorative: never worth an exception a frame.
                }
            }
        }

        /// <summary>Bytes of the last copied slot; kept for the game session.</summary>
        private static byte[] clipboard;
        /// <summary>
        /// Slot index the clipboard came from, -1 until the first copy; used only in messages and
        /// to label that row's Copy button.
        /// </summary>
        private static int clipboardFrom = -1;
        /// <summary>Index (0-99) armed by the first Paste click: the second one on the
        /// same slot overwrites it with the clipboard, any other click disarms.</summary>
        private static int confirmPaste = -1;

        /// <summary>
        /// Widgets of one of the ten rows. Refresh rewrites slot for each page, and the button
        /// listeners read it at click time, so a row acts on whichever slot it currently shows.
        /// </summary>
        private class Row
        {
            public int slot;
            public TextMeshProUGUI number;
            public Image background;
            public TextMeshProUGUI title;
            public TextMeshProUGUI detail;
            public TextMeshProUGUI extra;
            public RawImage portrait;
            public MPButton load;
            public MPButton newRun;
            public MPButton delete;
            public MPButton copy;
            public MPButton paste;
            public TextMeshProUGUI newRunLabel;
            public TextMeshProUGUI deleteLabel;
            public TextMeshProUGUI copyLabel;
            public TextMeshProUGUI pasteLabel;
        }

        /// <summary>
        /// Row tints: translucent black normally, translucent blue for the slot chosen for the next
        /// new run.
        /// </summary>
        private static readonly Color RowColor = new Color(0f, 0f, 0f, 0.35f);
        private static readonly Color RowSelectedColor = new Color(0.32f, 0.5f, 0.85f, 0.35f);

        /// <summary>
        /// The current dialog and its root object; both are null while the window is closed.
        /// </summary>
        private static SimpleDialogBox box;
        private static GameObject root;
        private static Row[] rows;
        /// <summary>Slots shown per page. There are 100 slots (0-99).</summary>
        internal const int PerPage = 10;
        /// <summary>
        /// Zero-based page. It is static and Close doesn't reset it, so reopening returns to the
        /// last page viewed.
        /// </summary>
        private static int page;
        private static MPButton prevPage;
        private static MPButton nextPage;
        private static TextMeshProUGUI pageLabel;
        private static TextMeshProUGUI statusLabel;
        /// <summary>Index (0-99) armed by the first Delete click; the second confirms.</summary>
        private static int confirmDelete = -1;
        /// <summary>Index (0-99) armed by the first New Run click on an occupied
        /// slot; the second makes it the next new run's slot, any other click disarms.</summary>
        private static int confirmOverwrite = -1;
        /// <summary>Fixed width of the text column, so empty and filled rows keep the
        /// same layout and the buttons line up.</summary>
        private const float InfoWidth = 600f;
        /// <summary>Width of the whole list panel.</summary>
        private const float ListWidth = 1380f;

        /// <summary>Result of the last action, shown above the list while not empty.</summary>
        internal static string status;

        /// <summary>
        /// Ten pages, reusing PerPage; at ten slots a page they cover exactly slots 0-99.
        /// </summary>
        private static int PageCount => PerPage;

        /// <summary>
        /// True while the dialog's root GameObject exists; Unity's object truth test also makes it
        /// false once the root has been destroyed.
        /// </summary>
        internal static bool IsOpen => root;

        /// <summary>
        /// Opens the window, or only refreshes it if it is already open. On any exception while
        /// building, the error is logged and Close removes the partial dialog.
        /// </summary>
        internal static void Open()
        {
            if (!PreGameController.instance || Run.instance)
            {
                return; // only in the lobby, not during a run
            }
            if (IsOpen)
            {
                Refresh();
                return;
            }
            try
            {
                box = SimpleDialogBox.Create();
                root = box.rootObject;
                // For the host, the opening status is the result of ImportProperSaveFile; other
                // players see a fixed notice, and Refresh disables every button for them. Any
                // status set through ShowStatus while the window was closed is replaced here.
                status = SaveSlotsPlugin.IsLobbyHost() ? SaveSlotsPlugin.ImportProperSaveFile() : "Only the host can load or choose save slots.";
                // Confirmations left from an earlier opening are dropped, so no button opens with
                // a stale prompt.
                confirmDelete = -1;
                confirmOverwrite = -1;
                confirmPaste = -1;
                Build();
                Refresh();
            }
            catch (Exception exception)
            {
                SaveSlotsPlugin.Log.LogError("Save Slots window: " + exception);
                Close();
            }
        }

        /// <summary>
        /// Destroys the dialog and nulls every widget reference, so IsOpen turns false and later
        /// Refresh or RefreshStatus calls do nothing. The clipboard, page and confirm indices are
        /// kept.
        /// </summary>
        internal static void Close()
        {
            if (root) UnityEngine.Object.Destroy(root);
            root = null;
            box = null;
            rows = null;
            statusLabel = null;
            prevPage = null;
            nextPage = null;
            pageLabel = null;
            SaveSlotsPlugin.RefreshLobbyTooltip();
        }

        /// <summary>
        /// Stores the text for display; the label is updated at once only while the window is open.
        /// </summary>
        internal static void ShowStatus(string text)
        {
            status = text;
            if (IsOpen) RefreshStatus();
        }

        /// <summary>
        /// Builds all widgets once per opening by cloning the dialog's own header label,
        /// description label and button prefab, so they take the game's fonts and styling. The list
        /// takes the description label's place, the rows and pager go into the list, and the shade
        /// is added last and moved behind everything under root.
        /// </summary>
        private static void Build()
        {
            var headerLabel = box.headerLabel;
            var descriptionLabel = box.descriptionLabel;
            box.headerToken = new SimpleDialogBox.TokenParamsPair("Save Slots");

            // The dialog's description text doubles as the last-action line, hidden
            // while empty; its parent is the window's vertical stack.
            statusLabel = descriptionLabel;
            statusLabel.text = string.Empty;
            var column = statusLabel.transform.parent;

            // The save list goes just above the description text: its own vertical
            // stack, with every element inside claiming a fixed height.
            var listObject = new GameObject("SaveSlotsList", typeof(RectTransform));
            listObject.transform.SetParent(column, false);
            // Taking the description's sibling index puts the list at that position and moves the
            // description text one place later among the column's children.
            listObject.transform.SetSiblingIndex(statusLabel.transform.GetSiblingIndex());
            var list = listObject.AddComponent<VerticalLayoutGroup>();
            list.spacing = 6f;
            list.childControlWidth = true;
            list.childControlHeight = true;
            list.childForceExpandWidth = true;
            list.childForceExpandHeight = false;
            // The list's width is pinned to ListWidth as both its minimum and preferred width,
            // with no flexible share.
            var listWidth = listObject.AddComponent<LayoutElement>();
            listWidth.preferredWidth = ListWidth;
            listWidth.minWidth = ListWidth;
            listWidth.flexibleWidth = 0f;
            // When the column has no LayoutGroup, the list is centred on its parent and a
            // ContentSizeFitter sets its height from the preferred heights of its children.
            if (!column.GetComponent<LayoutGroup>())
            {
                // No vertical layout above it: its height comes from its own rows.
                var fitter = listObject.AddComponent<ContentSizeFitter>();
                fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
                var listRect = (RectTransform)listObject.transform;
                listRect.anchorMin = new Vector2(0.5f, 0.5f);
                listRect.anchorMax = new Vector2(0.5f, 0.5f);
                listRect.pivot = new Vector2(0.5f, 0.5f);
                listRect.sizeDelta = new Vector2(ListWidth, InfoWidth);
            }

            // Always ten rows (PerPage, capped at the 100 slots); paging reuses them instead of
            // building more.
            rows = new Row[Math.Min(PerPage, 100)];
            for (var i = 0; i < rows.Length; i++)
            {
                rows[i] = BuildRow(listObject.transform, i, headerLabel, descriptionLabel);
            }

            BuildPager(listObject.transform, descriptionLabel);
            box.AddCancelButton("Close");
            FitToScreen.Attach(box, headerLabel);
            Shade();
        }

        /// <summary>
        /// Builds one row card: a horizontal strip of fixed 88-unit height holding the number, a
        /// 70-unit portrait, a three-line text column and five fixed-width buttons, left to right
        /// in creation order. The card's Image also serves as the row's visibility switch in
        /// Refresh.
        /// </summary>
        private static Row BuildRow(Transform parent, int index, TextMeshProUGUI headerLabel,
            TextMeshProUGUI descriptionLabel)
        {
            var row = new Row();
            var card = new GameObject("Slot" + (index + 1), typeof(RectTransform));
            card.transform.SetParent(parent, false);
            row.background = card.AddComponent<Image>();
            row.background.color = RowColor;
            // The background ignores raycasts so it doesn't swallow clicks meant for the buttons.
            row.background.raycastTarget = false;

            var layout = card.AddComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset(12, 12, 4, 4);
            layout.spacing = 10f;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            var fixedSize = card.AddComponent<LayoutElement>();
            fixedSize.preferredHeight = 88f;
            fixedSize.minHeight = 88f;

            // The number stands on its own at the row's left.
            var number = CloneLabel(headerLabel, card.transform, 56f, 0f, 60f);
            number.text = (index + 1).ToString();
            number.alignment = TextAlignmentOptions.Center;
            // The starting slot for page 0; Refresh overwrites it.
            row.slot = index;
            row.number = number;

            // Survivor portrait between the number and the text lines, a fixed square.
            var portraitObject = new GameObject("Portrait", typeof(RectTransform));
            portraitObject.transform.SetParent(card.transform, false);
            row.portrait = portraitObject.AddComponent<RawImage>();
            row.portrait.raycastTarget = false;
            var portraitSize = portraitObject.AddComponent<LayoutElement>();
            portraitSize.minWidth = 70f;
            portraitSize.preferredWidth = 70f;
            portraitSize.minHeight = 70f;
            portraitSize.preferredHeight = 70f;
            portraitSize.flexibleWidth = 0f;

            var info = new GameObject("Info", typeof(RectTransform));
            info.transform.SetParent(card.transform, false);
            var stack = info.AddComponent<VerticalLayoutGroup>();
            stack.spacing = 2f;
            stack.childAlignment = TextAnchor.MiddleLeft;
            stack.childControlWidth = true;
            stack.childControlHeight = true;
            stack.childForceExpandWidth = true;
            stack.childForceExpandHeight = false;
            // A fixed minimum width, so the buttons line up down the page.
            var infoSize = info.AddComponent<LayoutElement>();
            infoSize.minWidth = InfoWidth;
            infoSize.preferredWidth = InfoWidth;
            // A flexibleWidth of 1 lets the text column take any spare width in the card beyond
            // its 600-unit minimum.
            infoSize.flexibleWidth = 1f;
            // Room for the three text lines.
            infoSize.minHeight = 80f;
            infoSize.preferredHeight = 80f;

            // Width -1 with flexibleWidth 1 leaves the width to the column. The heights 32 + 24 +
            // 20 plus two 2-unit gaps total 80, the column's height.
            row.title = CloneLabel(descriptionLabel, info.transform, -1f, 1f, 32f);
            row.detail = CloneLabel(descriptionLabel, info.transform, -1f, 1f, 24f);
            row.extra = CloneLabel(descriptionLabel, info.transform, -1f, 1f, 20f);
            row.title.fontSize = 24f;
            row.detail.fontSize = 19f;
            row.extra.fontSize = 16f;

            row.load = CloneButton(card.transform, "Load", 90f, out _);
            // Each listener captures the row, not the index, so it reads row.slot when clicked.
            row.load.onClick.AddListener(() => OnLoad(row.slot));
            row.newRun = CloneButton(card.transform, "New Run", 150f, out row.newRunLabel);
            row.newRun.onClick.AddListener(() => OnNewRun(row.slot));
            row.copy = CloneButton(card.transform, "Copy", 90f, out row.copyLabel);
            row.copy.onClick.AddListener(() => OnCopy(row.slot));
            row.paste = CloneButton(card.transform, "Paste", 110f, out row.pasteLabel);
            row.paste.onClick.AddListener(() => OnPaste(row.slot));
            row.delete = CloneButton(card.transform, "Delete", 100f, out row.deleteLabel);
            row.delete.onClick.AddListener(() => OnDelete(row.slot));

            return row;
        }

        /// <summary>
        /// A horizontal strip inside the list, below the rows: the '&lt;' button, the page label,
        /// then the '&gt;' button.
        /// </summary>
        private static void BuildPager(Transform parent, TextMeshProUGUI descriptionLabel)
        {
            var pager = new GameObject("SaveSlotsPager", typeof(RectTransform));
            pager.transform.SetParent(parent, false);
            var layout = pager.AddComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset(0, 0, 4, 0);
            layout.spacing = 16f;
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = false;

            var fixedHeight = pager.AddComponent<LayoutElement>();
            fixedHeight.preferredHeight = 52f;
            fixedHeight.minHeight = 52f;

            prevPage = CloneButton(pager.transform, "<", 90f, out var prevText);
            // Rich text is off for these captions so the single angle bracket is shown as text.
            if (prevText) prevText.richText = false; // "<" would read as a tag opener
            prevPage.onClick.AddListener(() => TurnPage(-1));

            pageLabel = CloneLabel(descriptionLabel, pager.transform, 320f, 0f, 48f);
            pageLabel.alignment = TextAlignmentOptions.Center;
            pageLabel.fontSize = 20f;

            nextPage = CloneButton(pager.transform, ">", 90f, out var nextText);
            if (nextText) nextText.richText = false; // ">" too
            nextPage.onClick.AddListener(() => TurnPage(1));
        }

        /// <summary>
        /// Example: page 0 with delta -1 gives ((-1 % 10) + 10) % 10 = 9, and page 9 with delta 1
        /// gives 0. The added PageCount turns C#'s negative remainder non-negative.
        /// </summary>
        private static void TurnPage(int delta)
        {
            page = ((page + delta) % PageCount + PageCount) % PageCount; // wraps both ways
            Refresh();
        }

        /// <summary>
        /// Copies a label into parent as a single-line text sized by the layout. A width above 0
        /// fixes the minimum and preferred width; a width of -1 sets both to -1, which a
        /// LayoutElement treats as unset, leaving the width to flexibleWidth. The height is fixed
        /// at height.
        /// </summary>
        private static TextMeshProUGUI CloneLabel(TextMeshProUGUI source, Transform parent,
            float width, float flexibleWidth, float height)
        {
            var copy = UnityEngine.Object.Instantiate(source.gameObject, parent);
            copy.name = "Label";
            copy.SetActive(true);
            foreach (var controller in copy.GetComponents<LanguageTextMeshController>())
            {
                UnityEngine.Object.DestroyImmediate(controller);
            }

            // A ContentSizeFitter on a layout child would size the rect itself and fight the
            // parent layout; removing it lets the LayoutElement below decide the size.
            var fitter = copy.GetComponent<ContentSizeFitter>();
            if (fitter) UnityEngine.Object.DestroyImmediate(fitter);
            var layout = copy.GetComponent<LayoutElement>() ?? copy.AddComponent<LayoutElement>();
            layout.ignoreLayout = false;
            layout.minWidth = width > 0f ? width : -1f;
            layout.preferredWidth = width;
            layout.flexibleWidth = flexibleWidth;
            layout.minHeight = height;
            layout.preferredHeight = height;
            layout.flexibleHeight = 0f;

            var text = copy.GetComponent<TextMeshProUGUI>();
            text.richText = true; // the color tags in the row texts rely on it
            text.enableAutoSizing = false;
            // Single line with no wrapping; text longer than the column ends in an ellipsis
            // instead of growing the row.
            text.enableWordWrapping = false;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.margin = Vector4.zero;
            text.alignment = TextAlignmentOptions.MidlineLeft;
            text.text = string.Empty;
            return text;
        }

        /// <summary>
        /// Clones the dialog's button prefab with a fixed width and a 48-unit height, and sets its
        /// caption. label is the first TextMeshProUGUI among the button's children, or null if
        /// there is none, which is why callers check it.
        /// </summary>
        private static MPButton CloneButton(Transform parent, string text, float width, out TextMeshProUGUI label)
        {
            var copy = UnityEngine.Object.Instantiate(box.buttonPrefab, parent);
            copy.name = "Button";
            copy.SetActive(true);
            foreach (var controller in copy.GetComponentsInChildren<LanguageTextMeshController>(true))
            {
                UnityEngine.Object.DestroyImmediate(controller);
            }

            var button = copy.GetComponent<MPButton>();
            // Dialog buttons carry an onClick listener baked into the prefab; fresh,
            // empty listeners per row instead.
            button.onClick = new Button.ButtonClickedEvent();
            label = copy.GetComponentInChildren<TextMeshProUGUI>();
            if (label) label.text = text;

            var layout = copy.GetComponent<LayoutElement>() ?? copy.AddComponent<LayoutElement>();
            layout.minWidth = width;
            layout.preferredWidth = width;
            layout.flexibleWidth = 0f;
            layout.minHeight = 48f;
            layout.preferredHeight = 48f;
            return button;
        }

        /// <summary>
        /// Copies the slot's raw bytes into the session clipboard and clears every pending prompt.
        /// A null read leaves any earlier clipboard and its source index as they were.
        /// </summary>
        private static void OnCopy(int slot)
        {
            confirmDelete = -1;
            confirmOverwrite = -1;
            confirmPaste = -1;
            var bytes = SlotStore.ReadBytes(slot);
            if (bytes == null)
            {
                status = "Slot " + (slot + 1) + " couldn't be copied.";
            }
            else
            {
                clipboard = bytes;
                clipboardFrom = slot;
                status = "Copied slot " + (slot + 1) + ". Press Paste on the slot to copy it into.";
            }
            Refresh();
        }

        /// <summary>
        /// Pasting into an empty slot writes at once; an occupied slot takes two clicks on the same
        /// row. confirmPaste isn't cleared first, because the second click is recognised by
        /// comparing it with the slot.
        /// </summary>
        private static void OnPaste(int slot)
        {
            confirmDelete = -1;
            confirmOverwrite = -1;
            if (clipboard == null)
            {
                status = "Nothing copied yet: press Copy on a slot first.";
            }
            else if (SlotStore.Exists(slot) && confirmPaste != slot)
            {
                confirmPaste = slot;
                status = "Slot " + (slot + 1) + " isn't empty: press Paste again to overwrite it with the copy of slot "
                         + (clipboardFrom + 1) + ".";
            }
            else
            {
                confirmPaste = -1;
                if (SlotStore.WriteBytes(slot, clipboard))
                {
                    status = "Pasted the copy of slot " + (clipboardFrom + 1) + " into slot " + (slot + 1) + ".";
                    // A slot chosen for the next new run stops being the chosen slot once
                    // something is pasted into it.
                    if (SaveSlotsPlugin.nextNewRunSlot == slot) SaveSlotsPlugin.nextNewRunSlot = -1;
                }
                else
                {
                    status = "Pasting into slot " + (slot + 1) + " failed (see the log).";
                }
            }
            Refresh();
        }

        /// <summary>
        /// Clears every prompt and the status, then hands off to SaveSlotsPlugin.LoadSlot; the
        /// window is refreshed here only when that returns false.
        /// </summary>
        private static void OnLoad(int slot)
        {
            confirmDelete = -1;
            confirmOverwrite = -1;
            confirmPaste = -1;
            status = null;
            if (!SaveSlotsPlugin.LoadSlot(slot)) Refresh(); // failed loads describe themselves
        }

        /// <summary>
        /// Marks slot as the one the next new run is saved to. An occupied slot needs a second
        /// click unless it is already the chosen slot, while an empty one is chosen on the first
        /// click. Only one slot is chosen at a time, since nextNewRunSlot holds a single index.
        /// </summary>
        private static void OnNewRun(int slot)
        {
            confirmDelete = -1;
            confirmPaste = -1;
            status = null;
            if (SlotStore.Exists(slot) && confirmOverwrite != slot && SaveSlotsPlugin.nextNewRunSlot != slot)
            {
                // The first click on an occupied slot asks before the next run overwrites it.
                confirmOverwrite = slot;
                Refresh();
                return;
            }
            confirmOverwrite = -1;
            SaveSlotsPlugin.nextNewRunSlot = slot;
            Refresh();
        }

        /// <summary>
        /// The first click arms the slot. A second click on the same slot deletes it through
        /// SlotStore and, if it was the active slot, clears activeSlot. Clicking another row's
        /// Delete moves the arm to that row.
        /// </summary>
        private static void OnDelete(int slot)
        {
            confirmOverwrite = -1;
            confirmPaste = -1;
            status = null;
            if (confirmDelete != slot)
            {
                confirmDelete = slot;
            }
            else
            {
                confirmDelete = -1;
                SlotStore.Delete(slot);
                if (SaveSlotsPlugin.activeSlot == slot) SaveSlotsPlugin.activeSlot = -1;
            }
            Refresh();
        }

        /// <summary>
        /// Rewrites all ten rows for the current page from SlotStore, then the pager, the status
        /// line and the lobby tooltip. It is called after every state change and does nothing while
        /// the window is closed.
        /// </summary>
        internal static void Refresh()
        {
            if (!IsOpen || rows == null) return;
            var host = SaveSlotsPlugin.IsLobbyHost();
            page = Mathf.Clamp(page, 0, PageCount - 1);
            for (var i = 0; i < rows.Length; i++)
            {
                var row = rows[i];
                // Example: page 3, row 4 shows slot 34, numbered 35 on screen. A row would be
                // hidden only for a slot of 100 or more.
                var slot = page * PerPage + i;
                row.slot = slot;
                var visible = slot < 100;
                row.background.gameObject.SetActive(visible);
                if (!visible) continue;
                if (row.number) row.number.text = (slot + 1).ToString();

                // Three states: a readable save (occupied), an unreadable one with an error text,
                // or empty (no info, or info with no save and no error).
                var info = SlotStore.Read(slot, false);
                var occupied = info != null && info.exists;
                Texture portrait = null;
                if (occupied)
                {
                    // Column widths come from the layout; every line starts at the left.
                    row.title.text = Title(info);
                    row.detail.text = Detail(info);
                    row.extra.text = Extra(info);
                    portrait = Portrait(info);
                }
                else if (info != null && info.error != null)
                {
                    row.title.text = "<color=#ff8a80>Unreadable</color>";
                    row.detail.text = info.error;
                    row.extra.text = string.Empty;
                }
                else
                {
                    row.title.text = "<color=#7f8590>Empty</color>";
                    row.detail.text = string.Empty;
                    row.extra.text = string.Empty;
                }

                row.portrait.texture = portrait;
                // Without a portrait, the empty image stays faint (6% alpha) as a placeholder
                // square.
                row.portrait.color = portrait ? Color.white : new Color(1f, 1f, 1f, 0.06f);

                // Non-hosts get every button disabled. For the host, Load, Copy and Delete also
                // need a save, New Run works on any slot, and Paste needs only a clipboard.
                row.load.interactable = host && occupied;
                row.newRun.interactable = host;
                row.delete.interactable = host && occupied;
                row.copy.interactable = host && occupied;
                row.paste.interactable = host && clipboard != null;
                if (row.pasteLabel)
                {
                    row.pasteLabel.text = confirmPaste == slot ? "Overwrite?" : "Paste";
                }
                if (row.copyLabel)
                {
                    // 'Copied' marks the row the clipboard came from.
                    row.copyLabel.text = clipboard != null && clipboardFrom == slot ? "Copied" : "Copy";
                }

                if (row.newRunLabel)
                {
                    // A pending overwrite prompt outranks the 'Next new run' marker.
                    row.newRunLabel.text = confirmOverwrite == slot ? "Overwrite it?"
                                           : SaveSlotsPlugin.nextNewRunSlot == slot ? "Next new run"
                                           : "New Run";
                }
                if (row.deleteLabel)
                {
                    row.deleteLabel.text = confirmDelete == slot ? "Confirm" : "Delete";
                }
                // The tint follows only the next-new-run choice, not the confirm prompts.
                row.background.color = SaveSlotsPlugin.nextNewRunSlot == slot ? RowSelectedColor : RowColor;
            }

            if (pageLabel)
            {
                // Example: page 2 reads 'Page 3 / 10 · slots 21-30'; last is capped at 100.
                var first = page * PerPage + 1;
                var last = Math.Min((page + 1) * PerPage, 100);
                pageLabel.text = "Page " + (page + 1) + " / " + PageCount
                          + "  <color=#8f949c>·</color>  slots " + first + "-" + last;
            }
            // With ten pages both arrows stay enabled, and paging wraps at either end.
            if (prevPage) prevPage.interactable = PageCount > 1;
            if (nextPage) nextPage.interactable = PageCount > 1;

            RefreshStatus();
            SaveSlotsPlugin.RefreshLobbyTooltip();
        }

        /// <summary>
        /// Shows the status text and hides the label when the text is null or empty.
        /// </summary>
        private static void RefreshStatus()
        {
            if (statusLabel)
            {
                statusLabel.text = status ?? string.Empty;
                statusLabel.gameObject.SetActive(!string.IsNullOrEmpty(status));
            }
        }

        /// <summary>
        /// Rich-text line such as 'Stage 4 · ' followed by the scene label in a lighter grey.
        /// </summary>
        private static string Title(SlotInfo info)
        {
            return "Stage " + info.stage + "  <color=#8f949c>·</color>  <color=#d6d9de>"
                   + info.sceneLabel + "</color>";
        }

        private static string Detail(SlotInfo info)
        {
            // Counts of 1 or fewer read '1 player'. The host survivor's name leads the line when
            // one is stored.
            var players = info.players.Count;
            var roster = players <= 1 ? "1 player" : players + " players";
            return string.IsNullOrEmpty(info.hostSurvivor)
                ? roster
                : info.hostSurvivor + "  <color=#8f949c>·</color>  " + roster;
        }

        /// <summary>
        /// Shows the kind label in gold, then in grey the elapsed time from SlotInfo.Clock, the
        /// difficulty, the mode unless it is empty or 'Classic', and the save time in local time,
        /// e.g. '5 Mar 14:07'. The grey tag spans all of these and is closed after the date.
        /// </summary>
        private static string Extra(SlotInfo info)
        {
            var text = "<color=#f2c66d>" + info.kindLabel + "</color>"
                       + "<color=#9aa3ad>  ·  " + SlotInfo.Clock(info.time) + "  ·  " + info.difficulty;
            if (!string.IsNullOrEmpty(info.mode) && info.mode != "Classic")
            {
                text += "  ·  " + info.mode;
            }
            text += "  ·  " + info.savedUtc.ToLocalTime().ToString("d MMM HH:mm") + "</color>";
            // Flags the save in red when it stored a content hash that differs from ProperSave's
            // current one; a save with no stored hash is never flagged.
            if (!string.IsNullOrEmpty(info.contentHash)
                && info.contentHash != ProperSave.ProperSavePlugin.ContentHash)
            {
                text += "  <color=#ff8a80>mod list changed</color>";
            }
            return text;
        }

        /// <summary>Picks a survivor portrait: the stored host body's, else the one of
        /// the survivor whose localized name matches the stored host survivor name.</summary>
        private static Texture Portrait(SlotInfo info)
        {
            try
            {
                // The stored body name is tried first through BodyCatalog. The survivor name is
                // only a fallback, compared with each survivor's display name in the current
                // language.
                GameObject prefab = string.IsNullOrEmpty(info.hostBody) ? null : BodyCatalog.FindBodyPrefab(info.hostBody);
                if (!prefab && !string.IsNullOrEmpty(info.hostSurvivor))
                {
                    foreach (var survivor in SurvivorCatalog.allSurvivorDefs)
                    {
                        if (survivor && survivor.bodyPrefab
                            && Language.GetString(survivor.displayNameToken) == info.hostSurvivor)
                        {
                            prefab = survivor.bodyPrefab;
                            break;
                        }
                    }
                }
                // Null when neither lookup finds a prefab with a CharacterBody.
                var body = prefab ? prefab.GetComponent<CharacterBody>() : null;
                return body ? body.portraitIcon : null;
            }
            catch
            {
                return null; // names unresolvable right now; plain row for this one
            }
        }

        /// <summary>A dim backdrop stretched over the whole dialog root, behind the
        /// window, catching clicks.</summary>
        private static void Shade()
        {
            // Added as the first child of root so it draws behind the window. It is stretched over
            // root's full rect with zero offsets, and as a raycast target it takes clicks that
            // miss the window.
            var shadeObject = new GameObject("SaveSlotsShade", typeof(RectTransform));
            shadeObject.transform.SetParent(root.transform, false);
            shadeObject.transform.SetAsFirstSibling();
            var stretch = (RectTransform)shadeObject.transform;
            stretch.anchorMin = Vector2.zero;
            stretch.anchorMax = Vector2.one;
            stretch.offsetMin = Vector2.zero;
            stretch.offsetMax = Vector2.zero;
            var shade = shadeObject.AddComponent<Image>();
            shade.color = new Color(0f, 0f, 0f, 0.6f);
            shade.raycastTarget = true;
        }
    }
}
