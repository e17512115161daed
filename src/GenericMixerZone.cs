/*
 * Switches the audio mixer to this zone's snapshot on Enter and back to the game's default on
 * Exit, returning the transition time used. Continue applies the snapshot immediately, and Crash
 * does nothing.
 */
using UnityEngine;
using UnityEngine.Audio;

public class GenericMixerZone : Zone
{
    public AudioMixerSnapshot MixerSnapshot;
    public float MixerTransitionInTime = 0.1f;
    public float MixerTransitionOutTime = 0.1f;

    public override float Enter()
    {
        Game.current.DefaultMixerSnapshot.TransitionTo(0f);
		MixerSnapshot.TransitionTo(MixerTransitionInTime);
        return MixerTransitionInTime;
    }

    public override float Continue()
    {
		MixerSnapshot.TransitionTo(0f);
        return 0f;
    }

    public override float Exit()
    {
		Game.current.DefaultMixerSnapshot.TransitionTo(MixerTransitionOutTime);
        return MixerTransitionOutTime;
    }

    public override void Crash()
    {}
}
