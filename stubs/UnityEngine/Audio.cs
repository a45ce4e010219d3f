// Stand-in for UnityEngine's audio: AudioClip holds sample data; AudioSource plays its clip frame by
// frame at AudioSettings.outputSampleRate in stereo and hands each block of samples to
// OnAudioFilterRead(float[] data, int channels) of the enabled MonoBehaviours on its object, as
// Unity's audio thread does. Nothing reaches a speaker.
using System;
using System.Collections;
using System.Reflection;

namespace UnityEngine
{
    public static class AudioSettings
    {
        public static int outputSampleRate { get; set; } = 48000;
        internal const int OutputChannels = 2;
    }

    public sealed class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>A silent clip of lengthSamples frames of the given channel count.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("Length, channels and frequency of an AudioClip must be greater than 0.");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        }

        /// <summary>Copies interleaved samples in, starting at frame offsetSamples.</summary>
        public bool SetData(float[] values, int offsetSamples)
        {
            int start = offsetSamples * channels;
            if (values == null || start < 0 || start >= data.Length) return false;
            Array.Copy(values, 0, data, start, Math.Min(values.Length, data.Length - start));
            return true;
        }

        internal float Sample(int frame, int channel) => data[frame * channels + Math.Min(channel, channels - 1)];
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool isPlaying { get; private set; }
        int playId;

        public void Play()
        {
            Stop();
            if (clip == null || !enabled || !gameObject.activeInHierarchy) return;
            isPlaying = true;
            Engine.StartRoutine(null, Playback(++playId));
        }

        public void Stop()
        {
            playId++;
            isPlaying = false;
        }

        IEnumerator Playback(int id)
        {
            double position = 0, due = 0;
            while (true)
            {
                yield return null;
                if (id != playId || this == null) yield break;
                if (!enabled || !gameObject.activeInHierarchy || clip == null) { Stop(); yield break; }
                int rate = AudioSettings.outputSampleRate, ch = AudioSettings.OutputChannels;
                due += Time.deltaTime * rate;
                int frames = (int)due;
                due -= frames;
                var buffer = new float[frames * ch];
                double step = (double)clip.frequency / rate;
                bool ended = false;
                for (int i = 0; i < frames; i++)
                {
                    if (position >= clip.samples)
                    {
                        if (!loop) { ended = true; break; }
                        position -= clip.samples;
                    }
                    int f = (int)position;
                    for (int c = 0; c < ch; c++) buffer[i * ch + c] = clip.Sample(f, c) * volume;
                    position += step;
                }
                Filter(buffer, ch);
                if (ended || id != playId) { if (id == playId) Stop(); yield break; }
            }
        }

        // Each enabled behaviour beside the source gets the block in component order.
        void Filter(float[] buffer, int ch)
        {
            foreach (MonoBehaviour mb in GetComponents<MonoBehaviour>())
            {
                if (!mb.enabled) continue;
                MethodInfo m = Engine.FindMessage(mb.GetType(), "OnAudioFilterRead");
                if (m == null) continue;
                try { m.Invoke(mb, new object[] { buffer, ch }); }
                catch (TargetInvocationException ex) { Debug.LogError($"{ex.InnerException.GetType().Name}: {ex.InnerException.Message} in {mb.GetType().Name}.OnAudioFilterRead"); }
            }
        }
    }
}
