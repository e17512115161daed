/*
 * Plays a zone's ambience as an intro clip, a delayed loop and an outro clip, and switches the
 * player's sound set and the mixer snapshot after set delays. Enter starts the intro and the loop
 * and schedules the player and mixer switches. Exit starts the outro and schedules the loop stop,
 * the player's return to its default set and the mixer's return to default. Continue applies the
 * zone state at once with no transitions. Crash silences all three sources and stops any timeline
 * that was started.
 */
using UnityEngine;
using UnityEngine.Audio;

public class DirtZone : Zone
{
    public PlayerSoundSet PlayerSounds;
	public TransitionSoundSet PlayerTransitionIn;
	public TransitionSoundSet PlayerTransitionOut;

    public AudioMixerSnapshot MixerSnapshot;
    public float MixerSnapshotDelayIn;
    public float MixerSnapshotTransitionIn;
    public float MixerSnapshotDelayOut;
    public float MixerSnapshotTransitionOut;

    AudioSource _sfxAmbIn;
    AudioSource _sfxAmbOut;
    AudioSource _sfxAmbLoop;
    
    public float AmbientLoopDelay = 11.5f;
    public float AmbientTransitionOutDelay = 2f;
    public float PlayerTransitionDelayIn = 7f;
    public float PlayerTransitionDelayOut = 7f;

    Timeline _enterTimeline;
	Timeline _exitTimeline;

    void Awake()
    {
        // The three child objects must exist with exactly these names; if one is missing, the
        // lookup fails here.
        _sfxAmbIn = transform.Find("sfxAmbIn").GetComponent<AudioSource>();
        _sfxAmbLoop = transform.Find("sfxAmbLoop").GetComponent<AudioSource>();
        _sfxAmbOut = transform.Find("sfxAmbOut").GetComponent<AudioSource>();
    }

    public override float Enter()
    {
        // The default snapshot is applied instantly so the zone snapshot's later transition always
        // starts from a known mix.
        Game.current.DefaultMixerSnapshot.TransitionTo(0f);

		_sfxAmbIn.time = 0;
		_sfxAmbIn.Play();

		// The loop start is timed from the intro's start, not its end: with the default 11.5 the
		// loop begins 11.5 s after Enter, whatever the intro clip's length.
		_sfxAmbLoop.PlayDelayed(AmbientLoopDelay);
		
		_enterTimeline = this.Timeline(TimelineMode.Update)
			.Nest(
				tim => tim
				.Hold(PlayerTransitionDelayIn)
				.Do(s =>
				{
					Player.current.SwitchSoundset(PlayerSounds, PlayerTransitionIn, setAsDefault: false);
				})
			)
			.Nest(
				tim => tim
				.Hold(MixerSnapshotDelayIn)
				.Do(s =>
				{
					MixerSnapshot.TransitionTo(MixerSnapshotTransitionIn);
				})
			)
			.Play();

		// The intro clip's length is reported to the caller as the time the entry takes.
		return _sfxAmbIn.clip.length;
	}

    public override float Continue()
    {
		MixerSnapshot.TransitionTo(0f);
		
		// setAsDefault stays false so that Exit can still switch back to the player's previous
		// default set.
		Player.current.SwitchSoundset(PlayerSounds, withTransition: false, setAsDefault: false);
		
		_sfxAmbLoop.Play();

        return 0f;
    }

    public override float Exit()
    {
		_sfxAmbOut.time = 0;
		_sfxAmbOut.Play();

		_exitTimeline = this.Timeline(TimelineMode.Update)
			.Nest(
				tim => tim
				.Hold(AmbientTransitionOutDelay)
				.Do(s =>
				{
					_sfxAmbLoop.Stop();
				})
			)
			.Nest(
				tim => tim
				.Hold(PlayerTransitionDelayOut)
				.Do(s =>
				{
					Player.current.SwitchSoundsetToDefault(PlayerTransitionOut);
				})
			)
			.Nest(
				tim => tim
				.Hold(MixerSnapshotDelayOut)
				.Do(s =>
				{
                    Game.current.DefaultMixerSnapshot.TransitionTo(MixerSnapshotTransitionOut);
				})
			)
			.Play();

        return _sfxAmbOut.clip.length;
    }

    public override void Crash()
    {
		_sfxAmbIn.Stop();
		_sfxAmbOut.Stop();
		_sfxAmbLoop.Stop();
		
		// A timeline exists only after Enter or Exit has run, so each one is checked before it is
		// stopped.
		if(_enterTimeline != null)
			_enterTimeline.Stop();
		if(_exitTimeline != null)
			_exitTimeline.Stop();
    }
}
