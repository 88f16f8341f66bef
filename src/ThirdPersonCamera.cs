/*
 * Toggles a third-person view for the local player. After the game's own camera update each frame,
 * it pulls the camera back behind and slightly right of its first-person spot. Tick handles the
 * key press and its guards, while ApplyLateUpdate, run from a Harmony postfix on
 * MainCameraMovement.LateUpdate, places the camera. The culling-mask helpers add the local head's
 * layers while the view is active and restore the saved mask when it ends, the scene changes or
 * the player becomes ineligible. The smoothed distance is shared state that restarts at zero
 * whenever the view is turned off.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using HarmonyLib;
using TMPro;

namespace CW_NativeOptionsAudioVideo
{
    /// <summary>
    /// Tercera persona singleplayer/coop con colision de camara para no atravesar gente ni paredes,
    /// mostrando la cabeza del jugador local al añadir sus capas al culling de camara.
    /// </summary>
    internal static class ThirdPersonCamera
    {
        public static bool IsActive { get; private set; }
        private static float _currentDist;
        /// <summary>
        /// Holds up to 12 sphere-cast hits without allocating; further hits are not reported.
        /// </summary>
        private static readonly RaycastHit[] HitBuffer = new RaycastHit[12];

        /// <summary>
        /// Turning off zeroes the smoothed distance, so the next activation eases out from the
        /// head, and puts the original culling mask back.
        /// </summary>
        public static void SetActive(bool active)
        {
            if (IsActive == active) return;
            IsActive = active;
            if (!active)
            {
                _currentDist = 0f;
                RestoreCullingMask();
            }
        }

        /// <summary>
        /// Forces the view off without the equality check, so a mask held from the previous scene
        /// is always released.
        /// </summary>
        public static void OnSceneLoaded()
        {
            IsActive = false;
            _currentDist = 0f;
            RestoreCullingMask();
        }

        /// <summary>
        /// Reads the key with GetKeyDown, so it has to run every frame to see the press. The toggle
        /// is ignored while the cursor is shown, while spectating, while the local player is dead
        /// or input-locked, and while a text field has focus. A key of None disables toggling, and
        /// disabling the option in config also turns an active view off.
        /// </summary>
        public static void Tick()
        {
            if (ModConfig.ThirdPersonEnabled == null || !ModConfig.ThirdPersonEnabled.Value)
            {
                if (IsActive) SetActive(false);
                return;
            }

            KeyCode key = ModConfig.ThirdPersonKey != null ? ModConfig.ThirdPersonKey.Value : KeyCode.V;
            if (key == KeyCode.None)
                return;
            if (!Input.GetKeyDown(key))
                return;
            if (Cursor.visible || Spectate.spectating) return;

            Player player = Player.localPlayer;
            if (player == null || player.data == null || player.data.dead || player.HasLockedInput()) return;

            EventSystem es = EventSystem.current;
            if (es != null && es.currentSelectedGameObject != null)
            {
                GameObject sel = es.currentSelectedGameObject;
                if (sel.GetComponent<TMP_InputField>() != null || sel.GetComponent<InputField>() != null)
                    return;
            }

            SetActive(!IsActive);
        }

        /// <summary>
        /// Shared mask state: the camera and player the mask was computed for, its original and
        /// third-person values, and whether an original is held for restoring.
        /// </summary>
        private static Camera _maskedCam;
        private static Player _maskedPlayer;
        private static int _originalCullingMask;
        private static int _thirdPersonCullingMask;
        private static bool _savedMaskValid;

        private static void EnsureLocalHeadVisible(Camera cam, Player player)
        {
            // Recomputes only when the camera or player changes, restoring the old camera first.
            // The new mask is the original with the layer bit of every head renderer ORed in,
            // inactive ones included, so a head renderer on layer 9 adds 512.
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
                    Renderer[] headRenderers = player.refs.headPos.GetComponentsInChildren<Renderer>(true);
                    for (int i = 0; i < headRenderers.Length; i++)
                    {
                        if (headRenderers[i] == null) continue;
                        mask |= 1 << headRenderers[i].gameObject.layer;
                    }
                }
                _thirdPersonCullingMask = mask;
            }

            // Writes only on change, which also re-applies the mask if something else reset it.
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
            // When inactive, releases a held mask once and otherwise leaves the game's camera
            // position as it is.
            if (!IsActive || camMove == null)
            {
                if (_savedMaskValid) RestoreCullingMask();
                return;
            }

            Player player = Player.localPlayer;
            if (player == null || player.data == null || player.data.dead
                || player.data.hookedIntoTerminal || Spectate.spectating
                || ModConfig.ThirdPersonEnabled == null || !ModConfig.ThirdPersonEnabled.Value)
            {
                _currentDist = 0f;
                RestoreCullingMask();
                return;
            }

            Camera cam = MainCamera.instance != null ? MainCamera.instance.Cam : null;
            if (cam != null) EnsureLocalHeadVisible(cam, player);

            Transform t = camMove.transform;
            // The pivot is 0.14 above the first-person position. At the default distance of 2.6,
            // the offset is 2.6 back, 0.36 right and 0.16 up, with a length of about 2.63, and dir
            // is its unit vector.
            Vector3 target = t.position + Vector3.up * 0.14f;
            Quaternion rot = t.rotation;

            float desiredDist = ModConfig.ThirdPersonDistance != null ? Mathf.Clamp(ModConfig.ThirdPersonDistance.Value, 1.5f, 4.5f) : 2.6f;
            Vector3 offset = rot * Vector3.back * desiredDist + rot * Vector3.right * 0.36f + Vector3.up * 0.16f;
            float desiredLen = offset.magnitude;
            Vector3 dir = desiredLen > 0.001f ? offset / desiredLen : rot * Vector3.back;

            float clampedDist = desiredLen;
            const float radius = 0.18f;
            // Casts a sphere of radius 0.18 along dir against all layers, ignoring triggers. Hits
            // on the local player's own colliders are skipped, and the nearest stop wins because
            // hits arrive in no set order. Each stop is 0.12 short of its hit and never under
            // 0.25, so a wall at 1.0 gives 0.88 and one at 0.2 gives 0.25.
            int hitCount = Physics.SphereCastNonAlloc(target, radius, dir, HitBuffer, desiredLen, ~0, QueryTriggerInteraction.Ignore);
            Transform localRoot = player.transform;
            for (int i = 0; i < hitCount; i++)
            {
                Collider col = HitBuffer[i].collider;
                if (col == null) continue;
                if (col.transform.IsChildOf(localRoot) || col.transform == localRoot) continue;
                float stopAt = Mathf.Max(0.25f, HitBuffer[i].distance - 0.12f);
                if (stopAt < clampedDist) clampedDist = stopAt;
            }

            // Pulls in faster than it eases out: at 60 frames per second, each frame moves about
            // 0.37 of the gap toward a closer stop and 0.17 toward a farther one.
            float lerpSpeed = clampedDist < _currentDist ? 22f : 10f;
            _currentDist = Mathf.Lerp(_currentDist, clampedDist, Mathf.Clamp01(Time.deltaTime * lerpSpeed));
            t.position = target + dir * _currentDist;
        }
    }

    /// <summary>
    /// Postfix, so the offset applies on top of the position the game's LateUpdate has just set.
    /// </summary>
    [HarmonyPatch(typeof(MainCameraMovement), "LateUpdate")]
    internal static class MainCameraMovementThirdPersonPatch
    {
        private static void Postfix(MainCameraMovement __instance)
        {
            ThirdPersonCamera.ApplyLateUpdate(__instance);
        }
    }
}
