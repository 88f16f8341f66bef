/*
 * Provides a toggleable third-person view by moving the main camera behind and to the right of its
 * first-person pose after MainCameraMovement.LateUpdate. Tick reads the key (V by default) and
 * ignores it while the cursor is visible, the player is spectating, dead or input-locked, or a
 * text field has focus. ApplyLateUpdate sphere-casts from just above the camera to stop short of
 * geometry and eases the distance toward that limit. While the view is active, the camera culling
 * mask gains the layers of the local head renderers. The original mask is saved and restored when
 * the view turns off, on scene load, or whenever the view's conditions fail.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CW_NativeOptionsAudioVideo
{
    /// <summary>Toggle third-person: camera pulled back behind the head, local head kept visible.</summary>
    internal static class ThirdPersonCamera
    {
        /// <summary>
        /// The smoothed distance resets to 0, so each activation eases out from the head.
        /// </summary>
        private static float _currentDist;
        /// <summary>
        /// Reused buffer for up to 12 hits; any further hits are dropped.
        /// </summary>
        private static readonly RaycastHit[] HitBuffer = new RaycastHit[12];
        private static bool _savedMaskValid;
        private static Camera _maskedCam;
        private static Player _maskedPlayer;
        private static int _originalCullingMask;
        private static int _thirdPersonCullingMask;

        public static bool IsActive { get; private set; }

        public static void SetActive(bool active)
        {
            if (IsActive == active)
                return;
            IsActive = active;
            if (!active)
            {
                _currentDist = 0f;
                RestoreCullingMask();
            }
        }

        public static void OnSceneLoaded()
        {
            IsActive = false;
            _currentDist = 0f;
            RestoreCullingMask();
        }

        public static void Tick()
        {
            // Turning the option off also turns off an active view.
            if (ModConfig.ThirdPersonEnabled == null || !ModConfig.ThirdPersonEnabled.Value)
            {
                if (IsActive)
                    SetActive(false);
                return;
            }

            KeyCode key = ModConfig.ThirdPersonKey != null ? ModConfig.ThirdPersonKey.Value : KeyCode.V;
            if (key == KeyCode.None || !Input.GetKeyDown(key))
                return;

            if (Cursor.visible || Spectate.spectating)
                return;

            Player localPlayer = Player.localPlayer;
            if (localPlayer == null || localPlayer.data == null || localPlayer.data.dead || localPlayer.HasLockedInput())
                return;

            EventSystem es = EventSystem.current;
            if (es != null && es.currentSelectedGameObject != null)
            {
                GameObject selected = es.currentSelectedGameObject;
                if (selected.GetComponent<TMP_InputField>() != null || selected.GetComponent<InputField>() != null)
                    return;
            }

            SetActive(!IsActive);
        }

        private static void EnsureLocalHeadVisible(Camera cam, Player player)
        {
            // The mask is rebuilt only when the camera or player changes; the old camera gets its
            // original mask back first.
            if (_maskedCam != cam || _maskedPlayer != player)
            {
                RestoreCullingMask();
                _maskedCam = cam;
                _maskedPlayer = player;
                _originalCullingMask = cam.cullingMask;
                _savedMaskValid = true;

                int mask = _originalCullingMask;
                if (player.refs != null && player.refs.headPos != null)
                {
                    Renderer[] renderers = player.refs.headPos.GetComponentsInChildren<Renderer>(true);
                    for (int i = 0; i < renderers.Length; i++)
                    {
                        // ORs in each head renderer's layer bit; a renderer on layer 9 adds 512.
                        if (renderers[i] != null)
                            mask |= 1 << renderers[i].gameObject.layer;
                    }
                }

                _thirdPersonCullingMask = mask;
            }

            // Reapplied each frame in case other code reset the mask.
            if (cam.cullingMask != _thirdPersonCullingMask)
                cam.cullingMask = _thirdPersonCullingMask;
        }

        private static void RestoreCullingMask()
        {
            if (_savedMaskValid && _maskedCam != null)
                _maskedCam.cullingMask = _originalCullingMask;
            _savedMaskValid = false;
            _maskedCam = null;
            _maskedPlayer = null;
        }

        internal static void ApplyLateUpdate(MainCameraMovement camMove)
        {
            if (!IsActive || camMove == null)
            {
                if (_savedMaskValid)
                    RestoreCullingMask();
                return;
            }

            Player localPlayer = Player.localPlayer;
            if (localPlayer == null || localPlayer.data == null || localPlayer.data.dead ||
                localPlayer.data.hookedIntoTerminal || Spectate.spectating ||
                ModConfig.ThirdPersonEnabled == null || !ModConfig.ThirdPersonEnabled.Value)
            {
                _currentDist = 0f;
                RestoreCullingMask();
                return;
            }

            Camera cam = MainCamera.instance != null ? MainCamera.instance.Cam : null;
            if (cam != null)
                EnsureLocalHeadVisible(cam, localPlayer);

            Transform camT = camMove.transform;
            // The pivot sits 0.14 above the camera and keeps the camera's rotation.
            Vector3 pivot = camT.position + Vector3.up * 0.14f;
            Quaternion rot = camT.rotation;

            float distance = ModConfig.ThirdPersonDistance != null ? ModConfig.ThirdPersonDistance.Value : 2.6f;
            // Default 2.6, clamped to 1.5–4.5.
            distance = Mathf.Clamp(distance, 1.5f, 4.5f);

            // With a distance of 2.6 the offset is 2.6 back, 0.36 right and 0.16 up, a length of
            // about 2.63 along dir.
            Vector3 offset = rot * Vector3.back * distance + rot * Vector3.right * 0.36f + Vector3.up * 0.16f;
            float desired = offset.magnitude;
            Vector3 dir = desired > 0.001f ? offset / desired : rot * Vector3.back;

            float safeDist = desired;
            // The cast uses a radius of 0.18 on all layers and ignores triggers.
            int hitCount = Physics.SphereCastNonAlloc(pivot, 0.18f, dir, HitBuffer, desired, ~0, QueryTriggerInteraction.Ignore);
            Transform playerRoot = localPlayer.transform;
            for (int i = 0; i < hitCount; i++)
            {
                Collider col = HitBuffer[i].collider;
                // Skips the player's own colliders, so the view is not blocked by the player's
                // body.
                if (col == null || col.transform.IsChildOf(playerRoot) || col.transform == playerRoot)
                    continue;

                // Stops 0.12 short of a hit but never closer than 0.25; a hit at 1.0 allows 0.88.
                float clamped = Mathf.Max(0.25f, HitBuffer[i].distance - 0.12f);
                if (clamped < safeDist)
                    safeDist = clamped;
            }

            // The camera closes in faster (rate 22) than it pulls back (rate 10), so walls are
            // cleared quickly; the lerp factor is capped at 1.
            float smooth = safeDist < _currentDist ? 22f : 10f;
            _currentDist = Mathf.Lerp(_currentDist, safeDist, Mathf.Clamp01(Time.deltaTime * smooth));

            // Overrides only the position set by LateUpdate; the rotation is left as it was.
            camT.position = pivot + dir * _currentDist;
        }
    }

    [HarmonyPatch(typeof(MainCameraMovement), "LateUpdate")]
    internal static class MainCameraMovementThirdPersonPatch
    {
        [HarmonyPostfix]
        private static void Postfix(MainCameraMovement __instance)
        {
            ThirdPersonCamera.ApplyLateUpdate(__instance);
        }
    }
}
