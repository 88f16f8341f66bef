/*
 * Rewrites the in-game views counter so that, when the option is on and ModCompat reports no
 * external score HUD, a second smaller line shows the raw quota score, and it enlarges the
 * surrounding panel to fit. The first time a UI_Views instance is seen, CacheLayoutTargets scans
 * the root canvas for the smallest background graphic around the text, the header row above it and
 * the next-step objective text. Before any of these are moved, their original geometry is
 * snapshotted in a weak table. ApplyBoxLayout and ApplyBoxGeometry then grow the panel down and to
 * the right and push the objective text lower. Turning the option off, ResetCache and language
 * switches all restore or rebuild from those snapshots through the shared static fields.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CurvedUI;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

namespace CW_NativeOptionsAudioVideo;

[HarmonyPatch(typeof(UI_Views), "Update")]
internal static class TrueScoreUiViewsPatch
{
    /// <summary>
    /// Each RectTransform gets one snapshot, taken on first touch and never replaced. Later
    /// restores therefore always return to the pre-mod geometry, and the weak keys let destroyed UI
    /// objects drop out of the table.
    /// </summary>
    private static readonly ConditionalWeakTable<RectTransform, OrigRectSnapshot> OrigRects = new();
    private static readonly AccessTools.FieldRef<UI_Views, TMP_Text> TextRef =
        AccessTools.FieldRefAccess<UI_Views, TMP_Text>("text");
    private static readonly AccessTools.FieldRef<UI_Views, string> ViewsLabelRef =
        AccessTools.FieldRefAccess<UI_Views, string>("m_ViewsText");
    private static readonly AccessTools.FieldRef<NextStepUI, TextMeshProUGUI?> ObjectiveTextRef =
        AccessTools.FieldRefAccess<NextStepUI, TextMeshProUGUI?>("objectiveText");

    /// <summary>
    /// Together with _lastQuota, _lastTarget and _lastFormattedText this caches the last text
    /// written, so Postfix reformats only on change. The values -1 and null force the next frame to
    /// rewrite.
    /// </summary>
    private static bool _lastEnabled;
    private static int _lastQuota = -1;
    private static int _lastTarget = -1;
    private static string? _lastFormattedText;
    /// <summary>
    /// This is the UI_Views whose targets are cached. When Postfix receives a different instance,
    /// the whole target search runs again.
    /// </summary>
    private static UI_Views? _trackedViews;
    private static RectTransform? _boxRt;
    /// <summary>
    /// True when the views object sits inside the chosen box. In that case the box's direct
    /// children are pinned back to their on-screen positions after every resize.
    /// </summary>
    private static bool _boxIsAncestor;
    private static RectTransform? _txtRt;
    private static RectTransform? _objectiveRt;
    private static Vector3 _origObjectivePos;
    private static CurvedUITMP? _objectiveCurvedTmp;
    internal static RectTransform? StatusHeaderRt;
    internal static TextMeshProUGUI? StatusHeaderTmp;
    /// <summary>Parent that holds the Total (header) HUD row.</summary>
    internal static Transform? StatusContainer;
    /// <summary>
    /// Original local positions of the box's direct children. The list is filled only when
    /// _boxIsAncestor is true, and ResetCache and ApplyBoxGeometry restore from it.
    /// </summary>
    private static readonly List<(RectTransform Rt, Vector3 OrigLocalPos)> _origBoxChildren = new(8);
    private sealed class OrigRectSnapshot
    {
        public Vector2 OffsetMin;
        public Vector2 OffsetMax;
        public Vector2 SizeDelta;
        public Vector3 LocalPosition;
    }

    /// <summary>Next-step HUD root — shifted down while the FPS badge is on.</summary>
    private static RectTransform? _nextStepRootRt;
    private static bool _fpsOffsetApplied;
    /// <summary>
    /// Current expanded state. ApplyBoxLayout returns early when the requested state already
    /// matches, so this must be cleared before a forced relayout.
    /// </summary>
    private static bool _layoutExpanded;
    /// <summary>
    /// Set when the box's parent has a VerticalLayoutGroup. The parent then places the box itself,
    /// so manual position compensation is skipped and the layout is rebuilt instead.
    /// </summary>
    private static bool _hasVerticalLayout;
    /// <summary>
    /// If no box was found, Postfix retries the target search at most 4 times, 0.5 seconds apart in
    /// unscaled time.
    /// </summary>
    private static int _layoutRetryCount;
    private static float _nextLayoutRetryTime;
    /// <summary>
    /// These are canvas-local units. ExtraBoxHeight is divided by the box's Y scale before use, so
    /// with a scale of 0.5 the box grows by 52 local units and still gains 26 on screen.
    /// </summary>
    private const float ExtraBoxHeight = 26f;
    private const float ObjectiveDownShift = 30f;
    private const float FpsHudDownShift = 42f;

    /// <summary>
    /// Returns the stored snapshot, or captures the current values when none exists. The first call
    /// must happen before a rect is modified, which is why CacheLayoutTargets calls this on every
    /// target as soon as it finds it.
    /// </summary>
    private static OrigRectSnapshot GetOrCaptureOrig(RectTransform rt)
    {
        if (OrigRects.TryGetValue(rt, out var snap))
            return snap;
        snap = new OrigRectSnapshot
        {
            OffsetMin = rt.offsetMin,
            OffsetMax = rt.offsetMax,
            SizeDelta = rt.sizeDelta,
            LocalPosition = rt.localPosition,
        };
        OrigRects.Add(rt, snap);
        return snap;
    }

    /// <summary>
    /// Puts the box, its recorded children, the objective text and the next-step root back at their
    /// snapshot positions. It then drops every cached reference and counter, so the next Postfix
    /// starts a fresh target search.
    /// </summary>
    internal static void ResetCache()
    {
        if (_boxRt != null)
        {
            var o = GetOrCaptureOrig(_boxRt);
            _boxRt.offsetMin = o.OffsetMin;
            _boxRt.offsetMax = o.OffsetMax;
            _boxRt.localPosition = o.LocalPosition;
            if (_boxIsAncestor)
            {
                for (int i = 0; i < _origBoxChildren.Count; i++)
                {
                    var pair = _origBoxChildren[i];
                    if (pair.Rt != null)
                        pair.Rt.localPosition = pair.OrigLocalPos;
                }
            }
        }
        if (_objectiveRt != null)
            _objectiveRt.localPosition = GetOrCaptureOrig(_objectiveRt).LocalPosition;
        if (_nextStepRootRt != null)
            _nextStepRootRt.localPosition = GetOrCaptureOrig(_nextStepRootRt).LocalPosition;
        _trackedViews = null;
        _boxRt = null;
        _txtRt = null;
        _objectiveRt = null;
        _objectiveCurvedTmp = null;
        _nextStepRootRt = null;
        _fpsOffsetApplied = false;
        _origBoxChildren.Clear();
        _layoutExpanded = false;
        _hasVerticalLayout = false;
        _layoutRetryCount = 0;
        _nextLayoutRetryTime = 0f;
        _lastQuota = -1;
        _lastTarget = -1;
        _lastFormattedText = null;
        StatusHeaderRt = null;
        StatusHeaderTmp = null;
        StatusContainer = null;
    }

    internal static void OnLanguageSwitched()
    {
        // Clearing the cached text makes the next Postfix rebuild the string with the new
        // language's views label.
        _lastQuota = -1;
        _lastTarget = -1;
        _lastFormattedText = null;
        if (_trackedViews != null)
        {
            var txt = TextRef(_trackedViews);
            // _layoutExpanded is cleared first so that ApplyBoxLayout(true) takes the full resize
            // path instead of its early return. This re-measures the box width against the text.
            if (txt != null && _layoutExpanded)
            {
                _layoutExpanded = false;
                ApplyBoxLayout(true, txt);
            }
        }
        HudOverlay.InvalidateHelmetFpsBadge();
    }

    /// <summary>Shift the whole Total HUD down while the FPS badge is on to prevent overlap.</summary>
    internal static void SetFpsHudOffsetActive(bool active)
    {
        if (_nextStepRootRt == null) return;
        // The target position is always derived from the snapshot, so repeated calls never stack
        // the 42-unit shift. The call is skipped when both the flag and the position already
        // match, within 0.1 units because the check is sqrMagnitude < 0.01.
        var orig = GetOrCaptureOrig(_nextStepRootRt).LocalPosition;
        Vector3 want = active ? new Vector3(orig.x, orig.y - FpsHudDownShift, orig.z) : orig;
        if (_fpsOffsetApplied == active && (_nextStepRootRt.localPosition - want).sqrMagnitude < 0.01f)
            return;
        _fpsOffsetApplied = active;
        _nextStepRootRt.localPosition = want;
        // After the move, every curved vertex effect, graphic and CurvedUITMP under the root is
        // flagged for regeneration so the curved meshes follow the new position.
        foreach (var vfx in _nextStepRootRt.GetComponentsInChildren<CurvedUIVertexEffect>(true))
            if (vfx != null) vfx.CurvingRequired = true;
        foreach (var g in _nextStepRootRt.GetComponentsInChildren<Graphic>(true))
            if (g != null) g.SetVerticesDirty();
        foreach (var c in _nextStepRootRt.GetComponentsInChildren<CurvedUITMP>(true))
            if (c != null) HudFovScalePatch.RefreshCurvedTmp(c);
    }

    /// <summary>
    /// Clears the previous targets, then measures everything in the local space of the root canvas.
    /// If there is no root canvas it uses the UserInterface singleton's transform, and if that is
    /// missing too, the scene root.
    /// </summary>
    private static void CacheLayoutTargets(UI_Views views, TMP_Text txt)
    {
        _trackedViews = views;
        _boxRt = null;
        _boxIsAncestor = false;
        _txtRt = txt.rectTransform;
        _origBoxChildren.Clear();
        _objectiveRt = null;
        _layoutExpanded = false;
        _hasVerticalLayout = false;
        StatusHeaderRt = null;
        StatusHeaderTmp = null;
        StatusContainer = null;

        var txtCanvas = txt.canvas != null ? txt.canvas.rootCanvas : null;
        var layoutRoot = txtCanvas != null
            ? txtCanvas.transform
            : Singleton<UserInterface>.Instance != null
                ? Singleton<UserInterface>.Instance.transform
                : views.transform.root;

        // When a UI_Days Left widget exists, it becomes the reference point for the box search,
        // and its children are excluded from the header search.
        var daysLeft = layoutRoot.GetComponentInChildren<UI_DaysLeft>(true);
        var nextStep = Singleton<UserInterface>.Instance != null ? Singleton<UserInterface>.Instance.nextStepUI : null;
        TextMeshProUGUI? objectiveTmp = nextStep != null ? ObjectiveTextRef(nextStep) : null;

        var worldCorners = new Vector3[4];
        // GetWorldCorners returns bottom-left at index 0 and top-right at index 2. The reference
        // point is the text's horizontal center at its top edge.
        _txtRt.GetWorldCorners(worldCorners);
        Vector3 txtLocalLeftBottom = layoutRoot.InverseTransformPoint(worldCorners[0]);
        Vector3 txtLocalRightTop = layoutRoot.InverseTransformPoint(worldCorners[2]);
        Vector3 txtLocalCenter = new Vector3((txtLocalLeftBottom.x + txtLocalRightTop.x) * 0.5f, txtLocalRightTop.y, 0f);
        float txtLocalLeft = Mathf.Min(txtLocalLeftBottom.x, txtLocalRightTop.x);
        float txtLocalTop = Mathf.Max(txtLocalLeftBottom.y, txtLocalRightTop.y);

        if (daysLeft != null)
        {
            var daysRt = daysLeft.transform as RectTransform;
            if (daysRt != null)
            {
                daysRt.GetWorldCorners(worldCorners);
                Vector3 dayLocalLeftBottom = layoutRoot.InverseTransformPoint(worldCorners[0]);
                Vector3 dayLocalRightTop = layoutRoot.InverseTransformPoint(worldCorners[2]);
                // The days-left widget's center, left edge and top edge replace the text's as the
                // anchor.
                txtLocalCenter = (dayLocalLeftBottom + dayLocalRightTop) * 0.5f;
                txtLocalLeft = Mathf.Min(dayLocalLeftBottom.x, dayLocalRightTop.x);
                txtLocalTop = Mathf.Max(dayLocalLeftBottom.y, dayLocalRightTop.y);
            }
        }

        var rootRt = layoutRoot as RectTransform;
        // When the root rect is missing or narrower or shorter than 10 units, 1920x1080 is assumed
        // for the size limits below.
        float canvasW = rootRt != null && rootRt.rect.width > 10f ? rootRt.rect.width : 1920f;
        float canvasH = rootRt != null && rootRt.rect.height > 10f ? rootRt.rect.height : 1080f;
        Graphic? enclosingGraphic = null;
        float bestArea = float.MaxValue;
        float bestLocalLeft = txtLocalLeft;
        float bestLocalTop = txtLocalTop;

        // Candidate boxes are active non-text graphics not named with the CWMod_ prefix. Each must
        // be at least 80x28, at most 72% of the canvas width and 50% of its height, and contain
        // the anchor within a 25-unit margin. The smallest area wins, so a 300x60 panel (area
        // 18000) beats a 600x200 backdrop (area 120000) around the same point.
        foreach (var g in layoutRoot.GetComponentsInChildren<Graphic>(true))
        {
            if (g == null || g is TMP_Text || !g.gameObject.activeInHierarchy)
                continue;
            if (g.name.StartsWith("CWMod_", StringComparison.Ordinal))
                continue;
            var gr = g.transform as RectTransform;
            if (gr == null) continue;
            gr.GetWorldCorners(worldCorners);
            Vector3 lb = layoutRoot.InverseTransformPoint(worldCorners[0]);
            Vector3 rt = layoutRoot.InverseTransformPoint(worldCorners[2]);
            float w = Mathf.Abs(rt.x - lb.x);
            float h = Mathf.Abs(rt.y - lb.y);
            if (w < 80f || h < 28f || w > canvasW * 0.72f || h > canvasH * 0.5f)
                continue;
            float gLocalLeft = Mathf.Min(lb.x, rt.x);
            float gLocalRight = Mathf.Max(lb.x, rt.x);
            float gLocalBottom = Mathf.Min(lb.y, rt.y);
            float gLocalTop = Mathf.Max(lb.y, rt.y);
            if (txtLocalCenter.x < gLocalLeft - 25f || txtLocalCenter.x > gLocalRight + 25f)
                continue;
            if (txtLocalCenter.y < gLocalBottom - 25f || txtLocalCenter.y > gLocalTop + 25f)
                continue;
            float area = w * h;
            if (area < bestArea)
            {
                bestArea = area;
                enclosingGraphic = g;
                bestLocalLeft = gLocalLeft;
                bestLocalTop = gLocalTop;
            }
        }

        if (enclosingGraphic != null)
        {
            if (enclosingGraphic.transform is RectTransform er)
            {
                _boxRt = er;
                // Decides whether the box's direct children must be pinned when it resizes.
                _boxIsAncestor = views.transform.IsChildOf(er);
                // Snapshot taken now, before any geometry change.
                GetOrCaptureOrig(er);
                _hasVerticalLayout = er.parent != null && er.parent.GetComponent<VerticalLayoutGroup>() != null;
                if (_boxIsAncestor)
                {
                    for (int i = 0; i < er.childCount; i++)
                    {
                        if (er.GetChild(i) is RectTransform child)
                            _origBoxChildren.Add((child, GetOrCaptureOrig(child).LocalPosition));
                    }
                }
            }
        }

        // Locate the Total / header row (above the views numbers) so the expanded body
        // hangs off the FEET of its glyphs — always flush whatever the row looks like.
        var allTmps = layoutRoot.GetComponentsInChildren<TextMeshProUGUI>(true);
        // Header score is the vertical gap between a text's center and the box top, plus half the
        // left-edge difference. For example, a text centered 40 units above the top with its left
        // edge 20 units off scores 40 + 10 = 50, and the lowest score wins.
        float bestHeaderDist = float.MaxValue;
        for (int i = 0; i < allTmps.Length; i++)
        {
            var t = allTmps[i];
            // Skips the views text itself, inactive texts, texts created under CWMod_ parents, the
            // days-left widget and the objective text, so none of them can be chosen as the
            // header.
            if (t == null || t == txt || !t.gameObject.activeInHierarchy) continue;
            if (t.transform.parent != null && t.transform.parent.name.StartsWith("CWMod_", StringComparison.Ordinal)) continue;
            if (daysLeft != null && t.transform.IsChildOf(daysLeft.transform)) continue;
            if (objectiveTmp != null && (t == objectiveTmp || t.transform.IsChildOf(objectiveTmp.transform))) continue;
            t.rectTransform.GetWorldCorners(worldCorners);
            Vector3 lb = layoutRoot.InverseTransformPoint(worldCorners[0]);
            Vector3 rt = layoutRoot.InverseTransformPoint(worldCorners[2]);
            float tLocalLeft = Mathf.Min(lb.x, rt.x);
            float heightAboveTop = (lb.y + rt.y) * 0.5f - bestLocalTop;
            float leftDiff = Mathf.Abs(tLocalLeft - bestLocalLeft);
            // Header sits just above the views row (shallow upward gap) and hangs off
            // the same left edge — stay tight to the header so no row wraps in between.
            if (heightAboveTop <= -10f || heightAboveTop >= 180f || leftDiff >= 180f)
                continue;
            float dist = Mathf.Abs(heightAboveTop) + leftDiff * 0.5f;
            if (dist < bestHeaderDist)
            {
                bestHeaderDist = dist;
                StatusHeaderTmp = t;
                StatusHeaderRt = t.rectTransform;
                StatusContainer = t.transform.parent;
            }
        }

        // Fallback: the total row is drawn inside the parchment box itself.
        if (StatusHeaderRt == null && _boxRt != null)
        {
            // Without a separate header, the box itself and the views text stand in as the header
            // row.
            StatusHeaderRt = _boxRt;
            StatusHeaderTmp = txt as TextMeshProUGUI;
            StatusContainer = _boxRt.parent;
        }

        var nextRt = nextStep != null ? nextStep.transform as RectTransform : null;
        // The next-step root is stored for SetFpsHudOffsetActive. Clearing the flag makes the next
        // call compare against the snapshot again.
        if (nextRt != null)
        {
            _nextStepRootRt = nextRt;
            GetOrCaptureOrig(nextRt);
            _fpsOffsetApplied = false;
        }
        if (objectiveTmp != null)
        {
            var objRt = objectiveTmp.rectTransform;
            // The objective text is shifted only when it lies outside the chosen box.
            if (_boxRt == null || !objRt.IsChildOf(_boxRt))
            {
                _objectiveRt = objRt;
                _origObjectivePos = GetOrCaptureOrig(objRt).LocalPosition;
                _objectiveCurvedTmp = objRt.GetComponentInChildren<CurvedUITMP>(true);
            }
        }
    }

    /// <summary>
    /// Converts the right edge of the rendered text into the box parent's space and compares it
    /// with the box's right edge plus a 14-unit margin. For example, text ending at 412 against a
    /// box edge at 400 needs 26 extra, while a result of 600 is capped at 180. The result is 0 when
    /// the text is under 5 units wide or the overflow is 2 or less. Callers reset the box to its
    /// original geometry first, so the comparison uses the unexpanded edge.
    /// </summary>
    private static float MeasureRequiredExtraWidth(TMP_Text txt, RectTransform boxRt, OrigRectSnapshot origBox)
    {
        var parent = boxRt.parent;
        if (parent == null)
            return 0f;

        // Measure the ACTUAL (wrapped) text: use the widest wrapped line, not the full
        // single-line width, so the panel cannot be blown up to the whole scroll length.
        txt.ForceMeshUpdate(true, true);
        var textBounds = txt.textBounds;
        if (textBounds.size.x <= 5f)
            return 0f;

        var worldRight = txt.rectTransform.TransformPoint(new Vector3(textBounds.max.x, 0f, 0f));
        var parentLocalRight = parent.InverseTransformPoint(worldRight).x;
        var worldCorners = new Vector3[4];
        boxRt.GetWorldCorners(worldCorners);
        var parentLocalOrigRight = parent.InverseTransformPoint(worldCorners[2]).x;
        float requiredExtra = parentLocalRight + 14f - parentLocalOrigRight;
        if (requiredExtra <= 2f)
            return 0f;

        const float maxW = 180f;
        return Mathf.Min(requiredExtra, maxW);
    }

    /// <summary>
    /// Always restores the snapshot offsets, position and child positions first, so repeated calls
    /// never compound. When expanded, it lowers the bottom edge, widens the right edge when the
    /// extra width exceeds 0.5, and then adds back any shift of the top-left corner measured in
    /// parent space.
    /// </summary>
    private static void ApplyBoxGeometry(bool expanded, TMP_Text txt, float extraWidthParent)
    {
        if (_boxRt == null)
            return;

        var orig = GetOrCaptureOrig(_boxRt);
        var parent = _boxRt.parent;
        _boxRt.offsetMin = orig.OffsetMin;
        _boxRt.offsetMax = orig.OffsetMax;
        _boxRt.localPosition = orig.LocalPosition;

        if (_boxIsAncestor)
        {
            for (int i = 0; i < _origBoxChildren.Count; i++)
            {
                var pair = _origBoxChildren[i];
                if (pair.Rt != null)
                    pair.Rt.localPosition = pair.OrigLocalPos;
            }
        }

        if (expanded)
        {
            var worldCornersBefore = new Vector3[4];
            _boxRt.GetWorldCorners(worldCornersBefore);
            Vector3 topLeftBefore = parent != null
                ? parent.InverseTransformPoint(worldCornersBefore[1])
                : worldCornersBefore[1];

            List<Vector3>? siblingWorldsBefore = null;
            // Children's world positions are recorded before the resize and reassigned afterwards,
            // so rows inside the box stay put on screen. Destroyed entries record Vector3.zero
            // only to keep the indexes aligned with _origBoxChildren.
            if (_boxIsAncestor && _origBoxChildren.Count > 0)
            {
                siblingWorldsBefore = new List<Vector3>(_origBoxChildren.Count);
                for (int i = 0; i < _origBoxChildren.Count; i++)
                {
                    var pair = _origBoxChildren[i];
                    siblingWorldsBefore.Add(pair.Rt != null ? pair.Rt.position : Vector3.zero);
                }
            }

            // Keep the top-left edge; extend ONLY the bottom. Padding below is
            // legible + no descender clipping; ExtraBoxHeight applies at every
            // resolution/FOV via canvas local units.
            float scaleX = Mathf.Max(0.01f, Mathf.Abs(_boxRt.localScale.x));
            // Scales are taken as absolute values and floored at 0.01, so the division cannot blow
            // up on a zero or mirrored scale.
            float scaleY = Mathf.Max(0.01f, Mathf.Abs(_boxRt.localScale.y));
            float extraHeightLocal = ExtraBoxHeight / scaleY;
            float extraWidthLocal = extraWidthParent / scaleX;

            _boxRt.offsetMin = new Vector2(orig.OffsetMin.x, orig.OffsetMin.y - extraHeightLocal);
            if (extraWidthParent > 0.5f)
                _boxRt.offsetMax = new Vector2(orig.OffsetMax.x + extraWidthLocal, orig.OffsetMax.y);

            var worldCornersAfter = new Vector3[4];
            _boxRt.GetWorldCorners(worldCornersAfter);
            Vector3 topLeftAfter = parent != null
                ? parent.InverseTransformPoint(worldCornersAfter[1])
                : worldCornersAfter[1];

            Vector3 topLeftShift = topLeftBefore - topLeftAfter;

            // Under a VerticalLayoutGroup the parent owns the position, so the compensation is
            // skipped and the rebuild below places the box instead.
            if (!_hasVerticalLayout)
            {
                if (Mathf.Abs(topLeftShift.x) > 0.001f || Mathf.Abs(topLeftShift.y) > 0.001f)
                {
                    _boxRt.localPosition = new Vector3(
                        _boxRt.localPosition.x + topLeftShift.x,
                        _boxRt.localPosition.y + topLeftShift.y,
                        _boxRt.localPosition.z);
                }
            }

            if (siblingWorldsBefore != null)
            {
                for (int i = 0; i < _origBoxChildren.Count; i++)
                {
                    var pair = _origBoxChildren[i];
                    if (pair.Rt != null)
                        pair.Rt.position = siblingWorldsBefore[i];
                }
            }
        }

        if (_hasVerticalLayout && parent is RectTransform parentRt)
            LayoutRebuilder.ForceRebuildLayoutImmediate(parentRt);

        // Marks the box's curved effect and graphic dirty so the resized rect is redrawn.
        var vfx = _boxRt.GetComponent<CurvedUIVertexEffect>();
        if (vfx != null)
            vfx.CurvingRequired = true;
        var g = _boxRt.GetComponent<Graphic>();
        if (g != null)
            g.SetVerticesDirty();
    }

    /// <summary>
    /// When the requested state already holds, this only re-asserts the objective text's 30-unit
    /// shift if something moved it by more than about 0.7 units (sqrMagnitude 0.5). On a change to
    /// expanded, the box is first reset to its original geometry so the width is measured from the
    /// unexpanded edge, and only then enlarged.
    /// </summary>
    private static void ApplyBoxLayout(bool expanded, TMP_Text txt)
    {
        if (_layoutExpanded == expanded)
        {
            if (expanded && _objectiveRt != null)
            {
                Vector3 wantPos = new Vector3(_origObjectivePos.x,
                    _origObjectivePos.y - ObjectiveDownShift, _origObjectivePos.z);
                if ((_objectiveRt.localPosition - wantPos).sqrMagnitude > 0.5f)
                {
                    _objectiveRt.localPosition = wantPos;
                    if (_objectiveCurvedTmp != null)
                        HudFovScalePatch.RefreshCurvedTmp(_objectiveCurvedTmp);
                }
            }
            return;
        }
        _layoutExpanded = expanded;

        if (_boxRt != null)
        {
            float extraWidthParent = 0f;
            if (expanded)
            {
                var origBox = GetOrCaptureOrig(_boxRt);
                ApplyBoxGeometry(false, txt, 0f);
                extraWidthParent = MeasureRequiredExtraWidth(txt, _boxRt, origBox);
            }

            ApplyBoxGeometry(expanded, txt, extraWidthParent);
        }

        // Overflow mode keeps the added score line from being truncated when it spills past the
        // text rect.
        txt.overflowMode = TextOverflowModes.Overflow;

        var curved = txt.GetComponent<CurvedUITMP>();
        if (curved != null)
            HudFovScalePatch.RefreshCurvedTmp(curved);

        if (_objectiveRt != null)
        {
            _objectiveRt.localPosition = expanded
                ? new Vector3(_origObjectivePos.x,
                    _origObjectivePos.y - ObjectiveDownShift, _origObjectivePos.z)
                : _origObjectivePos;
            if (_objectiveCurvedTmp != null)
                HudFovScalePatch.RefreshCurvedTmp(_objectiveCurvedTmp);
        }
    }

    /// <summary>
    /// Used after the text changes while the box is already expanded, where ApplyBoxLayout would
    /// return early. It collapses the box, re-measures the width and expands again.
    /// </summary>
    private static void RefreshBoxWidthIfNeeded(TMP_Text txt)
    {
        if (!_layoutExpanded || _boxRt == null)
            return;

        var orig = GetOrCaptureOrig(_boxRt);
        ApplyBoxGeometry(false, txt, 0f);
        float extraWidth = MeasureRequiredExtraWidth(txt, _boxRt, orig);
        ApplyBoxGeometry(true, txt, extraWidth);
    }

    /// <summary>
    /// Does nothing until room stats exist. A new UI_Views instance triggers a fresh target search,
    /// and the same instance without a box gets the limited timed retries.
    /// </summary>
    private static void Postfix(UI_Views __instance)
    {
        if (__instance == null || SurfaceNetworkHandler.RoomStats == null)
            return;

        var txt = TextRef(__instance);
        if (txt == null)
            return;

        if (_trackedViews != __instance)
        {
            _layoutRetryCount = 0;
            _nextLayoutRetryTime = 0f;
            CacheLayoutTargets(__instance, txt);
        }
        else if (_boxRt == null && _layoutRetryCount < 4 && Time.unscaledTime >= _nextLayoutRetryTime)
        {
            _layoutRetryCount++;
            _nextLayoutRetryTime = Time.unscaledTime + 0.5f;
            CacheLayoutTargets(__instance, txt);
        }

        // Expansion runs only when the ShowRealScore option exists and is on, and ModCompat
        // reports no external score HUD.
        bool ourExpand = !ModCompat.HasExternalScoreHud
                         && ModConfig.ShowRealScore != null && ModConfig.ShowRealScore.Value;

        if (!ourExpand)
        {
            // On the first disabled frame after being enabled or expanded, the cache is cleared,
            // the layout collapsed and the single-line views text written once. Later disabled
            // frames leave the text to the game.
            if (_lastEnabled || _layoutExpanded)
            {
                _lastEnabled = false;
                _lastQuota = -1;
                _lastTarget = -1;
                _lastFormattedText = null;
                ApplyBoxLayout(false, txt);

                int day = GameAPI.CurrentDay;
                int currentViews = BigNumbers.GetScoreToViews(SurfaceNetworkHandler.RoomStats.CurrentQuota, day);
                int goalViews = BigNumbers.GetScoreToViews(SurfaceNetworkHandler.RoomStats.QuotaToReach, day);
                string viewsLabel = ViewsLabelRef(__instance) ?? "Views";
                txt.text = BigNumbers.ViewsToString(currentViews) + "/" + BigNumbers.ViewsToString(goalViews) + " " + viewsLabel;

                var curvedVanilla = txt.GetComponent<CurvedUITMP>();
                if (curvedVanilla != null)
                    HudFovScalePatch.RefreshCurvedTmp(curvedVanilla);
            }
            return;
        }

        int quota = SurfaceNetworkHandler.RoomStats.CurrentQuota;
        int target = SurfaceNetworkHandler.RoomStats.QuotaToReach;
        // The reference check catches the game assigning its own string since our last write. Any
        // new string instance, even with equal content, forces a rewrite.
        bool scoreChanged = !_lastEnabled || _lastQuota != quota || _lastTarget != target ||
                            !ReferenceEquals(txt.text, _lastFormattedText);

        if (scoreChanged)
        {
            _lastEnabled = true;
            _lastQuota = quota;
            _lastTarget = target;

            int day = GameAPI.CurrentDay;
            int currentViews = BigNumbers.GetScoreToViews(quota, day);
            int goalViews = BigNumbers.GetScoreToViews(target, day);
            string viewsLabel = ViewsLabelRef(__instance) ?? "Views";

            // The first line shows views as current/goal plus the label. The second line shows the
            // raw score at 82% size, so a quota of 120 with a target of 400 reads "(120/400
            // Score)".
            _lastFormattedText =
                string.Format("{0}/{1} {2}\n<size=82%>({3}/{4} Score)</size>",
                    BigNumbers.ViewsToString(currentViews),
                    BigNumbers.ViewsToString(goalViews),
                    viewsLabel,
                    quota,
                    target);
            txt.text = _lastFormattedText;

            var curved = txt.GetComponent<CurvedUITMP>();
            if (curved != null)
                HudFovScalePatch.RefreshCurvedTmp(curved);
        }

        // Runs every frame. It is cheap once expanded and keeps the objective text shifted.
        ApplyBoxLayout(true, txt);

        // The width is re-measured only on frames where the text was rewritten.
        if (scoreChanged)
            RefreshBoxWidthIfNeeded(txt);
    }
}

[HarmonyPatch(typeof(LanguageSetting), nameof(LanguageSetting.ApplyValue))]
internal static class StatusHudLanguageSwitchPatch
{
    /// <summary>
    /// Runs after the language setting is applied. The locale cache is invalidated before the HUD
    /// is refreshed.
    /// </summary>
    private static void Postfix()
    {
        try
        {
            ModLocale.InvalidateCache();
            TrueScoreUiViewsPatch.OnLanguageSwitched();
        }
        catch
        {
            // HUD refresh is cosmetic; never block the setting apply.
        }
    }
}
