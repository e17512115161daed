/*
 * Settings for an extra car sound; Channel holds the pooled stereo source once a car starts it.
 */
using UnityEngine;
using UnityEngine.Audio;

[System.Serializable]
public class CarSoundEffect
{
    public AudioSourceStereo Channel { get; set; }
    public Vector2 Time;
    public AudioClipStereo[] Sounds;
    public AudioMixerGroup MixerGroup;
    public bool ShouldPan;
    public bool StopOnHit;
    public bool StopOnDestroy;
}
