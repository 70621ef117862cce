// Stand-in for Unity's audio and UnityWebRequest: a clip is its samples, channels and frequency;
// a source "plays" by printing one line and stops after its clip's length; a request for a local
// file with an audio-clip handler decodes the file's header for real (WAV; .ogg by NVorbis; .mp3
// by NLayer). Nothing is heard: the printed lines are the output.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public class AudioClip : Object
    {
        int samplesValue, channelsValue, frequencyValue;
        /// <summary>A placeholder clip of the game: a name and a length, no sound.</summary>
        public AudioClip(string name, float seconds) { this.name = name; frequencyValue = 44100; channelsValue = 1; samplesValue = (int)(seconds * 44100); }
        internal AudioClip(int samples, int channels, int frequency) { samplesValue = samples; channelsValue = channels; frequencyValue = frequency; }
        public AudioClip(IntPtr pointer) : base(pointer) { }
        AudioClip Real => Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase.Resolve(Pointer) as AudioClip ?? this;
        public int samples => Real.samplesValue;
        public int channels => Real.channelsValue;
        public int frequency => Real.frequencyValue;
        public float length => frequency == 0 ? 0 : (float)samples / frequency;
        /// <summary>
        /// Always reports success and frees nothing, unlike Unity, where this releases the clip's
        /// loaded sample data.
        /// </summary>
        public bool UnloadAudioData() => true;
    }

    public class AudioSource : Behaviour
    {
        float played;
        public AudioClip? clip { get; set; }
        public bool loop { get; set; }
        public bool mute { get; set; }
        public float volume { get; set; } = 1;
        public float pitch { get; set; } = 1;
        public bool isPlaying { get; private set; }
        /// <summary>The Sound this source plays, for its printed line.</summary>
        internal string sound = "";
        bool fresh;
        public void Play() { played = 0; isPlaying = fresh = clip; }
        public void Stop() => isPlaying = false;
        internal void Advance(float seconds)
        {
            if (fresh) { fresh = false; Console.WriteLine(FormattableString.Invariant($"[Audio] {sound}: {clip!.name} volume={volume:F2} pitch={pitch:F2} loop={loop}{(mute ? " muted" : "")}")); return; }
            if (!isPlaying || loop) return;
            played += seconds * Math.Abs(pitch);
            if (!clip || played >= clip!.length) isPlaying = false;
        }
    }

    /// <summary>
    /// Setting pause here changes nothing in this stub, because AudioSource.Advance never reads it,
    /// unlike Unity, where a paused listener pauses every source that does not ignore listener
    /// pause.
    /// </summary>
    public static class AudioListener { public static bool pause { get; set; } }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler : Il2CppSystem.Object
    {
        public DownloadHandler(IntPtr pointer) : base(pointer) { }
        /// <summary>The native handler behind this object.</summary>
        public IntPtr m_Ptr { get; set; }
        public void Dispose() { }
    }

    public sealed class UploadHandler : Il2CppSystem.Object { }

    public sealed class UnityWebRequest : Il2CppSystem.Object
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        public const string kHttpVerbGET = "GET";
        readonly string url;
        readonly DownloadHandler? handler;
        /// <summary>
        /// The method, upload handler and timeout are ignored, so every request just reads the
        /// local file at the URL's path, unlike Unity, which sends the given verb over the network.
        /// </summary>
        public UnityWebRequest(string url, string method, DownloadHandler? downloadHandler, UploadHandler? uploadHandler) { this.url = url; handler = downloadHandler; }
        public int timeout { get; set; }
        public bool isDone { get; private set; }
        public Result result { get; private set; }
        public string? error { get; private set; }
        /// <summary>Reads a local file's bytes and hands them to the handler.</summary>
        public void SendWebRequest()
        {
            try
            {
                var bytes = File.ReadAllBytes(new Uri(url).LocalPath);
                if (handler != null) AudioDecoder.Receive(handler.m_Ptr, bytes);
                result = Result.Success;
            }
            catch (IOException e) { result = Result.ConnectionError; error = "Cannot connect to destination host: " + e.Message; }
            isDone = true;
        }
        public void Abort() { }
        public void Dispose() { }
    }

    /// <summary>The stand-in's native audio-clip download handler: it decodes what it receives.</summary>
    public static class AudioDecoder
    {
        sealed class Native { public AudioType Type; public bool Stream; public AudioClip? Clip; }
        static readonly Dictionary<IntPtr, Native> natives = new();
        public static IntPtr Create(IntPtr self, IntPtr url, AudioType type)
        {
            var pointer = Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase.Allocate();
            lock (natives) natives[pointer] = new Native { Type = type };
            return pointer;
        }
        static Native? Of(IntPtr self) => Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase.Resolve(self) is DownloadHandler h && natives.TryGetValue(h.m_Ptr, out var n) ? n : null;
        public static IntPtr GetClip(IntPtr self) => Of(self)?.Clip?.Pointer ?? IntPtr.Zero;
        public static void SetStream(IntPtr self, bool value) { if (Of(self) is { } n) n.Stream = value; }
        internal static void Receive(IntPtr native, byte[] bytes)
        {
            if (!natives.TryGetValue(native, out var n)) return;
            try
            {
                var (samples, channels, frequency) = n.Type switch
                {
                    AudioType.WAV => Wav(bytes),
                    AudioType.OGGVORBIS => Ogg(bytes),
                    _ => Mp3(bytes)
                };
                if (samples > 0 && channels > 0 && frequency > 0) n.Clip = new AudioClip(samples, channels, frequency);
            }
            catch (Exception) { n.Clip = null; }
        }
        static (int, int, int) Wav(byte[] b)
        {
            using var r = new BinaryReader(new MemoryStream(b));
            if (new string(r.ReadChars(4)) != "RIFF") return default;
            r.ReadInt32();
            if (new string(r.ReadChars(4)) != "WAVE") return default;
            int channels = 0, frequency = 0, bits = 0;
            while (r.BaseStream.Position + 8 <= b.Length)
            {
                var id = new string(r.ReadChars(4)); int size = r.ReadInt32();
                if (id == "fmt ") { r.ReadInt16(); channels = r.ReadInt16(); frequency = r.ReadInt32(); r.ReadInt32(); r.ReadInt16(); bits = r.ReadInt16(); r.BaseStream.Position += size - 16; }
                else if (id == "data") return channels == 0 || bits == 0 ? default : (Math.Min(size, b.Length - (int)r.BaseStream.Position) / (channels * bits / 8), channels, frequency);
                else r.BaseStream.Position += size;
            }
            return default;
        }
        static (int, int, int) Ogg(byte[] b)
        {
            using var vorbis = new NVorbis.VorbisReader(new MemoryStream(b), true);
            return ((int)vorbis.TotalSamples, vorbis.Channels, vorbis.SampleRate);
        }
        static (int, int, int) Mp3(byte[] b)
        {
            using var mpeg = new NLayer.MpegFile(new MemoryStream(b));
            var buffer = new float[4096]; long total = 0; int read;
            while ((read = mpeg.ReadSamples(buffer, 0, buffer.Length)) > 0) total += read;
            return ((int)(total / mpeg.Channels), mpeg.Channels, mpeg.SampleRate);
        }
    }
}
