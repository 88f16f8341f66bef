/*
 * Applies a configured field of view to the main camera and keeps the world-space curved helmet
 * HUD from stretching as that field of view changes. CustomFovPatch rescales the result of GetFov
 * so that zoom factors relative to the base FOV carry over to the configured value. After each
 * MainCamera.Update, HudFovScalePatch caches the world-space CurvedUISettings under the
 * UserInterface singleton. It derives a depth scale from the ratio of half-angle tangents,
 * publishes it in CurrentZScale and marks the cached curved graphics and text for rebuilding when
 * the scale or the canvas scale changes. As each vertex is re-curved, CurvedUiFovZPatch multiplies
 * its canvas-space Z by CurrentZScale, but only on those cached canvases. A scene load or
 * InvalidateCache resets the shared caches so that the next Update recollects them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using CurvedUI;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

namespace CW_NativeOptionsAudioVideo
{
    [HarmonyPatch(typeof(MainCamera), "GetFov")]
    internal static class CustomFovPatch
    {
        private static readonly AccessTools.FieldRef<MainCamera, float> BaseFovRef =
            AccessTools.FieldRefAccess<MainCamera, float>("baseFOV");

        internal static float GetBaseFov(MainCamera cam)
        {
            float vanilla = BaseFovRef(cam);
            // A base FOV of 1 or less counts as unset and falls back to 70.
            return vanilla > 1f ? vanilla : 70f;
        }

        [HarmonyPostfix]
        private static void Postfix(MainCamera __instance, ref float __result)
        {
            if (ModConfig.CustomFov == null || __instance == null)
                return;

            float baseFov = GetBaseFov(__instance);
            float want = ModConfig.CustomFov.Value;

            // Within 0.25 degrees of the base value, the vanilla result stands.
            if (Mathf.Abs(want - baseFov) < 0.25f)
                return;

            // Base 70, configured 90, and a vanilla result of 63 (a zoom of 0.9) give 90 × 0.9 =
            // 81, then clamped to 25–125.
            float modifier = __result / baseFov;
            __result = Mathf.Clamp(want * modifier, 25f, 125f);
        }
    }

    /// <summary>Curved HUD Z vs FOV for helmet.</summary>
    [HarmonyPatch(typeof(CurvedUIVertexEffect), "CurveVertex")]
    internal static class CurvedUiFovZPatch
    {
        private static readonly AccessTools.FieldRef<CurvedUIVertexEffect, CurvedUISettings> SettingsRef =
            AccessTools.FieldRefAccess<CurvedUIVertexEffect, CurvedUISettings>("mySettings");

        private static readonly AccessTools.FieldRef<CurvedUIVertexEffect, Matrix4x4> CanvasToLocalRef =
            AccessTools.FieldRefAccess<CurvedUIVertexEffect, Matrix4x4>("CanvasToLocal");

        private static readonly AccessTools.FieldRef<CurvedUIVertexEffect, Matrix4x4> CanvasToWorldRef =
            AccessTools.FieldRefAccess<CurvedUIVertexEffect, Matrix4x4>("CanvasToWorld");

        private static readonly AccessTools.FieldRef<CurvedUIVertexEffect, Matrix4x4> MyToWorldRef =
            AccessTools.FieldRefAccess<CurvedUIVertexEffect, Matrix4x4>("MyToWorld");

        private static readonly AccessTools.FieldRef<CurvedUIVertexEffect, Matrix4x4> MyToLocalRef =
            AccessTools.FieldRefAccess<CurvedUIVertexEffect, Matrix4x4>("MyToLocal");

        [HarmonyPostfix]
        private static void Postfix(CurvedUIVertexEffect __instance, ref UIVertex __result)
        {
            float s = HudFovScalePatch.CurrentZScale;
            // A scale within 0.0005 of 1 leaves vertices untouched.
            if (Mathf.Abs(s - 1f) < 0.0005f || __instance == null)
                return;

            CurvedUISettings settings = SettingsRef(__instance);
            if (!HudFovScalePatch.IsTrackedHelmetSettings(settings))
                return;

            // The vertex goes from local space to world space to canvas space, has its Z scaled,
            // then returns through world space to local space. A canvas Z of 0.5 with s = 1.2
            // becomes 0.6.
            Vector3 world = MyToWorldRef(__instance).MultiplyPoint3x4(__result.position);
            Vector3 canvasPos = CanvasToLocalRef(__instance).MultiplyPoint3x4(world);
            canvasPos.z *= s;
            __result.position = MyToLocalRef(__instance).MultiplyPoint3x4(CanvasToWorldRef(__instance).MultiplyPoint3x4(canvasPos));
        }
    }

    /// <summary>Scales curved HUD Z with Main Camera FOV (vanilla and custom).</summary>
    [HarmonyPatch(typeof(MainCamera), "Update")]
    internal static class HudFovScalePatch
    {
        private static readonly AccessTools.FieldRef<CurvedUIVertexEffect, Graphic> MyGraphicRef =
            AccessTools.FieldRefAccess<CurvedUIVertexEffect, Graphic>("myGraphic");

        private static readonly AccessTools.FieldRef<CurvedUITMP, bool> TmpDirtyRef =
            AccessTools.FieldRefAccess<CurvedUITMP, bool>("Dirty");

        /// <summary>
        /// Null when the method is not found; text is then only flagged Dirty and never updated
        /// directly.
        /// </summary>
        private static readonly Action<CurvedUITMP, bool, bool> TryUpdateCurvedTmp =
            CreateTryUpdateCurvedTmpDelegate();

        /// <summary>
        /// Written by Postfix on every camera Update and read by CurvedUiFovZPatch for every curved
        /// vertex.
        /// </summary>
        internal static float CurrentZScale = 1f;
        private static UserInterface _trackedUi;
        private static readonly List<CurvedUISettings> HelmetCurvedSettings = new List<CurvedUISettings>(2);
        private static readonly List<CurvedUIVertexEffect> CachedEffects = new List<CurvedUIVertexEffect>(48);
        private static readonly List<CurvedUITMP> CachedTmps = new List<CurvedUITMP>(24);
        /// <summary>
        /// Z at the last rebuild; -1 forces the next Postfix to rebuild, since every target is at
        /// least 0.05.
        /// </summary>
        private static float _lastRebuiltZ = 1f;
        /// <summary>
        /// -1 marks "not sampled yet". The first frame after a reset records the canvas scale
        /// without counting it as a scale change.
        /// </summary>
        private static float _lastCanvasScaleY = -1f;
        /// <summary>
        /// Previous frame's target, used to detect when a small change has stopped moving.
        /// </summary>
        private static float _prevTargetZ = 1f;

        private static Action<CurvedUITMP, bool, bool> CreateTryUpdateCurvedTmpDelegate()
        {
            MethodInfo method = AccessTools.Method(typeof(CurvedUITMP), "TryUpdateCurvedTextMesh",
                new[] { typeof(bool), typeof(bool) });
            return method == null ? null : AccessTools.MethodDelegate<Action<CurvedUITMP, bool, bool>>(method);
        }

        internal static void OnSceneLoaded()
        {
            _trackedUi = null;
            HelmetCurvedSettings.Clear();
            CachedEffects.Clear();
            CachedTmps.Clear();
            CurrentZScale = 1f;
            _lastRebuiltZ = 1f;
            _lastCanvasScaleY = -1f;
            _prevTargetZ = 1f;
        }

        internal static void InvalidateCache()
        {
            _trackedUi = null;
            _lastRebuiltZ = -1f;
        }

        /// <summary>
        /// Flags the text Dirty and then tries an immediate update; any exception is swallowed so
        /// callers are not interrupted.
        /// </summary>
        internal static void RefreshCurvedTmp(CurvedUITMP ctmp)
        {
            if (ctmp == null)
                return;
            try
            {
                TmpDirtyRef(ctmp) = true;
                TryUpdateCurvedTmp?.Invoke(ctmp, true, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reference comparison over a short list filled by CacheHelmetCurvedSettings.
        /// </summary>
        internal static bool IsTrackedHelmetSettings(CurvedUISettings settings)
        {
            if (settings == null)
                return false;
            for (int i = 0; i < HelmetCurvedSettings.Count; i++)
            {
                if (HelmetCurvedSettings[i] == settings)
                    return true;
            }
            return false;
        }

        private static void CacheHelmetCurvedSettings(UserInterface ui)
        {
            _trackedUi = ui;
            HelmetCurvedSettings.Clear();
            CachedEffects.Clear();
            CachedTmps.Clear();
            CurrentZScale = 1f;
            // An invalidated cache (-1) stays marked, so the Postfix that recaches also rebuilds.
            if (_lastRebuiltZ >= 0f)
                _lastRebuiltZ = 1f;
            _lastCanvasScaleY = -1f;
            _prevTargetZ = 1f;
            // Includes inactive children, so HUD parts that turn on later are already cached; only
            // world-space canvases are kept.
            foreach (CurvedUISettings settings in ui.GetComponentsInChildren<CurvedUISettings>(true))
            {
                if (settings == null)
                    continue;
                Canvas canvas = settings.GetComponent<Canvas>();
                if (canvas == null || canvas.renderMode != RenderMode.WorldSpace)
                    continue;
                HelmetCurvedSettings.Add(settings);
                CachedEffects.AddRange(settings.GetComponentsInChildren<CurvedUIVertexEffect>(true));
                CachedTmps.AddRange(settings.GetComponentsInChildren<CurvedUITMP>(true));
            }
        }

        private static void RebuildCurvedHud(bool rebuildTmp)
        {
            // Inactive graphics only get CurvingRequired set and are curved again once they
            // redraw.
            for (int i = 0; i < CachedEffects.Count; i++)
            {
                CurvedUIVertexEffect effect = CachedEffects[i];
                if (effect == null)
                    continue;
                effect.CurvingRequired = true;
                Graphic graphic = MyGraphicRef(effect);
                if (graphic != null && graphic.isActiveAndEnabled)
                    graphic.SetVerticesDirty();
            }

            if (!rebuildTmp)
                return;

            // Active text is updated now; inactive text is flagged Dirty for its own later update.
            for (int i = 0; i < CachedTmps.Count; i++)
            {
                CurvedUITMP ctmp = CachedTmps[i];
                if (ctmp == null)
                    continue;
                if (ctmp.isActiveAndEnabled && TryUpdateCurvedTmp != null)
                    TryUpdateCurvedTmp(ctmp, true, true);
                else
                    TmpDirtyRef(ctmp) = true;
            }
        }

        [HarmonyPostfix]
        private static void Postfix(MainCamera __instance)
        {
            if (__instance == null || __instance.Cam == null)
                return;

            UserInterface ui = Singleton<UserInterface>.Instance;
            if (ui == null)
                return;

            // A new UserInterface instance, or a cleared one after InvalidateCache, triggers
            // recaching.
            if (_trackedUi != ui)
                CacheHelmetCurvedSettings(ui);

            if (HelmetCurvedSettings.Count == 0)
                return;

            float baseFov = CustomFovPatch.GetBaseFov(__instance);
            // Without the config entry, the effective FOV equals the base, so targetZ stays 1.
            float effectiveFov = ModConfig.CustomFov != null ? ModConfig.CustomFov.Value : baseFov;
            float targetZ = 1f;

            if (Mathf.Abs(effectiveFov - baseFov) >= 0.25f)
            {
                // Base 70 and a current 90 give tan 35° ≈ 0.700 over tan 45° = 1, so Z ≈ 0.70. The
                // FOV is clamped to 15–150 and the result to 0.05–4.0.
                float fovNow = Mathf.Clamp(__instance.Cam.fieldOfView, 15f, 150f);
                float tanBase = Mathf.Tan(baseFov * 0.5f * Mathf.Deg2Rad);
                float tanNow = Mathf.Tan(fovNow * 0.5f * Mathf.Deg2Rad);
                if (tanNow > 0.001f)
                    targetZ = Mathf.Clamp(tanBase / tanNow, 0.05f, 4.0f);
            }

            CurrentZScale = targetZ;
            CurvedUISettings first = HelmetCurvedSettings[0];
            float canvasY = first != null ? first.transform.lossyScale.y : 0f;
            // Rebuild triggers: a jump of more than 0.002 since the last rebuild; a smaller
            // difference that held still for two frames, so the end of a slow ease is applied; or
            // a change in canvas scale after it was first sampled.
            bool targetZChanged = Mathf.Abs(targetZ - _lastRebuiltZ) > 0.002f;
            bool targetZSettled = Mathf.Abs(targetZ - _lastRebuiltZ) > 0.0001f &&
                               Mathf.Abs(targetZ - _prevTargetZ) < 0.0001f;
            bool canvasScaleChanged = _lastCanvasScaleY > 0f &&
                             Mathf.Abs(canvasY - _lastCanvasScaleY) > 0.000005f;
            _prevTargetZ = targetZ;

            // The first sample after a reset is recorded without counting as a change.
            if (_lastCanvasScaleY <= 0f)
                _lastCanvasScaleY = canvasY;

            if (!(targetZChanged || targetZSettled || canvasScaleChanged))
                return;

            // State is stored before rebuilding, so the same target does not rebuild again next
            // frame.
            _lastRebuiltZ = targetZ;
            _lastCanvasScaleY = canvasY;
            RebuildCurvedHud(true);
        }
    }
}
