/*
 * Makes a square-wave tone. Awake loops a silent clip so that OnAudioFilterRead runs, and each
 * call overwrites the buffer with the wave. Changes to frequency, volume and on take effect on the
 * next buffer.
 */
using UnityEngine;

namespace Nodegram
{
    [RequireComponent(typeof(AudioSource))]
    public class EightBitTone : MonoBehaviour
    {
        public float frequency = 440f;
        public float volume = 0.15f;
        public bool on;

        private double phase;
        private double sampleRate = 48000.0;
        private float currentGain;

        void Awake()
        {
            sampleRate = AudioSettings.outputSampleRate;

            var src = GetComponent<AudioSource>();

            int lengthSamples = Mathf.Max(256, (int)(sampleRate * 0.1));
            float[] dummy = new float[lengthSamples];
            var clip = AudioClip.Create("toneDummy", lengthSamples, 1, (int)sampleRate, false);
            clip.SetData(dummy, 0);

            src.clip = clip;
            src.loop = true;
            src.playOnAwake = true;
            src.spatialBlend = 0f;
            src.volume = 1f;
            src.Play();
        }

        void OnAudioFilterRead(float[] data, int channels)
        {
            // 440 Hz at 48000 Hz gives an increment of about 0.0092, so each cycle spans about 109
            // frames.
            double increment = frequency / sampleRate;
            float targetGain = on ? volume : 0f;

            for (int i = 0; i < data.Length; i += channels)
            {
                phase += increment;
                if (phase >= 1.0) phase -= 1.0;

                float wave = (phase < 0.5) ? 1f : -1f; // 理想矩波（8bit風）

                // Gain moves 2 percent of the way to its target each frame, so switching on or off
                // fades rather than jumps.
                currentGain += (targetGain - currentGain) * 0.02f;

                float s = wave * currentGain;
                for (int c = 0; c < channels; c++) data[i + c] = s;
            }
        }
    }
}
