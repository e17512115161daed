/*
 * Plays one randomly chosen music track per entry under the zone's mixer snapshot. When the track
 * ends, a timeline fades the mixer back to default. Exit cancels that timeline, fades the mixer,
 * plays an ending sting and tweens the track's volume to zero before stopping it. Continue simply
 * starts a new track, and Crash stops everything at once.
 */
using System;
using UnityEngine;
using UnityEngine.Audio;

public class MusicZone : Zone
{
    public float IntroTime = 3f;
    public float FadeOutTime = 0.5f;
    public AudioMixerSnapshot MixerSnapshot;
    public float MixerSnapshotTransitionIn;

    public AudioClip[] sfxMusic;

    AudioSource _audio;
    AudioSource _audioEnd;

    float _volumeIn;

    Timeline _enterTimeline;
    Timeline _exitTimeline;

    void Awake()
    {
        _audio = GetComponent<AudioSource>();
		_audioEnd = transform.GetChild(0).GetComponent<AudioSource>();
        // The volume set in the scene is kept so that Enter can restore it after Exit has faded it
        // to zero.
        _volumeIn = _audio.volume;
    }

    public override float Enter()
    {
		// A previous track's end would reset the mixer in the middle of this one.
		if(_enterTimeline != null)
			_enterTimeline.Stop();

        Game.current.DefaultMixerSnapshot.TransitionTo(0f);

        MixerSnapshot.TransitionTo(MixerSnapshotTransitionIn);

        _audio.volume = _volumeIn;
        // Integer Random.Range excludes its upper bound, so with three clips the index is 0, 1 or
        // 2.
        _audio.clip = sfxMusic[UnityEngine.Random.Range(0, sfxMusic.Length)];
        _audio.time = 0;
        _audio.loop = false;
		_audio.Play();

		// The hold lasts exactly the chosen clip's length, so the mixer fades to default when this
		// track finishes.
		_enterTimeline = this.Timeline(TimelineMode.Update)
				.Hold(_audio.clip.length)
				.Do(s => 
				{
					Game.current.DefaultMixerSnapshot.TransitionTo(FadeOutTime);
				})
				.Play();

        // The fixed intro time is returned, not the track length.
        return IntroTime;
    }

    public override float Continue()
    {
        return this.Enter();
    }

    public override float Exit()
    {
		// Cancelling the end-of-track timeline keeps it from firing the default snapshot again
		// after the zone is left.
		if(_enterTimeline != null)
			_enterTimeline.Stop();

        Game.current.DefaultMixerSnapshot.TransitionTo(FadeOutTime);

		_audioEnd.time = 0;
		_audioEnd.Play();

        // The volume is captured when Exit starts, so the fade runs down from whatever level the
        // track is playing at.
        float vol = _audio.volume;

		_exitTimeline = this.Timeline(TimelineMode.Update)
				.Tween(FadeOutTime, s => {
					_audio.volume = Mathf.Lerp(vol, 0, s.Time);
				})
				.Wait()
				.Do(s => 
				{
					_audio.Stop();
				})
				.Play();

        return FadeOutTime;
    }

    public override void Crash()
    {
		Game.current.DefaultMixerSnapshot.TransitionTo(0f);

		_audio.Stop();
		_audioEnd.Stop();
		
		if(_enterTimeline != null)
			_enterTimeline.Stop();
		if(_exitTimeline != null)
			_exitTimeline.Stop();
    }
}
