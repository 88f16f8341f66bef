// Stand-in for the game: the camera, its recorder and encoder, and the recordings on disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PlayEveryWare.VideoEncoding;
using UnityEngine;
using Zorro.Core;
using Zorro.Recorder;

namespace PlayEveryWare.VideoEncoding
{
    public enum ve_video_codec_quality { QUALITY_PRESET_PROFILE_REALTIME, QUALITY_PRESET_PROFILE_GOOD }

    public struct ve_config
    {
        public uint width, height;
        public byte fps;
        public int kf_max_dist;
        public ve_video_codec_quality video_quality;
        public byte num_threads;
        public int cpu_used, target_bitrate, min_quantizer, max_quantizer;
    }

    public static class LibVEInitializer
    {
        public static ve_config GetNewVeConfig()
        {
            return new ve_config
            {
                width = (uint)RecordingConstants.VIDEO_OUTPUT_WIDTH,
                height = (uint)RecordingConstants.VIDEO_OUTPUT_HEIGHT,
                fps = 24,
                kf_max_dist = 24,
                video_quality = ve_video_codec_quality.QUALITY_PRESET_PROFILE_GOOD,
                num_threads = 1,
                cpu_used = 4,
                target_bitrate = 400,
                min_quantizer = 20,
                max_quantizer = 50,
            };
        }
    }

    public class LibVEEncoder
    {
        public readonly RecordingSession Session;
        public readonly byte Framerate;
        public readonly bool HasAudio;
        public readonly ve_config Config;

        /// <summary>
        /// Unlike a real encoder, this stub encoder takes no frames and produces no video data. It
        /// only keeps the session, the frame rate and the fixed settings from GetNewVeConfig.
        /// </summary>
        public LibVEEncoder(RecordingSession session, byte framerate, bool hasAudio)
        {
            Session = session;
            Framerate = framerate;
            HasAudio = hasAudio;
            Config = LibVEInitializer.GetNewVeConfig();
        }
    }
}

namespace Zorro.Recorder
{
    public static class RecordingConstants
    {
        public static int VIDEO_RENDER_TEXTURE_WIDTH = 420;
        public static int VIDEO_RENDER_TEXTURE_HEIGHT = 420;
        public static int VIDEO_OUTPUT_WIDTH = 420;
        public static int VIDEO_OUTPUT_HEIGHT = 420;
    }

    public class RecordingSession
    {
        private float amplitude = 1.5f;
        /// <summary>What was recorded: the last pushed buffers and the sample totals.</summary>
        public float[] LastMicAudio, LastAudio;
        public int MicSamples, AudioSamples;

        public void PushMicAudio(float[] data)
        {
            var copy = new float[data.Length];
            for (int i = 0; i < data.Length; i++) copy[i] = data[i] * amplitude;
            LastMicAudio = copy;
            MicSamples += copy.Length;
        }

        public void PushAudio(float[] data)
        {
            LastAudio = (float[])data.Clone();
            AudioSamples += data.Length;
        }
    }

    public class VideoRecorder
    {
        private float frameTime = 1f / 24f;
        public bool m_recordMicrophone = true;
        public RecordingSession Session;
        public LibVEEncoder Encoder;
        public readonly string OutputFile;
        private float m_startTime;

        public VideoRecorder(string outputFile) { OutputFile = outputFile; }

        public void Start()
        {
            Session = new RecordingSession();
            Encoder = new LibVEEncoder(Session, (byte)Mathf.RoundToInt(1f / frameTime), true);
            m_startTime = Time.time;
        }

        /// <summary>Writes the clip file: a WebM (EBML) magic, then the encoding summary.</summary>
        public void Stop()
        {
            // Unlike a real recorder, which writes encoded frames and audio, this stub encodes
            // nothing. The file gets the EBML magic and then only the settings, the elapsed time
            // and the two sample totals.
            if (Encoder == null) return;
            Directory.CreateDirectory(Path.GetDirectoryName(OutputFile));
            using var w = new BinaryWriter(File.Create(OutputFile));
            w.Write(new byte[] { 0x1A, 0x45, 0xDF, 0xA3 });
            var c = Encoder.Config;
            w.Write(c.width); w.Write(c.height); w.Write(Encoder.Framerate); w.Write(frameTime);
            w.Write(c.target_bitrate); w.Write(c.min_quantizer); w.Write(c.max_quantizer); w.Write(c.cpu_used);
            w.Write(m_recordMicrophone); w.Write(Time.time - m_startTime);
            w.Write(Session.MicSamples); w.Write(Session.AudioSamples);
            w.Write(new byte[32]);
        }
    }

    public class YuvTextureTriplet
    {
        public RenderTexture Y, U, V;

        public YuvTextureTriplet(int textureWidth, int textureHeight)
        {
            Y = new RenderTexture(textureWidth, textureHeight, 0);
            U = new RenderTexture(textureWidth / 2, textureHeight / 2, 0);
            V = new RenderTexture(textureWidth / 2, textureHeight / 2, 0);
        }
    }

    public class VideoCaptureSRPFeature
    {
        public static VideoCaptureSRPFeatureData Data = new VideoCaptureSRPFeatureData();

        public class VideoCaptureSRPFeatureData
        {
            public CameraRegistrationManager RegistrationManager = new CameraRegistrationManager();
        }

        public class RegisteredCamera
        {
            public bool isValid;
            public Camera camera;
            public YuvTextureTriplet[] texturePool;
        }

        /// <summary>Capture slots; a slot keeps its texture pool when its camera leaves.</summary>
        public class CameraRegistrationManager
        {
            private RegisteredCamera[] m_registeredCameras =
                Enumerable.Range(0, 4).Select(_ => new RegisteredCamera()).ToArray();

            public int Register(Camera camera)
            {
                for (int i = 0; i < m_registeredCameras.Length; i++)
                {
                    var slot = m_registeredCameras[i];
                    if (slot.isValid) continue;
                    slot.isValid = true;
                    slot.camera = camera;
                    slot.texturePool ??= new[]
                    {
                        new YuvTextureTriplet(RecordingConstants.VIDEO_OUTPUT_WIDTH, RecordingConstants.VIDEO_OUTPUT_HEIGHT),
                        new YuvTextureTriplet(RecordingConstants.VIDEO_OUTPUT_WIDTH, RecordingConstants.VIDEO_OUTPUT_HEIGHT),
                    };
                    return i;
                }
                return -1;
            }

            public void Unregister(int index)
            {
                if (index < 0 || index >= m_registeredCameras.Length) return;
                m_registeredCameras[index].isValid = false;
                m_registeredCameras[index].camera = null;
            }
        }
    }
}

public struct VideoHandle
{
    public Guid id;
    public VideoHandle(Guid id) { this.id = id; }
}

public class Clip
{
    public VideoHandle videoHandle;
    public Guid clipID = Guid.NewGuid();
    private VideoRecorder m_recorder;

    public Clip(VideoHandle videoHandle) { this.videoHandle = videoHandle; }

    public VideoRecorder GetRecorder() => m_recorder;
    internal void SetRecorder(VideoRecorder recorder) => m_recorder = recorder;
}

public class VideoCamera : MonoBehaviour
{
    public bool recording;
    public bool isHeld;
    private Camera m_camera;
    private float bleepInterval = 10f;
    private Clip m_clip;
    private int m_slot = -1;

    private void Awake()
    {
        m_camera = GetComponentInChildren<Camera>();
        if (m_camera == null) m_camera = gameObject.AddComponent<Camera>();
        CreateRenderTexture();
    }

    private void CreateRenderTexture()
    {
        m_camera.targetTexture = new RenderTexture(RecordingConstants.VIDEO_RENDER_TEXTURE_WIDTH,
            RecordingConstants.VIDEO_RENDER_TEXTURE_HEIGHT, 24);
    }

    private void FixedUpdate() { }

    public void StartRecording(Clip clip)
    {
        if (recording) return;
        m_clip = clip;
        var file = Path.Combine(RecordingsHandler.GetDirectory(), clip.videoHandle.id.ToString(), clip.clipID + ".webm");
        var recorder = new VideoRecorder(file);
        clip.SetRecorder(recorder);
        recorder.Start();
        m_slot = VideoCaptureSRPFeature.Data.RegistrationManager.Register(m_camera);
        recording = true;
    }

    public void StopRecording()
    {
        if (!recording) return;
        recording = false;
        m_clip.GetRecorder().Stop();
        VideoCaptureSRPFeature.Data.RegistrationManager.Unregister(m_slot);
        m_slot = -1;
    }

    private void OnDestroy()
    {
        StopRecording();
        if (m_camera != null && m_camera.targetTexture != null) m_camera.targetTexture.Release();
    }
}

public interface IPlayableVideo
{
    bool TryGetVideoPath(out string videoPath);
}

public class CameraRecording : IPlayableVideo
{
    public VideoHandle videoHandle;
    public int ClipCount;
    public DateTime LastModified;

    public CameraRecording(VideoHandle videoHandle) { this.videoHandle = videoHandle; }

    public bool TryGetVideoPath(out string videoPath) => RecordingsHandler.TryGetRecordingPath(videoHandle, out videoPath);

    /// <summary>Copies the joined video to the desktop (or the user's home folder when there is none).</summary>
    public bool SaveToDesktop(out string videoFileName)
    {
        videoFileName = null;
        if (!TryGetVideoPath(out string source)) return false;
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        if (string.IsNullOrEmpty(desktop))
            desktop = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile, Environment.SpecialFolderOption.DoNotVerify);
        Directory.CreateDirectory(desktop);
        videoFileName = "content_warning_" + videoHandle.id.ToShortString() + ".webm";
        File.Copy(source, Path.Combine(desktop, videoFileName), true);
        return true;
    }
}

/// <summary>Recordings live on disk: one folder per video, one .webm file per clip.</summary>
public class RecordingsHandler : Singleton<RecordingsHandler>
{
    private const string OutputName = "output.webm";

    public static string GetDirectory() => Path.Combine(Application.persistentDataPath, "TempRecordings");

    /// <summary>A new session starts with an empty recordings folder.</summary>
    protected override void OnCreated()
    {
        var dir = new DirectoryInfo(GetDirectory());
        if (dir.Exists) DeleteDirectory(dir);
    }

    private void OnApplicationQuit()
    {
        var dir = new DirectoryInfo(GetDirectory());
        if (dir.Exists) DeleteDirectory(dir);
    }

    private static void DeleteDirectory(DirectoryInfo directory) => directory.Delete(true);

    private static string[] GetClipFiles(string videoDir) =>
        Directory.GetFiles(videoDir, "*.webm").Where(f => Path.GetFileName(f) != OutputName)
            .OrderBy(File.GetLastWriteTimeUtc).ToArray();

    public static Dictionary<VideoHandle, CameraRecording> GetRecordings()
    {
        var result = new Dictionary<VideoHandle, CameraRecording>();
        if (!Directory.Exists(GetDirectory())) return result;
        foreach (var dir in Directory.GetDirectories(GetDirectory()))
        {
            if (!Guid.TryParse(Path.GetFileName(dir), out Guid id)) continue;
            var clips = GetClipFiles(dir);
            if (clips.Length == 0) continue;
            var handle = new VideoHandle(id);
            result[handle] = new CameraRecording(handle)
            {
                ClipCount = clips.Length,
                LastModified = File.GetLastWriteTime(clips[clips.Length - 1]),
            };
        }
        return result;
    }

    public static bool TryGetRecording(VideoHandle handle, out CameraRecording recording) =>
        GetRecordings().TryGetValue(handle, out recording);

    /// <summary>Joins the video's clips into one output file and returns its path.</summary>
    public static bool TryGetRecordingPath(VideoHandle handle, out string path)
    {
        path = null;
        string dir = Path.Combine(GetDirectory(), handle.id.ToString());
        if (!Directory.Exists(dir)) return false;
        var clips = GetClipFiles(dir);
        if (clips.Length == 0) return false;
        path = Path.Combine(dir, OutputName);
        using var output = File.Create(path);
        foreach (var clip in clips)
        {
            using var input = File.OpenRead(clip);
            input.CopyTo(output);
        }
        return true;
    }
}

public class MainMenuHandler : MonoBehaviour
{
    private void Start() => DeleteTempFolder();

    private void DeleteTempFolder()
    {
        var dir = new DirectoryInfo(RecordingsHandler.GetDirectory());
        if (dir.Exists) dir.Delete(true);
    }
}
