/*
 * Builds and drives an on-screen editor for an AppearanceDraft, and a small launcher button that
 * stays on screen while the editor is closed. Open borrows templates from the game's own
 * customization UI, builds the whole panel, then connects the draft's Changed callback. From then
 * on, each control writes into the draft. Each draft change re-reads every control through the
 * refresher list and sends the current appearance to OnPreview. Update polls StillValid, Escape
 * and the mouse wheel every frame. Confirm, Cancel or loss of validity tears the UI down through
 * Close before the matching callback runs. The shared _suppress flag stops the code's own slider
 * writes from being read back as user edits.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Cylavia.MeadMakeover
{
    /// <summary>
    /// The Mead Makeover panel. It borrows its look from what is already on screen: the 9-slice
    /// stone panel sprite and the pressable button prefab off the vanilla New Character dialog (found
    /// once at open time), falling back to an uncluttered drawn panel when neither is available.
    /// Sliders are whole-number and always have a visible reset button.
    /// A body-shape preset is just a button that moves every slider to its saved values.
    /// </summary>
    internal sealed class MakeoverPanel : MonoBehaviour
    {
        /// <summary>
        /// Single live instance; Ensure creates it, and nothing in this class sets it back to null.
        /// </summary>
        public static MakeoverPanel Instance { get; private set; }
        /// <summary>
        /// True only while a built panel is showing; the launcher button alone does not count as
        /// open.
        /// </summary>
        public static bool IsOpen => Instance != null && Instance._open;

        /// <summary>
        /// Receives the draft's current appearance on open, after every draft change and on
        /// Reapply.
        /// </summary>
        public Action<AppearanceState> OnPreview;
        public Action OnConfirm;
        public Action OnCancel;
        /// <summary>
        /// Polled every frame while open; returning false closes the panel and fires OnCancel, as
        /// if the player had cancelled.
        /// </summary>
        public Func<bool> StillValid;

        /// <summary>
        /// Draft being edited; set in Open and cleared in Close, so the builders and refreshers
        /// assume it is non-null while the panel exists.
        /// </summary>
        private AppearanceDraft _draft;
        private bool _open;
        private string _title;
        private string _subtitle;

        // Vanilla templates borrowed at open time.
        private Slider _tSlider;
        private Button _tButton;
        private TMP_Text _tText;
        private Sprite _panelSprite;
        private TMP_FontAsset _font;

        private GameObject _canvasGo;
        private GameObject _panel;
        private RectTransform _content;
        /// <summary>
        /// One closure per displayed value, each copying the draft's current state into its
        /// control; RefreshAll runs them all.
        /// </summary>
        private readonly List<Action> _refreshers = new List<Action>();
        /// <summary>
        /// Raised while code writes slider values, so slider listeners and the draft's Changed hook
        /// ignore the echo instead of feeding the value back into the draft.
        /// </summary>
        private bool _suppress;

        /// <summary>
        /// Launcher canvas; it lives apart from _canvasGo, so closing the panel leaves it in place.
        /// </summary>
        private GameObject _entryGo;
        private Button _entryButton;
        /// <summary>
        /// Static so the disabled-template notice is logged once per session, not once per cloned
        /// button.
        /// </summary>
        private static bool _loggedTemplateDisabled;

        /// <summary>
        /// Reference-resolution units; the canvas scaler maps them to the real screen size.
        /// </summary>
        private const float PanelWidth = 620f;
        private const float PanelHeight = 820f;
        private const float LabelSize = 20f;

        // Built panel pieces that Update() needs: mask size for the wheel math, the scroll
        // hit-region, and the tab page object lists.
        private RectTransform _panelRt;
        private RectTransform _viewportRt;
        private RectTransform _contentRt;
        private ScrollRect _scroll;
        private readonly List<GameObject> _tabRoots = new List<GameObject>();
        private readonly List<Button> _tabButtons = new List<Button>();

        /// <summary>
        /// Lazily creates the host object. DontDestroyOnLoad keeps the instance, and every canvas
        /// parented under it, alive across scene loads.
        /// </summary>
        public static MakeoverPanel Ensure()
        {
            if (Instance != null) return Instance;
            var go = new GameObject("MeadMakeoverPanel");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<MakeoverPanel>();
            return Instance;
        }

        /// <summary>
        /// Creates the launcher button once and reuses it on later calls. The click action is bound
        /// only on that first creation, so a later call with a different action does not rebind it.
        /// </summary>
        public void ShowEntry(Action click)
        {
            if (_entryGo != null)
            {
                // The entry already exists; make sure its button still reacts to clicks.
                if (_entryButton != null && !_entryButton.interactable)
                {
                    _entryButton.interactable = true;
                    MeadMakeoverPlugin.Log.LogInfo("Mead Makeover: entry button was not interactable; fixed");
                }
                return;
            }
            // Templates are looked up before the button is made, so the launcher can use the
            // game's own button look when one is found.
            FindTemplates();
            _entryGo = new GameObject("MeadMakeoverEntry");
            _entryGo.transform.SetParent(transform, false);
            var canvas = _entryGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorted just below the panel canvas (600), so an open panel draws over the launcher.
            canvas.sortingOrder = 590;
            var scaler = _entryGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;
            _entryGo.AddComponent<GraphicRaycaster>();
            var holder = new GameObject("Holder", typeof(RectTransform));
            holder.transform.SetParent(_entryGo.transform, false);
            var hrt = (RectTransform)holder.transform;
            // Pinned to the bottom-right corner: 40 units in from the right edge and 230 up from
            // the bottom, 300 by 56 in size.
            hrt.anchorMin = hrt.anchorMax = hrt.pivot = new Vector2(1f, 0f);
            hrt.anchoredPosition = new Vector2(-40f, 230f);
            hrt.sizeDelta = new Vector2(300f, 56f);
            // The width passed here only sets a LayoutElement; the lines below then stretch the
            // button over the whole holder.
            var b = MakeButton(holder.transform, "Mead Makeover  (F6)", 300f, click);
            _entryButton = b;
            var brt = (RectTransform)b.transform;
            brt.anchorMin = Vector2.zero;
            brt.anchorMax = Vector2.one;
            brt.offsetMin = brt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Safe to call repeatedly; the null checks make a second call do nothing.
        /// </summary>
        public void HideEntry()
        {
            if (_entryGo != null) Destroy(_entryGo);
            _entryGo = null;
            _entryButton = null;
        }

        /// <summary>
        /// Re-sends the draft's current appearance without changing it, for callers whose preview
        /// target has to be redrawn.
        /// </summary>
        public void Reapply()
        {
            if (_draft != null && OnPreview != null) OnPreview(_draft.Current);
        }

        /// <summary>
        /// Rebuilds from scratch on every call; controls are never reused between openings.
        /// </summary>
        public void Open(AppearanceDraft draft, string title, string subtitle)
        {
            // Drops any earlier panel without logging it, and unhooks that earlier draft's Changed
            // callback.
            Close(false);
            _draft = draft;
            _title = title;
            _subtitle = subtitle;
            // Templates must be found before Build, because every button and slider Build makes is
            // cloned from them when they exist.
            FindTemplates();
            Build();
            _open = true;
            // The hook is set after Build, so building the controls cannot trigger refreshes or
            // previews part-way through construction.
            _draft.Changed = () =>
            {
                if (_suppress) return;
                RefreshAll();
                if (OnPreview != null) OnPreview(_draft.Current);
            };
            // Fills every control with the draft's starting values, since the controls are built
            // empty.
            RefreshAll();
            if (OnPreview != null) OnPreview(_draft.Current);
            MeadMakeoverPlugin.Log.LogInfo($"Mead Makeover: panel opened ({title}); sliders: {draft.RangeSummary()}");
        }

        /// <summary>
        /// Destroying _canvasGo removes every built control at once; the fields are nulled so
        /// Update and the refreshers stop referring to destroyed objects.
        /// </summary>
        public void Close(bool notify)
        {
            if (_canvasGo != null) Destroy(_canvasGo);
            _canvasGo = null;
            _panel = null;
            _content = null;
            _refreshers.Clear();
            _scroll = null;
            _viewportRt = null;
            _contentRt = null;
            _panelRt = null;
            _tabRoots.Clear();
            _tabButtons.Clear();
            // Logging only when a panel was actually open and notify is set keeps the silent reset
            // inside Open out of the log.
            bool was = _open;
            _open = false;
            // Unhooking matters because the draft can outlive the panel; a later change would
            // otherwise refresh controls that no longer exist.
            if (_draft != null) _draft.Changed = null;
            _draft = null;
            if (was && notify) MeadMakeoverPlugin.Log.LogInfo("Mead Makeover: panel closed");
        }

        /// <summary>
        /// Everything runs inside a try, so an exception here is logged as a warning instead of
        /// escaping the frame.
        /// </summary>
        private void Update()
        {
            if (!_open) return;
            try
            {
                // Checked before any input, so a panel whose context has gone away closes even
                // when the player does nothing.
                if (StillValid != null && !StillValid())
                {
                    // The callback is read before Close, so it runs only after the panel is fully
                    // closed and IsOpen already reports false.
                    var cancel = OnCancel;
                    Close(true);
                    if (cancel != null) cancel();
                    return;
                }
                // Escape behaves exactly like the Cancel button.
                if (Input.GetKeyDown(KeyCode.Escape)) { Cancel(); return; }
                // The mouse wheel scrolls wherever the panel is.
                if (_scroll != null && _panelRt != null && _contentRt != null && _viewportRt != null
                    && RectTransformUtility.RectangleContainsScreenPoint(_panelRt, Input.mousePosition, null))
                {
                    const float px = 70f;
                    float delta = Input.mouseScrollDelta.y;
                    if (Mathf.Abs(delta) > 0.01f)
                    {
                        // The scrollable distance in units. For example, content 1200 tall in a
                        // 600 viewport gives maxOffset 600, so one wheel notch (delta 1) moves
                        // 70/600 ≈ 0.117 of the normalized range, and Clamp01 keeps it within
                        // 0..1.
                        float maxOffset = _contentRt.rect.height - _viewportRt.rect.height;
                        // When the page fits inside the viewport there is nothing to scroll, and
                        // the guard also avoids dividing by zero or a tiny number.
                        if (maxOffset > 1f)
                            _scroll.verticalNormalizedPosition =
                                Mathf.Clamp01(_scroll.verticalNormalizedPosition + delta * px / maxOffset);
                    }
                }
            }
            catch (Exception e)
            {
                // Only the message is logged; the panel stays open.
                MeadMakeoverPlugin.Log.LogWarning($"Mead Makeover panel error: {e.Message}");
            }
        }

        /// <summary>
        /// Closes before calling OnConfirm, the same order as Cancel. The panel's state is gone by
        /// the time the callback runs, so the callback may open a new panel.
        /// </summary>
        private void Confirm()
        {
            var done = OnConfirm;
            Close(true);
            if (done != null) done();
        }

        private void Cancel()
        {
            var cancel = OnCancel;
            Close(true);
            if (cancel != null) cancel();
        }

        /// <summary>
        /// Fields are cleared first, so a failed search leaves every template null and the builders
        /// use their drawn fallbacks instead of controls from an earlier scene.
        /// </summary>
        private void FindTemplates()
        {
            _tSlider = null;
            _tButton = null;
            _tText = null;
            _panelSprite = null;
            _font = null;

            // Sources are tried in order: the start screen's new-character panel, the HUD, then
            // any instance in the scene, including inactive ones.
            PlayerCustomizaton source = null;
            try
            {
                // The vanilla customization panel: on the start screen's new character dialog,
                // under the HUD, or anywhere else in the scene.
                var fejd = FejdStartup.instance;
                if (fejd != null && fejd.m_newCharacterPanel != null)
                    source = fejd.m_newCharacterPanel.GetComponentInChildren<PlayerCustomizaton>(true);
                if (source == null && Hud.instance != null)
                    source = Hud.instance.GetComponentInChildren<PlayerCustomizaton>(true);
                if (source == null)
                    source = UnityEngine.Object.FindFirstObjectByType<PlayerCustomizaton>(FindObjectsInactive.Include);
            }
            catch (Exception e) { MeadMakeoverPlugin.Log.LogInfo($"Mead Makeover: template search: {e.Message}"); }

            if (source != null)
            {
                // Each template falls back to a second field of the same kind when the first is
                // null.
                _tSlider = source.m_skinHue != null ? source.m_skinHue : source.m_hairTone;
                _tButton = source.m_apply != null ? source.m_apply : source.m_cancel;
                _tText = source.m_selectedHair != null ? source.m_selectedHair : source.m_selectedBeard;
                if (source.m_rootPanel != null)
                {
                    // The free-floating vanilla backplate: a sliced panel sprite belonging to no
                    // widget - search the panel for a sized image that is neither slider nor button.
                    foreach (var img in source.m_rootPanel.GetComponentsInChildren<Image>(true))
                    {
                        // Filled images are skipped; this search only looks for a sliced,
                        // stretchable backdrop.
                        if (img.sprite == null || img.type == Image.Type.Filled) continue;
                        if (img.GetComponent<Slider>() != null || img.GetComponent<Button>() != null) continue;
                        // The first qualifying image wider than 120 units is taken as the panel
                        // backplate; narrower ones are left out.
                        if (img.rectTransform.rect.width > 120f) { _panelSprite = img.sprite; break; }
                    }
                }
            }
            // Last resort for the button template when no customization panel was found.
            if (_tButton == null && FejdStartup.instance != null)
                _tButton = FejdStartup.instance.m_csNewCharacterDone;
            // The font comes from the text template. Failing that, any TMP text in the scene
            // supplies it, and that text also becomes the text template.
            if (_tText != null) _font = _tText.font;
            else
            {
                var any = UnityEngine.Object.FindFirstObjectByType<TMP_Text>(FindObjectsInactive.Include);
                if (any != null) { _tText = any; _font = any.font; }
            }
            MeadMakeoverPlugin.Log.LogInfo($"Mead Makeover: UI templates — slider={_tSlider != null} button={_tButton != null} text={_tText != null} panelSprite={_panelSprite != null}");
        }

        /// <summary>
        /// Shows only page i, tints its tab button white and dims the rest. An index with no page
        /// leaves every page hidden.
        /// </summary>
        private void ShowTab(int i)
        {
            // Pages and tab buttons are matched by index, which holds because Build creates both
            // in the same Body, Shape, Eyes & Tattoo order.
            for (int t = 0; t < _tabRoots.Count; t++) _tabRoots[t].SetActive(t == i);
            for (int t = 0; t < _tabButtons.Count; t++)
            {
                var img = _tabButtons[t].GetComponent<Image>();
                // With a single page there are no tab buttons, so this loop does nothing.
                if (img != null) img.color = (t == i) ? Color.white : new Color(0.62f, 0.58f, 0.52f, 1f);
            }
            // New page, new content height, new scroll position.
            if (_scroll != null && _contentRt != null)
            {
                // The layout is rebuilt first so the content height matches the newly shown page
                // before scrolling; then 1 scrolls to the top.
                LayoutRebuilder.ForceRebuildLayoutImmediate(_contentRt);
                _scroll.verticalNormalizedPosition = 1f;
            }
        }

        /// <summary>
        /// A page is a vertical stack that sizes itself to its rows, so the scroll content's fitter
        /// sees the page's real height.
        /// </summary>
        private GameObject NewTab(RectTransform contentRt)
        {
            var tab = new GameObject("Tab", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            tab.transform.SetParent(contentRt, false);
            var layout = tab.GetComponent<VerticalLayoutGroup>();
            layout.spacing = 4f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            tab.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // Registered in creation order, which ShowTab relies on.
            _tabRoots.Add(tab);
            return tab;
        }

        /// <summary>
        /// Builds top to bottom into the current _content: title, subtitle, optional tab row,
        /// scroll area with one page per category, footer. The helpers append to whatever _content
        /// points at, so the order of the calls here is the order on screen.
        /// </summary>
        private void Build()
        {
            _canvasGo = new GameObject("MeadMakeoverCanvas");
            _canvasGo.transform.SetParent(transform, false);
            var canvas = _canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Above the launcher's 590, so the panel draws and receives clicks on top of it.
            canvas.sortingOrder = 600;
            var scaler = _canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // Matches height only (1), so the 820-unit panel keeps the same share of screen height
            // at any aspect ratio; the launcher uses 0.5.
            scaler.matchWidthOrHeight = 1f;
            _canvasGo.AddComponent<GraphicRaycaster>();
            // The vanilla button template needs an event system wherever it is spawned.
            if (EventSystem.current == null)
            {
                var es = new GameObject("MeadMakeoverEventSystem");
                es.transform.SetParent(_canvasGo.transform, false);
                es.AddComponent<EventSystem>();
                es.AddComponent<StandaloneInputModule>();
            }

            // The panel's own vertical layout stacks the title, subtitle, tab row, scroll area and
            // footer.
            _panel = new GameObject("Panel", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup));
            _panel.transform.SetParent(_canvasGo.transform, false);
            _panelRt = (RectTransform)_panel.transform;
            // Anchored and pivoted on the right-middle edge, 30 units in from the right side of
            // the screen.
            _panelRt.anchorMin = _panelRt.anchorMax = new Vector2(1f, 0.5f);
            _panelRt.pivot = new Vector2(1f, 0.5f);
            _panelRt.anchoredPosition = new Vector2(-30f, 0f);
            _panelRt.sizeDelta = new Vector2(PanelWidth, PanelHeight);
            var bg = _panel.GetComponent<Image>();
            // The borrowed sprite is drawn sliced so its border survives the panel's size; without
            // it the panel is a near-opaque dark brown fill.
            if (_panelSprite != null)
            {
                bg.sprite = _panelSprite;
                bg.type = Image.Type.Sliced;
                bg.color = Color.white;
            }
            else
                bg.color = new Color(0.10f, 0.07f, 0.05f, 0.95f);
            var layout = _panel.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(26, 26, 20, 20);
            layout.spacing = 6f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            // These lists are cleared again here, so Build starts clean even if Close was skipped.
            _refreshers.Clear();
            _tabRoots.Clear();
            _tabButtons.Clear();
            // Header rows go straight into the panel; later blocks switch _content to a page and
            // back.
            _content = _panelRt;
            AddText(_title, 32, TextAlignmentOptions.Center, true);
            AddText(_subtitle, 17, TextAlignmentOptions.Center, false);

            // ---- The categories: one page each, picked with a tab row.
            bool hasBody = _draft.CanEditBody;
            bool hasShape = _draft.CanEditShape;
            bool hasFace = _draft.CanEditEyes || _draft.CanEditTattoo;
            // The tab row is added now, before the scroll area, so it sits between the subtitle
            // and the pages; with one category it is left out.
            var tabNames = new List<string>();
            if (hasBody) tabNames.Add("Body");
            if (hasShape) tabNames.Add("Shape");
            if (hasFace) tabNames.Add("Eyes & Tattoo");
            // A single category needs no tab row of its own.
            RectTransform tabRow = tabNames.Count > 1 ? AddRow(44f) : null;

            // ---- The scrolling area: the mask clips and records its size (the wheel math
            // needs it), the viewport holds one tab page at a time, with a thin scrollbar beside it.
            var scroll = new GameObject("Scroll", typeof(RectTransform), typeof(LayoutElement), typeof(ScrollRect));
            scroll.transform.SetParent(_panelRt, false);
            var scrollLE = scroll.GetComponent<LayoutElement>();
            scrollLE.flexibleHeight = 1f;   // the tall page takes whatever the fixed rows leave over
            scrollLE.minHeight = 240f;
            var viewport = new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D));
            viewport.transform.SetParent(scroll.transform, false);
            _viewportRt = (RectTransform)viewport.transform;
            _viewportRt.anchorMin = Vector2.zero;
            _viewportRt.anchorMax = Vector2.one;
            _viewportRt.pivot = new Vector2(0.5f, 0.5f);
            _viewportRt.offsetMin = Vector2.zero;
            _viewportRt.offsetMax = new Vector2(-18f, 0f);  // leaves the scrollbar its right-hand strip
            var content = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            content.transform.SetParent(viewport.transform, false);
            _contentRt = (RectTransform)content.transform;
            _contentRt.anchorMin = new Vector2(0f, 1f);
            _contentRt.anchorMax = new Vector2(1f, 1f);
            _contentRt.pivot = new Vector2(0.5f, 1f);
            _contentRt.anchoredPosition = Vector2.zero;
            _contentRt.sizeDelta = Vector2.zero;
            var clayout = content.GetComponent<VerticalLayoutGroup>();
            clayout.spacing = 0f;
            clayout.childControlWidth = true;
            clayout.childControlHeight = true;
            clayout.childForceExpandWidth = true;
            clayout.childForceExpandHeight = false;
            content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // A vertical scrollbar on the panel's right edge: a plain dark track with a warm handle.
            var barGo = new GameObject("Scrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            barGo.transform.SetParent(scroll.transform, false);
            var barRt = (RectTransform)barGo.transform;
            barRt.anchorMin = new Vector2(1f, 0f);
            barRt.anchorMax = new Vector2(1f, 1f);
            barRt.pivot = new Vector2(1f, 0.5f);
            barRt.anchoredPosition = Vector2.zero;
            barRt.sizeDelta = new Vector2(12f, 0f);
            barGo.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.35f);
            var slidingArea = new GameObject("Sliding Area", typeof(RectTransform));
            slidingArea.transform.SetParent(barGo.transform, false);
            var slidingRt = (RectTransform)slidingArea.transform;
            slidingRt.anchorMin = Vector2.zero;
            slidingRt.anchorMax = Vector2.one;
            slidingRt.offsetMin = Vector2.zero;
            slidingRt.offsetMax = Vector2.zero;
            var handleGo = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            handleGo.transform.SetParent(slidingArea.transform, false);
            var handleRt = (RectTransform)handleGo.transform;
            handleRt.offsetMin = Vector2.zero;
            handleRt.offsetMax = Vector2.zero;
            var handleImage = handleGo.GetComponent<Image>();
            handleImage.color = new Color(0.85f, 0.7f, 0.45f, 0.9f);
            var bar = barGo.GetComponent<Scrollbar>();
            bar.handleRect = handleRt;
            bar.targetGraphic = handleImage;
            bar.direction = Scrollbar.Direction.BottomToTop;
            _scroll = scroll.GetComponent<ScrollRect>();
            _scroll.viewport = _viewportRt;
            _scroll.content = _contentRt;
            _scroll.horizontal = false;
            _scroll.vertical = true;
            _scroll.movementType = ScrollRect.MovementType.Clamped;
            _scroll.scrollSensitivity = 0f;     // the wheel is handled in Update()
            _scroll.verticalScrollbar = bar;
            _scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            // One tab per category, each inside the scroll area above.
            if (hasBody)
            {
                // Each page switches _content so its section, slider and button helpers land
                // inside that page.
                var tab = NewTab(_contentRt);
                _content = (RectTransform)tab.transform;
                AddSection("Presets");
                AddPresetGrid();
                AddSection("Body");
                // One slider row per entry the draft reports, in that order.
                foreach (var row in _draft.Rows()) AddSliderRow(row);
            }
            if (hasShape)
            {
                var tab = NewTab(_contentRt);
                _content = (RectTransform)tab.transform;
                AddSection("Breast and butt");
                // Min and max are passed as functions but read once when the slider is built;
                // later changes to the limits do not reach the slider.
                AddShapeRow("Breast size", () => _draft.BreastMin, () => _draft.BreastMax,
                    () => _draft.Current.Shape.Breast, v => _draft.SetBreast(v));
                AddShapeRow("Butt size", () => _draft.ButtMin, () => _draft.ButtMax,
                    () => _draft.Current.Shape.Butt, v => _draft.SetButt(v));
                AddNote("Each step is half a centimetre of surface change. Worn armor limits how far a size can show.");
            }
            if (hasFace)
            {
                var tab = NewTab(_contentRt);
                _content = (RectTransform)tab.transform;
                if (_draft.CanEditEyes)
                {
                    AddSection("Eyes");
                    AddEyeSection();
                }
                if (_draft.CanEditTattoo)
                {
                    AddSection("Tattoo");
                    AddTattooSection();
                }
            }

            // Tab buttons fill the row above the scroll area, built now so their click handlers can
            // point at the tabs. Equal-width columns across the panel.
            if (tabRow != null)
            {
                // Columns are split evenly across the row. Two tabs each take (1 − 0.014) / 2 =
                // 0.493 of the width.
                for (int i = 0; i < tabNames.Count; i++)
                {
                    // Copying the index gives each lambda its own value; capturing the loop
                    // variable would leave every button pointing past the last tab.
                    int idx = i;
                    Column(i, tabNames.Count, out float t0, out float t1);
                    // Width 0 adds no LayoutElement; PlaceButton then stretches the button over
                    // its column.
                    var tb = MakeButton(tabRow, tabNames[i], 0f, () => ShowTab(idx));
                    PlaceButton(tb, t0, t1);
                    _tabButtons.Add(tb);
                }
            }
            // Back to the panel, so the footer lands below the scroll area and not inside the last
            // page.
            _content = _panelRt;

            // Initial tab: the first page.
            ShowTab(0);

            // ---- Footer: fixed four-way row outside the scroll area, slot-based like every row.
            var footer = AddRow(46f);
            // The confirm button reads "Done" in Creator mode and "Apply" in every other mode.
            var footNames = new[] { "Reset", "Revert", "Cancel", _draft.Mode == CustomizationMode.Creator ? "Done" : "Apply" };
            // Reset restores body, eyes, shape and clears the tattoo; Revert is left to the
            // draft's own method. Each draft change fires Changed, which refreshes and previews.
            var footFns = new Action[]
            {
                () => { _draft.ResetBody(); _draft.ResetEyes(); _draft.SetTattoo(TattooChoice.None); _draft.ResetShape(); },
                () => _draft.Revert(),
                Cancel,
                Confirm
            };
            // Four equal footer columns, each about 0.2395 of the row width.
            for (int i = 0; i < footNames.Length; i++)
            {
                Column(i, footNames.Length, out float x0, out float x1);
                PlaceButton(MakeButton(footer, footNames[i], 0f, footFns[i]), x0, x1);
            }
        }

        // ------------------------------------------------------------------ anchored layout helpers

        /// <summary>Fixed-width-free slot: stretch anchors between x0 and x1 across the whole row height.</summary>
        private static void Anchor(RectTransform rt, float x0, float x1, float y0 = 0f, float y1 = 1f)
        {
            // Zero offsets make the rect exactly fill the anchor box.
            rt.anchorMin = new Vector2(x0, y0);
            rt.anchorMax = new Vector2(x1, y1);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            // Scale is reset because a cloned template may carry a non-unit scale into its new
            // parent.
            rt.localScale = Vector3.one;
        }

        /// <summary>Column i of n with an equal gap between columns.</summary>
        private static void Column(int i, int n, out float x0, out float x1)
        {
            // The gap is a fraction of the row width, not units.
            const float gap = 0.014f;
            // Worked example for n = 4: w = (1 − 3 × 0.014) / 4 = 0.2395. Column 1 spans 0.2535 to
            // 0.493, and column 3 ends exactly at 1.0. n must be at least 1, or the division
            // fails.
            float w = (1f - gap * (n - 1)) / n;
            x0 = i * (w + gap);
            x1 = x0 + w;
        }

        /// <summary>
        /// An empty anchored cell used to hold text inside a row.
        /// </summary>
        private RectTransform Slot(RectTransform row, string name, float x0, float x1)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(row, false);
            var rt = (RectTransform)go.transform;
            Anchor(rt, x0, x1);
            return rt;
        }

        /// <summary>
        /// Stretches the button over its slot, overriding any size the template brought with it.
        /// </summary>
        private static void PlaceButton(Button b, float x0, float x1) => Anchor((RectTransform)b.transform, x0, x1);

        /// <summary>
        /// Anchored at the row's vertical centre with a fixed 28-unit height, so the slider does
        /// not stretch to the full row height.
        /// </summary>
        private static void PlaceSlider(Slider s, float x0, float x1)
        {
            var rt = (RectTransform)s.transform;
            Anchor(rt, x0, x1, 0.5f, 0.5f);
            rt.offsetMin = new Vector2(0f, -14f);
            rt.offsetMax = new Vector2(0f, 14f);
        }

        /// <summary>
        /// A 6-unit gap followed by a bold 24-point heading in the current _content.
        /// </summary>
        private void AddSection(string name)
        {
            AddSpacer(6f);
            AddText(name, 24, TextAlignmentOptions.Left, true);
        }

        /// <summary>
        /// The note row has a fixed 48-unit height; longer text overflows it, since notes wrap
        /// without resizing.
        /// </summary>
        private void AddNote(string text)
        {
            AddSpacer(8f);
            var go = new GameObject("Note", typeof(RectTransform), typeof(LayoutElement));
            go.transform.SetParent(_content, false);
            var le = go.GetComponent<LayoutElement>();
            le.minHeight = 48f;
            le.preferredHeight = 48f;
            var t = MakeText(go.transform, text, 16, TextAlignmentOptions.TopLeft, false);
            t.color = new Color(1f, 0.93f, 0.78f, 0.75f);
        }

        /// <summary>
        /// Fixed-height empty row used for vertical spacing in the current _content.
        /// </summary>
        private void AddSpacer(float h)
        {
            var go = new GameObject("Spacer", typeof(RectTransform), typeof(LayoutElement));
            go.transform.SetParent(_content, false);
            var le = go.GetComponent<LayoutElement>();
            le.minHeight = h;
            le.preferredHeight = h;
        }

        /// <summary>
        /// Rows get a fixed height from their LayoutElement, and their children are placed by
        /// anchors inside it, not by a layout group.
        /// </summary>
        private RectTransform AddRow(float height)
        {
            var go = new GameObject("Row", typeof(RectTransform), typeof(LayoutElement));
            go.transform.SetParent(_content, false);
            var le = go.GetComponent<LayoutElement>();
            le.minHeight = height;
            le.preferredHeight = height;
            return (RectTransform)go.transform;
        }

        /// <summary>
        /// The text fills its parent, uses the borrowed font when one was found, and takes the
        /// panel's cream colour.
        /// </summary>
        private TMP_Text MakeText(Transform parent, string text, int size, TextAlignmentOptions align, bool bold, bool oneLine = false)
        {
            var go = new GameObject("Text", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            rt.localScale = Vector3.one;
            var t = go.GetComponent<TextMeshProUGUI>();
            if (_font != null) t.font = _font;
            t.text = text;
            t.fontSize = size;
            t.alignment = align;
            // Text does not take raycasts, so labels laid over buttons or swatches never swallow
            // their clicks.
            t.raycastTarget = false;
            // One-line texts shrink to fit their height; wrapping texts simply overflow (they are
            // rows whose height is fixed anyway).
            if (oneLine)
            {
                t.textWrappingMode = TextWrappingModes.NoWrap;
                t.overflowMode = TextOverflowModes.Ellipsis;
                t.enableAutoSizing = true;
                t.fontSizeMin = 12f;
                t.fontSizeMax = size;
            }
            else
            {
                t.textWrappingMode = TextWrappingModes.Normal;
                t.overflowMode = TextOverflowModes.Overflow;
            }
            if (bold) t.fontStyle = FontStyles.Bold;
            // Cream text colour shared by every label the panel creates.
            t.color = new Color(1f, 0.93f, 0.78f, 1f);
            return t;
        }

        /// <summary>
        /// The holder is sized from the font size: 32-point text gets a minimum of 40 and a
        /// preferred height of 42.
        /// </summary>
        private void AddText(string text, int size, TextAlignmentOptions align, bool bold)
        {
            var go = new GameObject("TextHolder", typeof(RectTransform), typeof(LayoutElement));
            go.transform.SetParent(_content, false);
            var le = go.GetComponent<LayoutElement>();
            // The holder's height comes from the font size, not the text length, so long wrapped
            // text overflows the holder.
            le.minHeight = size + 8;
            le.preferredHeight = size + 10;
            MakeText(go.transform, text, size, align, bold);
        }

        /// <summary>
        /// Clones the game's button when a template exists; otherwise it draws a plain brown button
        /// with a text label. Either way the click is wrapped so an exception is logged and not
        /// thrown into the UI event.
        /// </summary>
        private Button MakeButton(Transform parent, string label, float width, Action click)
        {
            Button b;
            if (_tButton != null)
            {
                // Instantiated under the parent with worldPositionStays false, and activated in
                // case the template was inactive.
                var clone = UnityEngine.Object.Instantiate(_tButton.gameObject, parent, false);
                clone.SetActive(true);
                b = clone.GetComponent<Button>();
                // A disabled Button component ignores every click silently (onClick never fires);
                // clones can arrive disabled when the source instance was cached in that state.
                bool wasInteractable = _tButton.interactable;
                b.interactable = true;
                var group = clone.GetComponent<CanvasGroup>();
                if (group != null) { group.interactable = true; group.blocksRaycasts = true; group.alpha = 1f; }
                if (!wasInteractable && !_loggedTemplateDisabled)
                {
                    _loggedTemplateDisabled = true;
                    MeadMakeoverPlugin.Log.LogInfo("Mead Makeover: the vanilla button template was disabled when cloned; clones are made interactable (logged once)");
                }
                // A fresh click event drops every listener copied from the template, so a clone
                // never runs the game's own action for that button.
                b.onClick = new Button.ButtonClickedEvent();
                // Keyboard and gamepad navigation is turned off, so arrow keys do not move focus
                // between the panel's buttons.
                b.navigation = new Navigation { mode = Navigation.Mode.None };
                // The cloned label stays on one line and shrinks to fit its cell.
                var cloneLabel = clone.GetComponentInChildren<TMP_Text>(true);
                if (cloneLabel != null)
                {
                    cloneLabel.text = label;
                    cloneLabel.textWrappingMode = TextWrappingModes.NoWrap;
                    cloneLabel.overflowMode = TextOverflowModes.Ellipsis;
                    cloneLabel.enableAutoSizing = true;
                    cloneLabel.fontSizeMin = 12f;
                    // The label shrinks between 12 points and the smaller of the template's size
                    // and 24.
                    cloneLabel.fontSizeMax = Mathf.Min(cloneLabel.fontSize, 24f);
                }
            }
            else
            {
                // A drawn button used when no template was found.
                var go = new GameObject("Button", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
                go.transform.SetParent(parent, false);
                go.GetComponent<Image>().color = new Color(0.30f, 0.20f, 0.12f, 1f);
                b = go.GetComponent<Button>();
                var labelGo = new GameObject("Label", typeof(RectTransform));
                labelGo.transform.SetParent(go.transform, false);
                var lt = (RectTransform)labelGo.transform;
                lt.anchorMin = Vector2.zero;
                lt.anchorMax = Vector2.one;
                lt.offsetMin = lt.offsetMax = Vector2.zero;
                MakeText(labelGo.transform, label, 20, TextAlignmentOptions.Center, false, true);
            }
            // A given width is pinned with a LayoutElement; otherwise the cell sizes the button.
            if (width > 0f)
            {
                // Reuses a LayoutElement the clone may already carry, and only adds one when none
                // exists.
                var le = b.GetComponent<LayoutElement>() ?? b.gameObject.AddComponent<LayoutElement>();
                le.minWidth = width;
                le.preferredWidth = width;
                le.minHeight = 40f;
                le.preferredHeight = 44f;
            }
            // Every click runs through this try/catch, so an exception in an action is logged as a
            // warning instead of propagating.
            b.onClick.AddListener(() =>
            {
                try { click(); }
                catch (Exception e) { MeadMakeoverPlugin.Log.LogWarning($"Mead Makeover button error: {e.Message}"); }
            });
            return b;
        }

        /// <summary>
        /// Like MakeButton, it clones the game slider when one exists and otherwise uses Unity's
        /// default slider. The range and whole-number setting are applied to either one.
        /// </summary>
        private Slider MakeSlider(Transform parent, float min, float max, bool whole)
        {
            Slider s;
            if (_tSlider != null)
            {
                var clone = UnityEngine.Object.Instantiate(_tSlider.gameObject, parent, false);
                clone.SetActive(true);
                s = clone.GetComponent<Slider>();
                // A fresh value-changed event drops the template's listeners, so moving a cloned
                // slider does not change the game's own setting.
                s.onValueChanged = new Slider.SliderEvent();
                s.navigation = new Navigation { mode = Navigation.Mode.None };
            }
            else
            {
                // A default Resources struct gives the slider no sprites, so the fallback slider
                // has no artwork of its own.
                var go = DefaultControls.CreateSlider(default);
                go.transform.SetParent(parent, false);
                s = go.GetComponent<Slider>();
            }
            // Interactable is forced on, since a cloned slider may arrive disabled.
            s.interactable = true;
            s.wholeNumbers = whole;
            s.minValue = min;
            s.maxValue = max;
            return s;
        }

        /// <summary>
        /// One draft body slot as label, whole-number slider, signed percent text and an "R" reset
        /// button.
        /// </summary>
        private void AddSliderRow(DraftRow row)
        {
            var r = AddRow(32f);
            // Label | slider | value | reset, as percent-of-width slots.
            MakeText(Slot(r, "Label", 0f, 0.33f), row.Label, 20, TextAlignmentOptions.Left, false, true);
            // The range comes from the row and is fixed at build time.
            var slider = MakeSlider(r, row.Min, row.Max, true);
            PlaceSlider(slider, 0.35f, 0.75f);
            var val = MakeText(Slot(r, "Value", 0.77f, 0.91f), "", 20, TextAlignmentOptions.Right, false, true);
            // Reset goes through the draft; the draft's Changed hook then moves the slider back
            // through the refreshers.
            PlaceButton(MakeButton(r, "R", 0f, () => _draft.ResetSlot(row.Slot)), 0.93f, 1f);

            // The slot is copied into a local so the listener and the refresher keep their own
            // row's slot.
            var s = row.Slot;
            // The value is rounded before it reaches the draft, although wholeNumbers already
            // keeps it whole.
            slider.onValueChanged.AddListener(v => { if (_suppress) return; _draft.SetSlider(s, Mathf.RoundToInt(v)); });
            // The refresher mutes the listener around its own write, so setting the slider does
            // not write the same value back into the draft.
            _refreshers.Add(() =>
            {
                int v = _draft.Current.Body[s];
                _suppress = true;
                slider.value = v;
                _suppress = false;
                // Formatted as a signed percent using the invariant culture: 5 shows "+5%", 0
                // shows "0%" and -3 shows "-3%".
                val.text = (v > 0 ? "+" : "") + v.ToString(CultureInfo.InvariantCulture) + "%";
            });
        }

        /// <summary>
        /// Generic signed-integer row driven entirely by the getter and setter passed in; the reset
        /// button sets 0.
        /// </summary>
        private void AddShapeRow(string label, Func<int> min, Func<int> max, Func<int> get, Action<int> set)
        {
            var r = AddRow(34f);
            MakeText(Slot(r, "Label", 0f, 0.27f), label, 20, TextAlignmentOptions.Left, false, true);
            // The slider range is taken from min() and max() once, when the row is built.
            var slider = MakeSlider(r, min(), max(), true);
            PlaceSlider(slider, 0.29f, 0.65f);
            var val = MakeText(Slot(r, "Value", 0.67f, 0.91f), "", 18, TextAlignmentOptions.Right, false, true);
            // Reset always sets zero, whatever the range.
            PlaceButton(MakeButton(r, "R", 0f, () => set(0)), 0.93f, 1f);
            slider.onValueChanged.AddListener(v => { if (_suppress) return; set(Mathf.RoundToInt(v)); });
            _refreshers.Add(() =>
            {
                int v = get();
                _suppress = true;
                slider.value = v;
                _suppress = false;
                // Shows the raw step count plus its length in cm, v × ShapeLimits.CmPerUnit to one
                // decimal, such as "+4 (… cm)". The invariant culture keeps the decimal point the
                // same everywhere.
                val.text = (v > 0 ? "+" : "") + v.ToString(CultureInfo.InvariantCulture)
                    + " (" + (v * ShapeLimits.CmPerUnit).ToString("0.0", CultureInfo.InvariantCulture) + " cm)";
            });
        }

        /// <summary>
        /// Lays out every preset as a button, four to a row, starting a new row each time the count
        /// is a multiple of four.
        /// </summary>
        private void AddPresetGrid()
        {
            RectTransform row = null;
            int n = 0;
            foreach (var p in BodyPresets.All)
            {
                // With ten presets, rows start at 0, 4 and 8, so the last row holds two buttons in
                // the first two columns.
                if (n % 4 == 0) row = AddRow(42f);
                var name = p.Name;
                Column(n % 4, 4, out float x0, out float x1);
                // The name is copied per loop, so each button applies its own preset by name.
                PlaceButton(MakeButton(row, name, 0f, () => _draft.ApplyPreset(name)), x0, x1);
                n++;
            }
        }

        /// <summary>
        /// Swatch grid of six per row, three HSV sliders, then a preview chip and a reset button.
        /// Each swatch sets that exact colour on the draft.
        /// </summary>
        private void AddEyeSection()
        {
            RectTransform row = null;
            int n = 0;
            foreach (var swatch in EyePalette.Swatches)
            {
                // A new row every six swatches; the Anchor call below keeps each swatch inset to
                // 8% of the row height top and bottom.
                if (n % 6 == 0) row = AddRow(44f);
                Column(n % 6, 6, out float x0, out float x1);
                var go = new GameObject("Swatch", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
                go.transform.SetParent(row, false);
                Anchor((RectTransform)go.transform, x0, x1, 0.08f, 0.92f);
                // Swatches are drawn fully opaque, whatever the palette entry holds.
                var c = new Color32(swatch.Color.R, swatch.Color.G, swatch.Color.B, 255);
                go.GetComponent<Image>().color = c;
                var col = swatch.Color;
                // The colour is copied per loop, so each swatch sets its own colour.
                go.GetComponent<Button>().onClick.AddListener(() => _draft.SetEyes(col));
                n++;
            }
            // Changing the hue keeps saturation and brightness but lifts them to at least 0.05 and
            // 0.15, so moving the hue on a grey or near-black eye still shows a visible tint.
            AddEyeSlider("Hue", 0f, 360f, (h, s, v) => h,
                (cur, val) => { Hsv(cur, out _, out float s, out float v); return EyeColor.FromHsv(val, Mathf.Max(s, 0.05f), Mathf.Max(v, 0.15f)); });
            // Saturation runs 0–100 on the slider and is divided by 100 for the colour; brightness
            // is held at least at 0.15.
            AddEyeSlider("Saturation", 0f, 100f, (h, s, v) => s * 100f,
                (cur, val) => { Hsv(cur, out float h, out _, out float v); return EyeColor.FromHsv(h, val / 100f, Mathf.Max(v, 0.15f)); });
            // Brightness starts at 5, so the slider itself cannot make the eye fully black.
            AddEyeSlider("Brightness", 5f, 100f, (h, s, v) => v * 100f,
                (cur, val) => { Hsv(cur, out float h, out float s, out _); return EyeColor.FromHsv(h, s, val / 100f); });
            // A chip showing the current eye colour, beside a button that returns the eyes to the
            // game's default.
            var fin = AddRow(46f);
            var chipGo = new GameObject("Chip", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            chipGo.transform.SetParent(fin, false);
            Anchor((RectTransform)chipGo.transform, 0f, 0.2f, 0.1f, 0.9f);
            var chip = chipGo.GetComponent<Image>();
            PlaceButton(MakeButton(fin, "Vanilla eyes", 0f, () => _draft.ResetEyes()), 0.24f, 0.62f);
            // The chip follows the draft; with no custom colour it shows a fixed brown.
            _refreshers.Add(() =>
            {
                var c = _draft.Current.Eyes;
                // Color32 channels are widened to a Color with full alpha.
                chip.color = c.HasValue ? (Color)new Color32(c.Value.R, c.Value.G, c.Value.B, 255) : new Color(0.35f, 0.25f, 0.2f, 1f);
            });
        }

        /// <summary>
        /// A label with &lt; and &gt; buttons around a centred value; the step sign is passed to
        /// the step action and read() supplies the text.
        /// </summary>
        private void AddCycler(string label, Func<string> read, Action<int> step)
        {
            var row = AddRow(40f);
            MakeText(Slot(row, "Label", 0f, 0.2f), label, 20, TextAlignmentOptions.Left, false, true);
            PlaceButton(MakeButton(row, "<", 0f, () => step(-1)), 0.22f, 0.32f);
            var val = MakeText(Slot(row, "Value", 0.34f, 0.76f), "", 20, TextAlignmentOptions.Center, false, true);
            PlaceButton(MakeButton(row, ">", 0f, () => step(+1)), 0.78f, 0.88f);
            // The value text is only updated through RefreshAll after the draft reports a change.
            _refreshers.Add(() => val.text = read());
        }

        /// <summary>
        /// The tattoo design and its ink each get their own cycler row.
        /// </summary>
        private void AddTattooSection()
        {
            AddCycler("Tattoo:", () => _draft.TattooLabel, d => _draft.CycleTattoo(d));
            AddCycler("Ink:", () => _draft.InkLabel, d => _draft.CycleInk(d));
        }

        /// <summary>
        /// Converts the draft's optional eye colour to HSV, with h in degrees 0–360 and s and v in
        /// 0–1, judging by how the sliders scale them.
        /// </summary>
        private static void Hsv(EyeColor? c, out float h, out float s, out float v)
        {
            // With no custom colour, a fixed starting point (hue 200, s 0.5, v 0.6) is used, so
            // the sliders always show a value.
            if (c == null) { h = 200f; s = 0.5f; v = 0.6f; return; }
            c.Value.ToHsv(out h, out s, out v);
        }

        /// <summary>
        /// read picks the HSV part shown on the slider. write builds a new colour from the current
        /// one and the slider value.
        /// </summary>
        private void AddEyeSlider(string label, float min, float max, Func<float, float, float, float> read, Func<EyeColor?, float, EyeColor> write)
        {
            var r = AddRow(34f);
            MakeText(Slot(r, "Label", 0f, 0.31f), label, 20, TextAlignmentOptions.Left, false, true);
            var slider = MakeSlider(r, min, max, true);
            PlaceSlider(slider, 0.33f, 1f);
            // Every user move writes a full colour into the draft; the draft's Changed hook then
            // refreshes all three sliders from it.
            slider.onValueChanged.AddListener(v => { if (_suppress) return; _draft.SetEyes(write(_draft.Current.Eyes, v)); });
            _refreshers.Add(() =>
            {
                Hsv(_draft.Current.Eyes, out float h, out float s, out float v);
                _suppress = true;
                // Clamped because a stored colour can hold a part below the slider's minimum, such
                // as brightness under 5%.
                slider.value = Mathf.Clamp(read(h, s, v), min, max);
                _suppress = false;
            });
        }

        /// <summary>
        /// Runs every refresher in registration order, so all controls match the draft.
        /// </summary>
        private void RefreshAll()
        {
            _suppress = true;
            // The finally clears the flag even if a refresher throws, so the sliders are not left
            // ignoring user input.
            try { foreach (var f in _refreshers) f(); }
            finally { _suppress = false; }
        }
    }
}
