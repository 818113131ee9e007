// Stand-in for the Unity engine type UnityEngine.AudioSource (not the engine): what it would play,
// as data; no sound is made. isPlaying holds from Play until Stop.
namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool isPlaying { get; private set; }

        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
        public void PlayOneShot(AudioClip clip) { }
    }
}
