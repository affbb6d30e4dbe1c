// A plain stand-in for Unity: audio (AudioClip, AudioSource, AudioListener), written from the game's
// calls and Unity's documentation, not from Unity's source. Nothing is heard: a source only keeps a
// clock. Each frame (Engine.AudioStep, after LateUpdate) a playing source advances `time` by real time
// x pitch, wraps when looping, stops at the clip's end otherwise, and holds while AudioListener.pause
// is on unless it ignores the listener's pause.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            if (channels <= 0) throw new ArgumentException("Number of channels in created clip must be greater than 0");
            if (frequency <= 0) throw new ArgumentException("Frequency in created clip must be greater than 0");
            return new AudioClip { name = name, samples = lengthSamples, frequency = frequency };
        }

        // The samples are not kept: nothing is heard here.
        public bool SetData(float[] data, int offsetSamples) => data != null && offsetSamples >= 0;
    }

    public sealed class AudioListener : Behaviour
    {
        private static float listenerVolume = 1f;

        // Unity keeps these across scene loads, so they are not reset when the world is cleared.
        public static bool pause { get; set; }
        public static float volume { get => listenerVolume; set => listenerVolume = Mathf.Clamp01(value); }
    }

    public sealed class AudioSource : Behaviour
    {
        private static readonly List<AudioSource> live = new List<AudioSource>();

        static AudioSource()
        {
            Engine.AudioStep += Step;
            Engine.Cleared += live.Clear;
        }

        private AudioClip sourceClip;
        private float playTime;
        private bool playing, paused;

        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;
        public float dopplerLevel { get; set; } = 1f;
        public bool ignoreListenerPause { get; set; }

        // Each one-shot still sounding, with its seconds left.
        [NonSerialized] internal readonly List<(AudioClip Clip, float Left)> oneShots = new List<(AudioClip, float)>();

        public AudioSource() { live.Add(this); }

        public AudioClip clip
        {
            get => sourceClip;
            set
            {
                if (ReferenceEquals(sourceClip, value)) return;
                // A new clip stops what was playing; Play starts it.
                sourceClip = value;
                playing = paused = false;
                playTime = 0f;
            }
        }

        // Unity reports 0 while stopped; a time set while stopped is where Play starts.
        public float time
        {
            get => playing ? playTime : 0f;
            set
            {
                float length = sourceClip != null ? sourceClip.length : 0f;
                playTime = length > 0f ? Mathf.Clamp(value, 0f, length) : Mathf.Max(0f, value);
            }
        }

        public bool isPlaying => (playing && !paused) || (oneShots.Count > 0 && !paused);

        internal override void OnNativeAwake()
        {
            if (playOnAwake && sourceClip != null) Play();
        }

        public void Play()
        {
            if (sourceClip == null) return;
            if (paused)
            {
                // Play on a paused source resumes it where it was.
                paused = false;
                if (playing) return;
            }
            // A source that was already playing starts again from the beginning; a stopped one
            // starts at `time`, which is 0 unless it was set before Play.
            if (playing) playTime = 0f;
            playing = true;
        }

        public void Pause()
        {
            if (playing || oneShots.Count > 0) paused = true;
        }

        public void Stop()
        {
            playing = paused = false;
            playTime = 0f;
            oneShots.Clear();
        }

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null)
            {
                Debug.LogError("PlayOneShot was called with a null AudioClip.");
                return;
            }
            if (clip.length > 0f) oneShots.Add((clip, clip.length));
        }

        private static void Step()
        {
            live.RemoveAll(s => s.destroyed);
            foreach (var source in live.ToArray()) source.Advance(Time.unscaledDeltaTime);
        }

        private void Advance(float realSeconds)
        {
            if (paused || !isActiveAndEnabled) return;
            if (AudioListener.pause && !ignoreListenerPause) return;
            float step = realSeconds * pitch;

            for (int i = oneShots.Count - 1; i >= 0; i--)
            {
                oneShots[i] = (oneShots[i].Clip, oneShots[i].Left - Mathf.Abs(step));
                if (oneShots[i].Left <= 0f) oneShots.RemoveAt(i);
            }

            if (!playing || sourceClip == null) return;
            float length = sourceClip.length;
            playTime += step;
            if (playTime < length && playTime >= 0f) return;
            if (loop && length > 0f)
            {
                playTime = Mathf.Repeat(playTime, length);
                if (playTime >= length) playTime = 0f;
            }
            else if (loop) playTime = 0f;
            else
            {
                playing = false;
                playTime = 0f;
            }
        }
    }
}
