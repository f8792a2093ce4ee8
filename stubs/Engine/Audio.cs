// Stand-in for the engine's audio (UnityEngine, UnityEngine.Audio): sources, clips, filters and mixer groups as data holders;
// a source plays for its clip's length (by its pitch) on the audio clock; nothing is heard.
using System;

namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioReverbPreset { Off, Generic, PaddedCell, Room, Bathroom, Livingroom, Stoneroom, Auditorium, Concerthall, Cave, Arena, Hangar, CarpetedHallway, Hallway, StoneCorridor, Alley, Forest, City, Mountains, Quarry, Plain, ParkingLot, SewerPipe, Underwater, Drugged, Dizzy, Psychotic, User }

    public static partial class AudioSettings
    {
        /// <summary>
        /// This stub returns Time.time, so the value only moves with frames. Unity's dspTime is the
        /// audio system's own clock.
        /// </summary>
        public static double dspTime => Time.time;
    }

    public partial class AudioClip : Object
    {
        public float length;
    }

    public partial class AudioSource : Behaviour
    {
        public AudioClip clip;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f, spread;
        public int priority = 128;
        public bool playOnAwake = true, loop;
        public AudioRolloffMode rolloffMode;
        [NonSerialized] double startAt = double.MaxValue;

        public bool isPlaying
        {
            get
            {
                if (startAt == double.MaxValue || clip == null || AudioSettings.dspTime < startAt) return false;
                return loop || AudioSettings.dspTime < startAt + clip.length / Mathf.Max(0.01f, Mathf.Abs(pitch));
            }
        }
        public void Play() => startAt = AudioSettings.dspTime;
        public void PlayScheduled(double time) => startAt = time;
        public void Stop() => startAt = double.MaxValue;
        internal override void Activated() { if (playOnAwake && clip != null) Play(); }
    }

    public partial class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f;
    }

    public partial class AudioReverbFilter : Behaviour
    {
        public AudioReverbPreset reverbPreset = AudioReverbPreset.User;
    }
}
