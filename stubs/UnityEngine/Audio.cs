// Stand-in for Unity's audio (AudioSource, AudioClip, AudioSettings): not Unity; only the members src/ calls. No
// audio device: once per frame each playing source's clip samples for the frame time go through OnAudioFilterRead
// of the components on its GameObject, and the result is dropped.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class AudioSettings
    {
        /// <summary>
        /// Fixed at 48000 in this stub; Unity reports the sample rate the audio output actually
        /// runs at.
        /// </summary>
        public static int outputSampleRate => 48000;
    }

    public sealed class AudioClip : Object
    {
        internal float[] Data;
        internal int Samples, Channels, Frequency;

        private AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name, Samples = lengthSamples, Channels = channels, Frequency = frequency,
                Data = new float[lengthSamples * channels]
            };
        }

        /// <summary>Copies interleaved samples in from the sample frame offsetSamples on.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * Channels;
            if (data == null || start < 0 || start > Data.Length) return false;
            Array.Copy(data, 0, Data, start, Math.Min(data.Length, Data.Length - start));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        private const int OutputChannels = 2;
        private static readonly List<AudioSource> All = new List<AudioSource>();
        private static readonly Dictionary<Type, MethodInfo> FilterMethods = new Dictionary<Type, MethodInfo>();

        public AudioClip clip;
        public bool loop;
        public bool playOnAwake = true;
        public float spatialBlend;
        public float volume = 1f;
        private bool playing;
        private double clipPosition, frameCarry;

        public AudioSource() { All.Add(this); }

        public bool isPlaying => playing && isActiveAndEnabled;
        public void Play() { playing = true; clipPosition = 0; }

        private void OnEnable() { if (playOnAwake && clip != null) Play(); }
        private void OnDisable() { playing = false; }

        /// <summary>The next frames of the clip (looped or ending), as stereo interleaved samples.</summary>
        private float[] Render(int frames)
        {
            var data = new float[frames * OutputChannels];
            if (clip == null || clip.Samples == 0) return data;
            double step = (double)clip.Frequency / AudioSettings.outputSampleRate;
            for (int f = 0; f < frames; f++)
            {
                int i = (int)clipPosition;
                if (i >= clip.Samples)
                {
                    if (!loop) { playing = false; break; }
                    clipPosition -= clip.Samples;
                    i = (int)clipPosition;
                }
                for (int c = 0; c < OutputChannels; c++)
                    data[f * OutputChannels + c] = clip.Data[i * clip.Channels + Math.Min(c, clip.Channels - 1)];
                clipPosition += step;
            }
            return data;
        }

        private static MethodInfo FilterMethod(Type t)
        {
            if (!FilterMethods.TryGetValue(t, out var m))
            {
                for (var x = t; x != null && m == null; x = x.BaseType)
                    m = x.GetMethod("OnAudioFilterRead", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.DeclaredOnly, null, new[] { typeof(float[]), typeof(int) }, null);
                FilterMethods[t] = m;
            }
            return m;
        }

        /// <summary>Once per frame: a buffer of dt * outputSampleRate frames for each playing source.</summary>
        internal static void RunAudio(float dt)
        {
            All.RemoveAll(s => s == null);
            foreach (var s in All.ToArray())
            {
                if (!s.isPlaying) continue;
                s.frameCarry += dt * AudioSettings.outputSampleRate;
                int frames = (int)s.frameCarry;
                s.frameCarry -= frames;
                if (frames <= 0) continue;
                float[] data = s.Render(frames);
                // OnAudioFilterRead runs here on the main thread, once per frame, with a buffer
                // sized to that frame's time and stereo interleaved; Unity calls it on the audio
                // thread with buffers of the DSP buffer size.
                foreach (var c in s.gameObject.GetComponents<Behaviour>())
                {
                    var m = c.enabled ? FilterMethod(c.GetType()) : null;
                    try { m?.Invoke(c, new object[] { data, OutputChannels }); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                }
            }
        }

        internal static void ResetState() => All.Clear();
    }
}
