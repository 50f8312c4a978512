// Stand-in for the host game's menu truck, the bus item and its sound holder.
using System;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

[Serializable]
public class Sound
{
    public AudioClip[] Sounds = new AudioClip[0];
    public AudioSource Source;
    public float Volume = 1f;

    /// <summary>Plays one of the clips at a point from a temporary source that removes itself.</summary>
    public AudioSource Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f,
        float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
    {
        if (Sounds == null || Sounds.Length == 0) return null;
        AudioClip clip = Sounds[Random.Range(0, Sounds.Length)];
        if (clip == null) return null;
        var go = new GameObject("Sound " + clip.name);
        go.transform.position = position;
        AudioSource source = go.AddComponent<AudioSource>();
        source.clip = clip;
        source.volume = Volume * volumeMultiplier;
        source.spatialBlend = 1f;
        source.outputAudioMixerGroup = Source != null ? Source.outputAudioMixerGroup : null;
        source.Play();
        Object.Destroy(go, clip.length);
        return source;
    }
}

public class TruckMenuAnimated : MonoBehaviour
{
    public Transform frontPanelTransform;
    public Transform antennaMiddleTransform;
    public Transform antennaBackTransform;
    public Transform dishTransform;
    public Transform windowLeftTransform;
    public Transform windowRightTransform;
    public ParticleSystem particleSkeletonSmokeFirst;
    public ParticleSystem particleSkeletonSmokeLast;
    public Sound soundSpeedUp = new Sound();
    public Sound soundLoop = new Sound();
    public Sound soundBodyRustleShort01 = new Sound();
    public Sound soundBodyRustleShort02 = new Sound();
    public Sound soundSwerveFast01 = new Sound();
    public Sound soundSlowDown = new Sound();
    public Sound soundSkeletonHit = new Sound();
}

public class ItemVehicle : MonoBehaviour
{
    public Sound backingUpBeepSound = new Sound();
    public Sound impactSoundBig = new Sound();
    public Sound impactSoundMedium = new Sound();
}
