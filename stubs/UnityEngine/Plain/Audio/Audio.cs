// Stand-in for the Unity engine: audio (AudioClip keeping its samples, AudioSource keeping its play state, AudioListener,
// AudioSettings keeping its configuration); nothing is heard.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode
    {
        Logarithmic = 0,
        Linear = 1,
        Custom = 2,
    }

    public enum AudioSpeakerMode
    {
        Mono = 1,
        Stereo = 2,
        Mode5point1 = 5,
    }

    public struct AudioConfiguration
    {
        public AudioSpeakerMode speakerMode;
    }

    public static class AudioSettings
    {
        private static AudioConfiguration configuration = new AudioConfiguration { speakerMode = AudioSpeakerMode.Stereo };

        public static AudioConfiguration GetConfiguration() => configuration;

        public static bool Reset(AudioConfiguration config)
        {
            configuration = config;
            return true;
        }
    }

    public class AudioClip : Object
    {
        private float[] data = new float[0];

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        /// <summary>Length in seconds.</summary>
        public float length
        {
            get { return frequency > 0 ? (float)samples / frequency : 0f; }
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
                throw new ArgumentException("AudioClip.Create: length, channels and frequency must be greater than 0");
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                data = new float[lengthSamples * channels],
            };
        }

        /// <summary>Writes interleaved samples starting at sample frame offsetSamples.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            int start = offsetSamples * channels;
            Array.Copy(data, 0, this.data, start, Math.Min(data.Length, this.data.Length - start));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples >= samples) return false;
            int start = offsetSamples * channels;
            // A read running past the clip's end stops there and leaves the rest of the buffer as
            // it was; Unity's GetData instead wraps around and reads the remaining samples from
            // the start of the clip.
            Array.Copy(this.data, start, data, 0, Math.Min(data.Length, this.data.Length - start));
            return true;
        }
    }

    public class AudioListener : Behaviour
    {
    }

    /// <summary>Plays in (unscaled) time: after Play the source counts as playing until its clip
    /// has run out (never when looping) or Stop is called; Pause holds the position.</summary>
    public class AudioSource : Behaviour
    {
        private AudioClip playClip;
        private bool playing, paused;
        private float startedAt, startOffset, pausedTime, oneShotUntil;

        public AudioClip clip
        {
            get { return playClip; }
            set
            {
                if (ReferenceEquals(playClip, value)) return;
                playClip = value;
                playing = false;
                paused = false;
                startOffset = 0f;
            }
        }

        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool ignoreListenerPause { get; set; }
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;

        private float Elapsed
        {
            get
            {
                if (paused) return pausedTime;
                if (!playing) return startOffset;
                // A negative pitch moves the position forward here at its absolute rate, whereas
                // Unity plays the clip backwards at a negative pitch.
                return startOffset + (Time.unscaledTime - startedAt) * Math.Abs(pitch);
            }
        }

        /// <summary>Playback position in seconds.</summary>
        public float time
        {
            get
            {
                float t = Elapsed;
                if (playClip == null || playClip.length <= 0f) return 0f;
                if (loop) return t % playClip.length;
                return Math.Min(t, playClip.length);
            }
            set
            {
                startOffset = Math.Max(0f, value);
                startedAt = Time.unscaledTime;
                pausedTime = startOffset;
            }
        }

        public bool isPlaying
        {
            get
            {
                bool main = playing && !paused && playClip != null && (loop || Elapsed < playClip.length);
                return main || Time.unscaledTime < oneShotUntil;
            }
        }

        public void Play()
        {
            // Resumes when paused, restarts when already playing, else starts where time was set.
            if (paused) startOffset = pausedTime;
            else if (playing) startOffset = 0f;
            startedAt = Time.unscaledTime;
            playing = true;
            paused = false;
        }

        public void Stop()
        {
            playing = false;
            paused = false;
            startOffset = 0f;
            oneShotUntil = 0f;
        }

        public void Pause()
        {
            if (!playing || paused) return;
            pausedTime = Elapsed;
            paused = true;
        }

        public void UnPause()
        {
            if (!paused) return;
            Play();
        }

        /// <summary>
        /// volumeScale is ignored here; in Unity it scales the source's volume for this one clip.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null) return;
            float end = Time.unscaledTime + clip.length / Math.Max(0.01f, Math.Abs(pitch));
            if (end > oneShotUntil) oneShotUntil = end;
        }

        public void PlayOneShot(AudioClip clip)
        {
            PlayOneShot(clip, 1f);
        }
    }
}
