// Stand-in for the game engine (Unity): web requests on local file:// URIs; audio clips decoded from WAV (own reader),
// Ogg Vorbis (NVorbis) and MP3 (NLayer).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, DataProcessingError = 4 }

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, object uploadHandler)
            : this(url, method) { this.downloadHandler = downloadHandler; }

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }

        // The file is read at once; the operation is done when returned.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation(this);
            byte[] bytes = null;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !uri.IsFile)
                Fail(Result.ConnectionError, "Cannot resolve destination host");
            else
            {
                try { bytes = File.ReadAllBytes(uri.LocalPath); }
                catch (Exception e) { Fail(Result.ConnectionError, "Cannot connect to destination host: " + e.Message); }
            }
            if (bytes != null)
            {
                string err = downloadHandler?.Receive(bytes);
                if (err == null) result = Result.Success;
                else Fail(Result.DataProcessingError, err);
            }
            isDone = true;
            op.Complete();
            return op;
        }

        void Fail(Result r, string message) { result = r; error = message; }

        public void Dispose() => downloadHandler?.Dispose();
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
        public UnityWebRequest webRequest { get; }
    }

    public abstract class DownloadHandler : IDisposable
    {
        public byte[] data { get; private set; }
        public bool isDone => data != null;
        public string error { get; protected set; }

        // Returns an error text when the bytes cannot be used.
        internal virtual string Receive(byte[] bytes) { data = bytes; return null; }
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly AudioType type;

        public DownloadHandlerAudioClip(string url, AudioType audioType) { type = audioType; }
        public AudioClip audioClip { get; private set; }

        /// <summary>
        /// A missing or different download handler gives null here, whereas Unity's GetContent
        /// throws when the request's handler is not a DownloadHandlerAudioClip.
        /// </summary>
        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;

        internal override string Receive(byte[] bytes)
        {
            base.Receive(bytes);
            try
            {
                AudioType t = type != AudioType.UNKNOWN ? type : Sniff(bytes);
                audioClip = t switch
                {
                    AudioType.WAV => AudioDecoders.Wav(bytes),
                    AudioType.OGGVORBIS => AudioDecoders.Vorbis(bytes),
                    AudioType.MPEG => AudioDecoders.Mp3(bytes),
                    _ => throw new InvalidDataException("Unsupported audio type " + t)
                };
                return null;
            }
            catch (Exception e)
            {
                return error = "Unsupported file or audio format: " + e.Message;
            }
        }

        static AudioType Sniff(byte[] b)
        {
            string head = b.Length >= 4 ? Encoding.ASCII.GetString(b, 0, 4) : "";
            if (head == "RIFF") return AudioType.WAV;
            if (head == "OggS") return AudioType.OGGVORBIS;
            if (head.StartsWith("ID3") || b.Length > 1 && b[0] == 0xFF && (b[1] & 0xE0) == 0xE0) return AudioType.MPEG;
            return AudioType.UNKNOWN;
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new(uri, "GET", new DownloadHandlerAudioClip(uri, audioType), null);
    }

    internal static class AudioDecoders
    {
        // RIFF/WAVE: PCM 8 (unsigned), 16, 24, 32-bit integer and 32-bit float samples.
        internal static AudioClip Wav(byte[] b)
        {
            if (b.Length < 12 || Ascii(b, 0) != "RIFF" || Ascii(b, 8) != "WAVE") throw new InvalidDataException("not a RIFF/WAVE file");
            int format = -1, channels = 0, rate = 0, bits = 0, pos = 12;
            while (pos + 8 <= b.Length)
            {
                string id = Ascii(b, pos);
                int size = BitConverter.ToInt32(b, pos + 4), body = pos + 8;
                if (size < 0) throw new InvalidDataException("bad chunk size");
                if (id == "fmt ")
                {
                    if (size < 16 || body + 16 > b.Length) throw new InvalidDataException("short fmt chunk");
                    format = BitConverter.ToUInt16(b, body);
                    channels = BitConverter.ToUInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4);
                    bits = BitConverter.ToUInt16(b, body + 14);
                    if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(b, body + 24);
                }
                else if (id == "data")
                {
                    if (format < 0) throw new InvalidDataException("data before fmt chunk");
                    return WavData(b, body, Math.Min(size, b.Length - body), format, channels, rate, bits);
                }
                pos = body + size + (size & 1);
            }
            throw new InvalidDataException("no data chunk");
        }

        static AudioClip WavData(byte[] b, int start, int size, int format, int channels, int rate, int bits)
        {
            if (channels <= 0 || rate <= 0) throw new InvalidDataException("bad channel count or rate");
            bool isFloat = format == 3;
            if (!(format == 1 && bits is 8 or 16 or 24 or 32 || isFloat && bits == 32))
                throw new InvalidDataException($"unsupported WAV encoding (format {format}, {bits} bits)");
            int bytesPer = bits / 8, frames = size / (bytesPer * channels);
            var data = new float[frames * channels];
            for (int i = 0, p = start; i < data.Length; i++, p += bytesPer)
                data[i] = bits switch
                {
                    8 => (b[p] - 128) / 128f,
                    16 => BitConverter.ToInt16(b, p) / 32768f,
                    24 => ((b[p] | b[p + 1] << 8 | b[p + 2] << 16) << 8 >> 8) / 8388608f,
                    _ => isFloat ? BitConverter.ToSingle(b, p) : BitConverter.ToInt32(b, p) / 2147483648f
                };
            return Make(data, channels, rate);
        }

        internal static AudioClip Vorbis(byte[] b)
        {
            using var reader = new NVorbis.VorbisReader(new MemoryStream(b), true);
            return Make(ReadAll((buf, n) => reader.ReadSamples(buf, 0, n)), reader.Channels, reader.SampleRate);
        }

        internal static AudioClip Mp3(byte[] b)
        {
            using var mp3 = new NLayer.MpegFile(new MemoryStream(b));
            return Make(ReadAll((buf, n) => mp3.ReadSamples(buf, 0, n)), mp3.Channels, mp3.SampleRate);
        }

        static float[] ReadAll(Func<float[], int, int> read)
        {
            var all = new List<float>();
            var buf = new float[16384];
            int n;
            while ((n = read(buf, buf.Length)) > 0) all.AddRange(new ArraySegment<float>(buf, 0, n));
            if (all.Count == 0) throw new InvalidDataException("no audio samples decoded");
            return all.ToArray();
        }

        static AudioClip Make(float[] data, int channels, int rate)
        {
            var clip = AudioClip.Create("", data.Length / channels, channels, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        static string Ascii(byte[] b, int at) => Encoding.ASCII.GetString(b, at, 4);
    }
}
