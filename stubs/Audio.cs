// Stand-in for Unity's audio, which does not play here: clips are blank placeholders, and each
// source keeps what it was told to play, so the host can read it.
using System.Collections.Generic;

namespace UnityEngine
{
    public class AudioClip : Object { }

    public class AudioSource : Behaviour
    {
        /// <summary>Every one-shot this source played, in order, with the volume it is heard at: as in
        /// Unity, the source's volume times the one-shot's volume scale.</summary>
        public readonly List<(AudioClip clip, float volume)> playedOneShots = new List<(AudioClip, float)>();

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = clip != null;

        public void Stop() => isPlaying = false;

        public void PlayOneShot(AudioClip clip, float volumeScale) => playedOneShots.Add((clip, volume * volumeScale));
    }

    public static class AudioListener
    {
        public static float volume { get; set; } = 1f;
    }
}
