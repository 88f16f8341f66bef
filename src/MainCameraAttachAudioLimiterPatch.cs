using System;
using HarmonyLib;
using UnityEngine;

namespace CW_NativeOptionsAudioVideo
{
    /// <summary>
    /// Parche que asocia el componente MasterAudioLimiter al listener de audio de la cámara principal al iniciar.
    /// </summary>
    [HarmonyPatch(typeof(MainCamera), "Awake")]
    internal static class MainCameraAttachAudioLimiterPatch
    {
        private static void Postfix(MainCamera __instance)
        {
            if (__instance == null) return;
            try
            {
                // The listener may sit on the camera or on a child. The existing-component check
                // prevents a second limiter when Awake runs again.
                AudioListener al = __instance.GetComponent<AudioListener>() ?? __instance.GetComponentInChildren<AudioListener>();
                if (al != null && al.GetComponent<MasterAudioLimiter>() == null)
                    al.gameObject.AddComponent<MasterAudioLimiter>();
            }
            catch (Exception e)
            {
                NativeOptionsAudioVideoPlugin.Log.LogWarning("MasterAudioLimiter attach: " + e.Message);
            }
        }
    }
}
