/*
 * Builds a floating panel, the "dock", inside a game UI panel's content container, and fills it
 * with styled rows and buttons. GetOrCreatePanelHeaderDock creates the dock under the panel's
 * "Content" child, or reuses an existing one, and attaches an ImperialDockPositioner. In
 * LateUpdate the positioner decides whether to resize and re-place the dock from the visible
 * bounds of the container's other children, clamped to the root canvas. RefreshDockLayout hands
 * the positioner a rebuild callback, which it runs when the goods signature changes; HideDock
 * clears that callback and deactivates the dock. A Harmony postfix on PreviewPanel.Hide calls
 * HideDock, and all created UI shares one cached font and one lazily made white sprite.
 */
using System;
using Eremite;
using Eremite.Buildings;
using Eremite.Buildings.UI;
using Eremite.Windows;
using Eremite.WorldMap;
using Eremite.WorldMap.UI;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace ATS_ImperialLogistics.UI
{
    public static class ImperialUiHelper
    {
        /// <summary>
        /// Default child name used both to find and to create the dock, so HideDock and
        /// GetOrCreatePanelHeaderDock act on the same object only when given the same name.
        /// </summary>
        public const string DefaultDockName = "ImperialLogistics_Dock";

        /// <summary>
        /// Lazily built by GetPanelSprite and shared by the dock background and every button; each
        /// Image tints it through its own color.
        /// </summary>
        private static Sprite? _panelSprite;
        /// <summary>
        /// Set the first time a text with a font is found and never cleared, so every later label
        /// reuses that first font.
        /// </summary>
        private static TMP_FontAsset? _cachedFont;

        /// <summary>
        /// Returns null when nothing is cached yet and either context is null or no text with a
        /// font is found; CreateStyledButton then leaves TMP's default font in place.
        /// </summary>
        public static TMP_FontAsset? GetGameFont(Transform? context)
        {
            // Return the cached font immediately if available (caching across frames ensures performance)
            if (_cachedFont != null)
                return _cachedFont;

            if (context != null)
            {
                // Look up a standard TMP_Text component in the active UI context to borrow its asset
                var canvas = context.GetComponentInParent<Canvas>();
                // The true argument lets inactive text objects donate their font as well.
                var sampleText = canvas?.GetComponentInChildren<TMP_Text>(true) ?? context.GetComponentInChildren<TMP_Text>(true);
                if (sampleText != null && sampleText.font != null)
                {
                    _cachedFont = sampleText.font;
                }
            }

            return _cachedFont;
        }

        private static Sprite GetPanelSprite()
        {
            if (_panelSprite != null)
                return _panelSprite;

            // Simple solid white 4x4 texture
            Texture2D tex = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            // HideAndDontSave keeps the texture out of the scene, so it is not saved with it or
            // unloaded with it.
            tex.hideFlags = HideFlags.HideAndDontSave;
            var pixels = new Color[16];
            for (int i = 0; i < 16; i++) pixels[i] = Color.white;
            tex.SetPixels(pixels);
            tex.Apply();

            // The sprite covers the whole 4x4 texture with a centred pivot; being plain white, it
            // takes on any Image.color exactly.
            _panelSprite = Sprite.Create(tex, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            _panelSprite.hideFlags = HideFlags.HideAndDontSave;
            return _panelSprite;
        }

        /// <summary>
        /// Find looks only at direct children, so a nested "Content" is not found; callers compare
        /// the result with panelRoot to learn whether a separate container exists.
        /// </summary>
        public static Transform? ResolveContentTransform(Transform? panelRoot)
        {
            if (panelRoot == null) return null;
            // Target the game's visible 'Content' container, falling back to the panel root
            return panelRoot.Find("Content") ?? panelRoot;
        }

        /// <summary>
        /// Deactivates rather than destroys, so GetOrCreatePanelHeaderDock can find and reuse the
        /// same dock later.
        /// </summary>
        public static void HideDock(Transform? panelRoot, string dockName = DefaultDockName)
        {
            if (panelRoot == null) return;

            Transform? target = ResolveContentTransform(panelRoot);

            // Look in target or legacy panel root to keep cleanup idempotent
            Transform? dock = target?.Find(dockName);
            if (dock != null)
            {
                var positioner = dock.GetComponent<ImperialDockPositioner>();
                if (positioner != null)
                {
                    // Drops the rebuild callback so it cannot fire after re-enabling until
                    // RefreshDockLayout supplies a new one; this also resamples the goods
                    // signature.
                    positioner.SetRefreshCallback(null);
                }
                dock.gameObject.SetActive(false);
            }
            
            // A second place to look exists only when a Content child was found; otherwise target
            // and panelRoot are the same and the first search already covered it.
            if (target != panelRoot)
            {
                Transform? legacyDock = panelRoot.Find(dockName);
                if (legacyDock != null)
                {
                    legacyDock.gameObject.SetActive(false);
                }
            }
        }

        public static RectTransform GetOrCreatePanelHeaderDock(Transform? panelRoot, string dockName = DefaultDockName)
        {
            // Always parent Mastery docks directly in the panel content container to avoid being mangled by scroll rects
            RectTransform? contentRoot = (ResolveContentTransform(panelRoot) as RectTransform) ?? panelRoot as RectTransform;
            
            // Cleanup legacy docks left behind in previous builds under workshop card root
            if (contentRoot != null && panelRoot != null && contentRoot != panelRoot)
            {
                var legacy = panelRoot.Find(dockName);
                if (legacy != null)
                {
                    // Object.Destroy is deferred to the end of the frame, so the old object still
                    // exists for the rest of this frame.
                    UnityEngine.Object.Destroy(legacy.gameObject);
                }
            }

            // Only a dock that is a direct child of the container is reused, and it keeps whatever
            // active state it had.
            var existing = contentRoot?.Find(dockName) as RectTransform;
            if (existing != null)
            {
                // Signal the positioner to reanchor dynamically since headers change heights per workshop tab
                var positioner = existing.GetComponent<ImperialDockPositioner>();
                if (positioner != null)
                {
                    positioner.MarkDirty();
                }
                return existing;
            }

            // Every component is added at creation, so the GetComponent calls below always find
            // them; listing RectTransform makes the object a UI rect from the start.
            var go = new GameObject(dockName, typeof(RectTransform), typeof(LayoutElement), typeof(Image), typeof(Outline), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter), typeof(ImperialDockPositioner));
            var rt = go.GetComponent<RectTransform>();
            // Passing false keeps local values instead of world position, so the dock takes on the
            // container's scale and local coordinates.
            rt.SetParent(contentRoot, false);
            rt.localScale = Vector3.one;

            // Detach the floating dock from standard parent layout engines so it never squeezes the horizontal list
            go.GetComponent<LayoutElement>().ignoreLayout = true;

            // Float the dock relative to the root content parent's pivot
            rt.anchorMin = contentRoot.pivot;
            rt.anchorMax = contentRoot.pivot;
            // A top-right pivot makes the localPosition that the positioner sets name the dock's
            // top-right corner.
            rt.pivot = new Vector2(1f, 1f);
            rt.sizeDelta = new Vector2(340f, 34f); // Initial size, the positioner resizes it

            // Background styling
            var bg = go.GetComponent<Image>();
            bg.sprite = GetPanelSprite();
            // Dark, nearly opaque tint applied over the white sprite.
            bg.color = new Color(0.090f, 0.080f, 0.070f, 0.95f);

            var outline = go.GetComponent<Outline>();
            outline.effectColor = new Color(0.55f, 0.45f, 0.24f, 0.75f);
            // Outline draws at plus and minus both offsets, so a distance of (1, -1) gives a
            // one-unit border on all sides.
            outline.effectDistance = new Vector2(1f, -1f);

            // Children stretch to the dock width minus 8 units on each side, while heights follow
            // their preferred heights; expand-height is off so rows do not stretch to fill the
            // dock.
            var layout = go.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(8, 8, 6, 6);
            layout.spacing = 4f;
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            // Width is left to the positioner, which sets it with SetSizeWithCurrentAnchors;
            // height follows the stacked preferred heights, which RepositionNow reads after a
            // forced rebuild.
            var fit = go.GetComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // OnEnable already ran when the component was added, while no content rect was known,
            // so Initialize repeats the settle setup with the real rects.
            go.GetComponent<ImperialDockPositioner>().Initialize(contentRoot, rt);

            return rt;
        }

        /// <summary>
        /// Replaces any earlier callback, and null turns signature polling off; RepositionNow(true)
        /// places the dock at once without the horizontal screen clamp, and the clamp then follows
        /// from LateUpdate because MarkDirty requested a settled clamp.
        /// </summary>
        public static void RefreshDockLayout(RectTransform? dock, Action? liveRebuildCallback = null)
        {
            if (dock == null) return;

            // Reposition dynamically instead of performing immediate forced child-rebuilds that collapse height
            var positioner = dock.GetComponent<ImperialDockPositioner>();
            if (positioner != null)
            {
                positioner.SetRefreshCallback(liveRebuildCallback);
                positioner.MarkDirty();
                positioner.RepositionNow(true);
            }
        }

        /// <summary>
        /// Children share the row's width with 6 units between them and take their preferred
        /// heights.
        /// </summary>
        public static RectTransform CreateRow(Transform parent, string name = "Row")
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(HorizontalLayoutGroup));
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);

            var layout = go.GetComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset(0, 0, 0, 0);
            layout.spacing = 6f;
            layout.childAlignment = TextAnchor.MiddleCenter;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            return rt;
        }

        public static Button CreateStyledButton(Transform parent, string objectName, string labelRichText, bool interactable, Action onClick, float minWidth = 110f, float height = 24f, int fontSize = 12)
        {
            var go = new GameObject(objectName, typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            var rt = go.GetComponent<RectTransform>();
            rt.SetParent(parent, false);

            var layout = go.GetComponent<LayoutElement>();
            layout.minWidth = minWidth;
            layout.preferredHeight = height;
            layout.minHeight = height;

            var bg = go.GetComponent<Image>();
            bg.sprite = GetPanelSprite();
            // Enabled buttons get a warm brown base and disabled ones a dull grey; the ColorBlock
            // below multiplies this base.
            bg.color = interactable
                ? new Color(0.24f, 0.20f, 0.14f, 0.98f)
                : new Color(0.16f, 0.15f, 0.15f, 0.88f);

            var button = go.GetComponent<Button>();
            button.targetGraphic = bg;
            button.interactable = interactable;

            var colors = button.colors;
            colors.normalColor = Color.white;
            // Tint colours multiply the target graphic's colour, so components above 1 brighten
            // the base when hovered, and the pressed and disabled tints darken it.
            colors.highlightedColor = new Color(1.2f, 1.15f, 1.0f, 1.0f);
            colors.pressedColor = new Color(0.85f, 0.80f, 0.70f, 1.0f);
            colors.disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.88f);
            button.colors = colors;

            var labelGo = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
            var labelRt = labelGo.GetComponent<RectTransform>();
            labelRt.SetParent(rt, false);
            labelRt.anchorMin = Vector2.zero;
            labelRt.anchorMax = Vector2.one;
            // The label fills the button, inset by 8 units left and right and 2 units top and
            // bottom.
            labelRt.offsetMin = new Vector2(8f, 2f);
            labelRt.offsetMax = new Vector2(-8f, -2f);

            var label = labelGo.GetComponent<TextMeshProUGUI>();
            var gameFont = GetGameFont(parent);
            if (gameFont != null)
            {
                label.font = gameFont;
            }

            label.fontSize = fontSize;
            label.alignment = TextAlignmentOptions.Center;
            // Without wrapping, long text spills past the edges instead of breaking onto new
            // lines; the preferred width is grown below to make room.
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Overflow;
            label.richText = true;
            label.color = interactable ? new Color(0.96f, 0.91f, 0.78f) : new Color(0.72f, 0.70f, 0.67f);
            label.text = labelRichText;

            // Calculate post-text preferred width to prevent truncation
            float estimatedWidth = label.GetPreferredValues(labelRichText).x + 20f; // Add 20px padding
            // For example, text measuring 130 gives 150, and max(110, 150) = 150; text measuring
            // 40 gives 60, so the 110 minimum wins.
            layout.preferredWidth = Mathf.Max(minWidth, estimatedWidth);

            // Exceptions from onClick are caught and logged with the button's object name, so they
            // do not propagate out of the click event.
            button.onClick.AddListener(() =>
            {
                try
                {
                    onClick?.Invoke();
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogError($"UI button '{objectName}' click error: {ex}");
                }
            });

            // Dirty the parent float dock container to re-expand width automatically on text update
            var parentRect = parent.parent as RectTransform;
            // This is the button's grandparent, which is the dock when the button sits in a row
            // inside it (dock, row, button); a button placed directly in the dock does not mark
            // the dock dirty here.
            if (parentRect != null)
            {
                var positioner = parentRect.GetComponent<ImperialDockPositioner>();
                if (positioner != null)
                {
                    positioner.MarkDirty();
                }
            }

            return button;
        }

        public static void ClearChildren(Transform parent)
        {
            if (parent == null) return;

            // Iterating backwards keeps the remaining indices valid while children are detached.
            for (int i = parent.childCount - 1; i >= 0; i--)
            {
                var child = parent.GetChild(i);
                var childGo = child.gameObject;
                childGo.SetActive(false);
                // Destroy is deferred, so detaching first removes the child from childCount and
                // layout at once, and anything built in the same frame does not sit beside it.
                child.SetParent(null, false);
                UnityEngine.Object.Destroy(childGo);
            }
        }
    }

    /// <summary>
    /// Imperial UI float dock helper that tracks the live anchored position of the host content RectTransform without parenting.
    /// This allows the injected docks to scale, collapse, and follow workshop panel layouts interactively on Hide/Show rebinds.
    /// </summary>
    internal sealed class ImperialDockPositioner : MonoBehaviour
    {
        /// <summary>
        /// Container whose other children are measured; all bounds and the dock's localPosition are
        /// in this rect's local space.
        /// </summary>
        private RectTransform? _contentRect;
        private RectTransform? _dockRect;
        /// <summary>
        /// Direct child named "MainPanel"; when it is present and visible, its bounds alone set the
        /// dock's horizontal reference.
        /// </summary>
        private RectTransform? _mainPanelRect;
        /// <summary>
        /// Root canvas rect, looked up once on the first RepositionNow that finds it, and used for
        /// screen clamping.
        /// </summary>
        private RectTransform? _canvasRect;

        /// <summary>
        /// Run from LateUpdate when the goods signature changes; _isRebuilding keeps it from
        /// running again while a call is in progress.
        /// </summary>
        private Action? _liveRebuildCallback;
        private int _lastStockSignature;
        private Vector2 _lastContentSize;
        /// <summary>
        /// Means unknown; RepositionNow overwrites it with the current mask.
        /// </summary>
        private int _lastActiveChildMask = -1;
        private Vector3 _lastContentWorldPos;
        /// <summary>
        /// Number of upcoming LateUpdate frames that reposition unconditionally.
        /// </summary>
        private int _dirtyFrames = 5;
        /// <summary>
        /// Unscaled time until which the dock is treated as moving, so the horizontal screen clamp
        /// is skipped.
        /// </summary>
        private float _settleUntilTime;
        private bool _needsSettledClamp;
        /// <summary>
        /// Limits signature and layout polling to once every 0.45 seconds.
        /// </summary>
        private float _nextPeriodicCheckTime;
        private bool _isRebuilding;

        /// <summary>
        /// Shared by every instance as scratch arrays; each is filled and read within a single
        /// call.
        /// </summary>
        private static readonly Vector3[] WorldCorners = new Vector3[4];
        private static readonly Vector3[] CanvasCorners = new Vector3[4];

        public void Initialize(RectTransform contentRect, RectTransform dockRect)
        {
            _contentRect = contentRect;
            _dockRect = dockRect;
            // Find searches direct children only.
            _mainPanelRect = contentRect != null ? contentRect.Find("MainPanel") as RectTransform : null;
            _lastContentWorldPos = contentRect != null ? contentRect.position : Vector3.zero;
            _dirtyFrames = 5;
            _settleUntilTime = Time.unscaledTime + 0.45f;
            _needsSettledClamp = true;
        }

        /// <summary>
        /// Resampling the signature here means only changes made after this call trigger the
        /// callback.
        /// </summary>
        public void SetRefreshCallback(Action? liveRebuildCallback)
        {
            _liveRebuildCallback = liveRebuildCallback;
            _lastStockSignature = ATS_ImperialLogistics.Helpers.EconomyHelper.GetUpgradeGoodsSignature();
        }

        /// <summary>
        /// Runs on each reactivation, such as after HideDock, and restarts repositioning and
        /// settling from scratch.
        /// </summary>
        private void OnEnable()
        {
            _dirtyFrames = 5;
            _lastActiveChildMask = -1;
            _lastContentWorldPos = _contentRect != null ? _contentRect.position : Vector3.zero;
            _lastStockSignature = ATS_ImperialLogistics.Helpers.EconomyHelper.GetUpgradeGoodsSignature();
            
            // Enter settle state on activation to wait for sibling height changes
            _settleUntilTime = Time.unscaledTime + 0.45f;
            _needsSettledClamp = true;
            _nextPeriodicCheckTime = Time.unscaledTime + 0.25f;
        }

        /// <summary>
        /// Extends the settle window to at least 0.35 s from now without shortening a longer one,
        /// and asks for one full clamp once it ends.
        /// </summary>
        public void MarkDirty()
        {
            _dirtyFrames = 3;
            _settleUntilTime = Mathf.Max(_settleUntilTime, Time.unscaledTime + 0.35f);
            _needsSettledClamp = true;
        }

        /// <summary>
        /// Checks run in priority order: movement, dirty frames, waiting out the settle window, a
        /// single settled clamp, throttling, signature polling, then layout change. For example,
        /// after MarkDirty at t = 10.0 the next three frames reposition without the horizontal
        /// clamp, then nothing runs until 10.35, then one clamped reposition follows, and after
        /// that polling runs every 0.45 s.
        /// </summary>
        private void LateUpdate()
        {
            if (_dockRect == null || _contentRect == null || !_contentRect.gameObject.activeInHierarchy)
                return;

            // Detect host root movement
            Vector3 currentWorldPos = _contentRect.position;
            // A squared threshold of 0.01 means the container moved more than 0.1 units since the
            // last frame.
            bool isMoving = (currentWorldPos - _lastContentWorldPos).sqrMagnitude > 0.01f;
            if (isMoving)
            {
                _lastContentWorldPos = currentWorldPos;
                _dirtyFrames = Math.Max(_dirtyFrames, 2);
                _settleUntilTime = Mathf.Max(_settleUntilTime, Time.unscaledTime + 0.15f);
                _needsSettledClamp = true;
            }

            bool isInSettleWindow = isMoving || Time.unscaledTime < _settleUntilTime;

            if (_dirtyFrames > 0)
            {
                _dirtyFrames--;
                RepositionNow(isInSettleWindow);
                // A dirty frame outside the window already ran the full clamp, so the trailing
                // clamp is no longer needed.
                if (!isInSettleWindow)
                {
                    _needsSettledClamp = false;
                }
                return;
            }

            if (isInSettleWindow)
            {
                return;
            }

            // One-shot trailing clamp with full horizontal viewport constraints re-enabled after settling
            if (_needsSettledClamp)
            {
                _needsSettledClamp = false;
                RepositionNow(false);
                return;
            }

            if (Time.unscaledTime < _nextPeriodicCheckTime)
            {
                return;
            }
            _nextPeriodicCheckTime = Time.unscaledTime + 0.45f;

            // Poll for storehouse resource changes to update button affordability
            if (_liveRebuildCallback != null && !_isRebuilding && ATS_ImperialLogistics.Helpers.Svc.Active)
            {
                int currentSignature = ATS_ImperialLogistics.Helpers.EconomyHelper.GetUpgradeGoodsSignature();
                if (currentSignature != _lastStockSignature)
                {
                    _lastStockSignature = currentSignature;
                    _isRebuilding = true;
                    try
                    {
                        _liveRebuildCallback();
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogWarning($"Error refreshing dock affordability: {ex.Message}");
                    }
                    finally
                    {
                        _isRebuilding = false;
                    }
                    
                    // Returning skips the layout check on this tick; it runs again at the next
                    // poll.
                    return;
                }
            }

            int mask = ComputeActiveChildMask();
            Vector2 size = _contentRect.rect.size;

            // Repositions when any child toggles its active state or the container's size changes
            // by more than about 0.71 units (squared 0.5).
            if (mask != _lastActiveChildMask || (size - _lastContentSize).sqrMagnitude > 0.5f)
            {
                RepositionNow();
            }
        }

        /// <summary>
        /// Not a bit mask but a position-sensitive hash: it starts at 17 and, for each child other
        /// than the dock, multiplies by 31 and adds 1 if active. For two children, active then
        /// inactive: 17*31+1 = 528, then 528*31+0 = 16368. Large counts wrap in C#'s default
        /// unchecked arithmetic.
        /// </summary>
        private int ComputeActiveChildMask()
        {
            if (_contentRect == null) return 0;

            int count = _contentRect.childCount;
            int mask = 17;

            for (int i = 0; i < count; i++)
            {
                Transform child = _contentRect.GetChild(i);
                if (child == _dockRect)
                    continue;

                int bit = child.gameObject.activeSelf ? 1 : 0;
                mask = (mask * 31) + bit;
            }

            return mask;
        }

        /// <summary>
        /// Records the baseline that LateUpdate compares against, measures visible content, sizes
        /// the dock, then places its top-right corner below the content and clamps it to the
        /// canvas.
        /// </summary>
        public void RepositionNow(bool skipHorizontalScreenClamp = false)
        {
            if (_contentRect == null || _dockRect == null)
                return;

            _lastActiveChildMask = ComputeActiveChildMask();
            _lastContentSize = _contentRect.rect.size;
            _lastContentWorldPos = _contentRect.position;

            if (_mainPanelRect == null)
            {
                _mainPanelRect = _contentRect.Find("MainPanel") as RectTransform;
            }

            // Scan the actual rendered content hierarchy in Content-local coordinates (clipped to scroll viewports)
            bool hasMainPanel = false;
            // Sentinel extremes, replaced by the first rect that is included.
            float mainMinX = float.MaxValue, mainMaxX = float.MinValue, mainMinY = float.MaxValue, mainMaxY = float.MinValue;

            bool hasAny = false;
            float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;

            if (_canvasRect == null)
            {
                // rootCanvas makes the clamp use the outermost canvas, not a nested one.
                var canvas = _contentRect.GetComponentInParent<Canvas>()?.rootCanvas;
                if (canvas != null)
                {
                    _canvasRect = canvas.transform as RectTransform;
                }
            }

            int childCount = _contentRect.childCount;
            for (int i = 0; i < childCount; i++)
            {
                Transform child = _contentRect.GetChild(i);
                if (child == _dockRect || !child.gameObject.activeSelf)
                    continue;

                // MainPanel bounds are kept separately for the horizontal reference and are also
                // merged into the overall bounds.
                if (child == _mainPanelRect)
                {
                    AccumulateVisibleBounds(child, ref hasMainPanel, ref mainMinX, ref mainMaxX, ref mainMinY, ref mainMaxY);
                    if (hasMainPanel)
                    {
                        IncludeMinMax(mainMinX, mainMaxX, mainMinY, mainMaxY, ref hasAny, ref minX, ref maxX, ref minY, ref maxY);
                    }
                }
                else
                {
                    AccumulateVisibleBounds(child, ref hasAny, ref minX, ref maxX, ref minY, ref maxY);
                }
            }

            // With no visible content the dock keeps its previous size and position.
            if (!hasAny)
                return;

            float referenceLeft = hasMainPanel ? mainMinX : minX;
            float referenceRight = hasMainPanel ? mainMaxX : maxX;
            // For example, a main panel from -200 to 150 gives a width of 350, while one only 100
            // wide is raised to 260.
            float referenceWidth = Mathf.Max(260f, referenceRight - referenceLeft);

            // Dynamically fit the reserved width to the actual stacked fitter floating preferred width within the viewport limits
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(_dockRect);
            float preferredStackWidth = UnityEngine.UI.LayoutUtility.GetPreferredWidth(_dockRect);
            // The dock is never narrower than its content's preferred width; a reference of 350
            // with a preferred width of 410 gives 410.
            float targetDockWidth = Mathf.Max(referenceWidth, preferredStackWidth);
            _dockRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, targetDockWidth);

            // Rebuild layout immediately after resizing width so height calculates based on the final desired reserved width
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(_dockRect);
            // Height comes from the second rebuild, with a floor of 32.
            float stackHeight = Mathf.Max(32f, _dockRect.rect.height);

            // Determine pivot placement below the content & clamp to viewport frame
            float desiredX = referenceRight; 
            float desiredTopY = minY - 8f;

            if (_canvasRect != null)
            {
                _canvasRect.GetWorldCorners(CanvasCorners);
                Vector3 canvasWorldMinCorner = CanvasCorners[0]; // bottom-left
                Vector3 canvasWorldMaxCorner = CanvasCorners[2]; // top-right

                // Converting the canvas corners into content-local space lets them be compared
                // directly with the desired coordinates.
                Vector3 canvasLocalMin = _contentRect.InverseTransformPoint(canvasWorldMinCorner);
                Vector3 canvasLocalMax = _contentRect.InverseTransformPoint(canvasWorldMaxCorner);

                // Horizontal viewport clamps (skip during drag/settle frames to prevent visual horizontal jumping)
                if (!skipHorizontalScreenClamp)
                {
                    // Keeps the right edge at least 10 units inside the canvas's right side.
                    desiredX = Mathf.Min(desiredX, canvasLocalMax.x - 10f);
                }

                // Clamp vertical: if dock overflows the bottom viewport boundary, place it to the left of the content
                if (desiredTopY - stackHeight < canvasLocalMin.y + 18f)
                {
                    desiredX = minX - 8f; // Position cleanly to the left of the content panel
                    float panelTopLocalY = hasMainPanel ? mainMaxY : maxY;
                    desiredTopY = Mathf.Min(panelTopLocalY, canvasLocalMax.y - 75f); // drop 75px below panel header
                }

                // Horizontal left clamp to the full dock width (skip during transitional frames to prevent teleport jumping)
                if (!skipHorizontalScreenClamp)
                {
                    // With a right pivot the left edge is desiredX minus the width, so this keeps
                    // the left edge 10 units inside the canvas; when there is no room on the left,
                    // it pushes the dock back over the content.
                    desiredX = Mathf.Max(desiredX, canvasLocalMin.x + targetDockWidth + 10f);
                }
            }

            // Reanchor pivot cleanly at Content pivot
            _dockRect.anchorMin = _contentRect.pivot;
            _dockRect.anchorMax = _contentRect.pivot;
            _dockRect.pivot = new Vector2(1f, 1f);
            // localPosition is measured from the container's pivot, in the same local space as the
            // scanned bounds.
            _dockRect.localPosition = new Vector3(desiredX, desiredTopY, 0f);

            // Keep as last sibling in content to guarantee maximum render layering
            _dockRect.SetAsLastSibling();
        }

        /// <summary>
        /// Merges one box into an accumulator; the first merge copies the box so the sentinel
        /// values are never compared.
        /// </summary>
        private static void IncludeMinMax(
            float srcMinX, float srcMaxX, float srcMinY, float srcMaxY,
            ref bool dstHas,
            ref float dstMinX, ref float dstMaxX, ref float dstMinY, ref float dstMaxY)
        {
            if (!dstHas)
            {
                dstMinX = srcMinX;
                dstMaxX = srcMaxX;
                dstMinY = srcMinY;
                dstMaxY = srcMaxY;
                dstHas = true;
            }
            else
            {
                if (srcMinX < dstMinX) dstMinX = srcMinX;
                if (srcMaxX > dstMaxX) dstMaxX = srcMaxX;
                if (srcMinY < dstMinY) dstMinY = srcMinY;
                if (srcMaxY > dstMaxY) dstMaxY = srcMaxY;
            }
        }

        /// <summary>
        /// Recursive scan: each node is skipped if inactive by activeSelf, and parents have already
        /// passed that check. A clipping node adds only its own rect and stops, so content scrolled
        /// or masked out of view does not widen the bounds. Other nodes add their rect when they
        /// have an enabled Graphic with alpha above 0.02, then always recurse, even when they have
        /// no RectTransform.
        /// </summary>
        private void AccumulateVisibleBounds(
            Transform? node,
            ref bool hasAny,
            ref float minX,
            ref float maxX,
            ref float minY,
            ref float maxY)
        {
            if (node == null || node == _dockRect || !node.gameObject.activeSelf)
                return;

            var rt = node as RectTransform;
            if (rt != null)
            {
                bool isClipping = node.GetComponent<UnityEngine.UI.ScrollRect>() != null ||
                                  node.GetComponent<UnityEngine.UI.Mask>() != null ||
                                  node.GetComponent<UnityEngine.UI.RectMask2D>() != null;

                if (isClipping)
                {
                    IncludeRect(rt, ref hasAny, ref minX, ref maxX, ref minY, ref maxY);
                    return;
                }
                else
                {
                    var graphic = node.GetComponent<UnityEngine.UI.Graphic>();
                    if (graphic != null && graphic.enabled && graphic.color.a > 0.02f)
                    {
                        IncludeRect(rt, ref hasAny, ref minX, ref maxX, ref minY, ref maxY);
                    }
                }
            }

            int childCount = node.childCount;
            for (int i = 0; i < childCount; i++)
            {
                AccumulateVisibleBounds(node.GetChild(i), ref hasAny, ref minX, ref maxX, ref minY, ref maxY);
            }
        }

        private void IncludeRect(
            RectTransform rt,
            ref bool hasAny,
            ref float minX,
            ref float maxX,
            ref float minY,
            ref float maxY)
        {
            // Rects 1 unit wide or high, or smaller, are ignored, so empty or zero-size containers
            // do not stretch the bounds.
            if (rt.rect.width <= 1f || rt.rect.height <= 1f)
                return;

            // All four world corners are converted, so a rotated or scaled rect still yields a
            // correct axis-aligned box in content space.
            rt.GetWorldCorners(WorldCorners);
            for (int i = 0; i < 4; i++)
            {
                // _contentRect is non-null here because this is reached only through
                // RepositionNow, after its null check.
                Vector3 localPos = _contentRect!.InverseTransformPoint(WorldCorners[i]);
                if (!hasAny)
                {
                    minX = maxX = localPos.x;
                    minY = maxY = localPos.y;
                    hasAny = true;
                }
                else
                {
                    if (localPos.x < minX) minX = localPos.x;
                    if (localPos.x > maxX) maxX = localPos.x;
                    if (localPos.y < minY) minY = localPos.y;
                    if (localPos.y > maxY) maxY = localPos.y;
                }
            }
        }
    }

    /// <summary>
    /// Safeguard and cleanup patches to hide Imperial Logistics floating UI docks when vanilla panels close.
    /// </summary>
    [HarmonyPatch]
    internal static class ImperialUiPatches
    {
        /// <summary>
        /// Runs after PreviewPanel.Hide, passing the panel's own transform as the root, so HideDock
        /// covers both its "Content" child and the panel itself; exceptions are logged with their
        /// message only and are not rethrown.
        /// </summary>
        [HarmonyPatch(typeof(Eremite.Buildings.UI.PreviewPanel), "Hide")]
        [HarmonyPostfix]
        private static void PreviewPanel_Hide_Postfix(Eremite.Buildings.UI.PreviewPanel __instance)
        {
            try
            {
                if (__instance != null)
                {
                    ImperialUiHelper.HideDock(__instance.transform);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning($"Error hiding Imperial UI dock: {ex.Message}");
            }
        }
    }
}
