// Stand-in for the Unity engine's audio (clips, sources, listener, mixers and snapshots), written
// from the calls of this project's scripts; not Unity's code. Nothing is heard: a playing source's
// time advances with the frames and it stops at its clip's end unless it loops.
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            // Only the length is kept, samples divided by frequency (44100 at 22050 gives 2 s);
            // channels, stream and sample data are dropped, unlike Unity's clip.
            return new AudioClip { name = name, length = lengthSamples / (float)frequency };
        }
    }

    public sealed class AudioListener : Behaviour
    {
        public static bool pause { get; set; }
    }

    public sealed class AudioSource : Behaviour
    {
        AudioClip _clip;
        float _time;
        float _delay = -1f;
        readonly List<float> _oneShots = new List<float>();

        public float volume = 1f;
        public float pitch = 1f;
        public float panStereo;
        public bool loop;
        public bool playOnAwake = true;
        public AudioMixerGroup outputAudioMixerGroup;

        public AudioClip clip
        {
            get { return _clip; }
            set
            {
                if (value == _clip) return;
                _clip = value;
                Stop();
            }
        }

        public float time
        {
            get { return _time; }
            set { _time = _clip == null ? 0f : Mathf.Clamp(value, 0f, _clip.length); }
        }

        bool _playing;
        public bool isPlaying { get { return _playing || _oneShots.Count > 0; } }

        public void Play()
        {
            _delay = -1f;
            if (_clip == null) return;
            if (_time >= _clip.length) _time = 0f;
            _playing = true;
        }

        public void PlayDelayed(float delay)
        {
            _playing = false;
            _delay = delay;
        }

        public void Stop()
        {
            _playing = false;
            _delay = -1f;
            _time = 0f;
        }

        public void PlayOneShot(AudioClip clip)
        {
            if (clip != null) _oneShots.Add(clip.length);
        }

        internal void Advance(float seconds)
        {
            if (_delay >= 0f && (_delay -= seconds) < 0f) Play();
            else if (_playing)
            {
                _time += seconds * pitch;
                if (_time >= _clip.length)
                {
                    if (loop) _time %= _clip.length;
                    else Stop();
                }
            }
            for (int i = _oneShots.Count - 1; i >= 0; i--)
                if ((_oneShots[i] -= seconds) <= 0f) _oneShots.RemoveAt(i);
        }
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixer : Object
    {
        readonly Dictionary<string, float> _parameters = new Dictionary<string, float>();

        public AudioMixer(string name) { this.name = name; }

        public AudioMixerSnapshot currentSnapshot { get; internal set; }

        public void AddParameter(string name, float value) { _parameters[name] = value; }

        /// <summary>False for a parameter that isn't exposed.</summary>
        public bool GetFloat(string name, out float value) { return _parameters.TryGetValue(name, out value); }

        public bool SetFloat(string name, float value)
        {
            if (!_parameters.ContainsKey(name)) return false;
            _parameters[name] = value;
            return true;
        }
    }

    public sealed class AudioMixerGroup : Object
    {
        public AudioMixerGroup(AudioMixer mixer, string name) { this.name = name; }
    }

    public sealed class AudioMixerSnapshot : Object
    {
        public AudioMixer audioMixer { get; private set; }

        public AudioMixerSnapshot(AudioMixer mixer, string name) { audioMixer = mixer; this.name = name; }

        /// <summary>
        /// Switches at once and ignores timeToReach, and no mixer parameter changes; Unity blends
        /// the parameters toward the snapshot over that time.
        /// </summary>
        public void TransitionTo(float timeToReach) { audioMixer.currentSnapshot = this; }
    }
}
