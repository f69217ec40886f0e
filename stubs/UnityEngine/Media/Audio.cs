// Stand-in for UnityEngine.AudioClip, AudioSource and UnityEngine.Audio.AudioMixerGroup: no sound;
// a source knows what it plays (the clip while playing, and every one-shot in OneShots).
using System;
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : Object
    {
        public AudioMixerGroup() { }
        public AudioMixerGroup(string name) { this.name = name; }   // stand-in: the game's mixer groups
    }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioSourceCurveType { CustomRolloff = 0, SpatialBlend = 1, ReverbZoneMix = 2, Spread = 3 }

    public partial class AudioClip : Object
    {
        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create needs positive samples, channels and frequency");
            // Only the name and the length in seconds (samples divided by frequency) are kept;
            // channels and stream are checked or ignored and no sample data is stored, unlike
            // Unity, where the clip holds sample buffers.
            return new AudioClip { name = name, length = (float)lengthSamples / frequency };
        }
    }

    public partial class AudioSource : Behaviour
    {
        [SerializeField] private AudioClip m_Clip;
        [SerializeField] private Audio.AudioMixerGroup m_OutputAudioMixerGroup;
        [SerializeField] private float m_Volume = 1f;
        [SerializeField] private float m_Pitch = 1f;
        [SerializeField] private bool m_Loop;
        [SerializeField] private bool m_PlayOnAwake = true;
        [SerializeField] private float m_SpatialBlend;
        [SerializeField] private AudioRolloffMode m_RolloffMode = AudioRolloffMode.Logarithmic;
        [SerializeField] private float m_MinDistance = 1f;
        [SerializeField] private float m_MaxDistance = 500f;
        [SerializeField] private float m_DopplerLevel = 1f;
        [SerializeField] private float m_Spread;
        [SerializeField] private int m_Priority = 128;
        [SerializeField] private AnimationCurve[] m_Curves = new AnimationCurve[4];

        public AudioClip clip { get => m_Clip; set => m_Clip = value; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get => m_OutputAudioMixerGroup; set => m_OutputAudioMixerGroup = value; }
        public float volume { get => m_Volume; set => m_Volume = Mathf.Clamp01(value); }
        public float pitch { get => m_Pitch; set => m_Pitch = Mathf.Clamp(value, -3f, 3f); }
        public bool loop { get => m_Loop; set => m_Loop = value; }
        public bool playOnAwake { get => m_PlayOnAwake; set => m_PlayOnAwake = value; }
        public float spatialBlend { get => m_SpatialBlend; set => m_SpatialBlend = Mathf.Clamp01(value); }
        public AudioRolloffMode rolloffMode { get => m_RolloffMode; set => m_RolloffMode = value; }
        public float minDistance { get => m_MinDistance; set => m_MinDistance = Mathf.Max(0f, value); }
        public float maxDistance { get => m_MaxDistance; set => m_MaxDistance = Mathf.Max(0f, value); }
        public float dopplerLevel { get => m_DopplerLevel; set => m_DopplerLevel = Mathf.Clamp(value, 0f, 5f); }
        public float spread { get => m_Spread; set => m_Spread = Mathf.Clamp(value, 0f, 360f); }
        public int priority { get => m_Priority; set => m_Priority = Mathf.Clamp(value, 0, 256); }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => m_Curves[(int)type] = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => m_Curves[(int)type];

        // Play state: not serialized, so a clone starts silent.
        private bool playing;
        private float endsAt;

        // Stand-in only: every clip PlayOneShot played, oldest first.
        public List<AudioClip> OneShots { get; } = new List<AudioClip>();

        // A non-looping clip plays for its length at the pitch it started with; a disabled or
        // inactive source plays nothing.
        public bool isPlaying => playing && isActiveAndEnabled && (m_Loop || Time.time < endsAt);

        public void Play()
        {
            if (!isActiveAndEnabled || m_Clip == null) return;   // Unity: can not play a disabled audio source
            playing = true;
            endsAt = Time.time + m_Clip.length / Mathf.Max(Mathf.Abs(m_Pitch), 0.01f);
        }

        public void Stop()
        {
            playing = false;
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        /// <summary>
        /// volumeScale is taken and dropped here and the clip is only recorded in OneShots, while
        /// Unity plays the one-shot with its volume scaled by that value.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null || !isActiveAndEnabled) return;
            OneShots.Add(clip);
        }

        // Unity plays a play-on-awake source when it becomes enabled, and stops it when disabled.
        private void OnEnable() { if (m_PlayOnAwake) Play(); }
        private void OnDisable() => Stop();
    }
}
