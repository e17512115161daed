/*
 * Plays a layered sea ambience whose intro, loop and outro live on three named child audio
 * sources, and moves the player's sound set and the mixer snapshot into and out of the zone on
 * delays. Enter starts the intro and schedules the loop. Exit plays the outro and undoes the loop,
 * player and mixer changes. Continue jumps straight to the looping state, and Crash silences
 * everything and halts both stored timelines.
 */
using Cradle;
using UnityEngine;
using UnityEngine.Audio;


public class SeaZone : Zone
{
	public float AmbientLoopDelay = 11.5f;
	public float AmbientTransitionOutDelay = 2f;
	public float AmbientLoopFadeOut;

	public float PlayerTransitionDelayIn = 7f;
	public float PlayerTransitionDelayOut = 7f;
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

	Timeline _enterTimeline;
	Timeline _exitTimeline;

	void Awake ()
	{
		// The three children are looked up by exact name, so renaming one in the scene breaks this
		// lookup.
		_sfxAmbIn = transform.Find ("sfxAmbIn").GetComponent<AudioSource> ();
		_sfxAmbLoop = transform.Find ("sfxAmbLoop").GetComponent<AudioSource> ();
		_sfxAmbOut = transform.Find ("sfxAmbOut").GetComponent<AudioSource> ();
	}

	public override float Enter ()
	{
		// Go to default snapshot before attaching the zone specific mixer
		Game.current.DefaultMixerSnapshot.TransitionTo (0f);

		_sfxAmbIn.time = 0f;
		_sfxAmbIn.Play ();
		// PlayDelayed counts from this call, so with the default 11.5 s the loop begins 11.5 s
		// after the intro starts, whatever the intro's length.
		_sfxAmbLoop.PlayDelayed (AmbientLoopDelay);

		_enterTimeline = this.Timeline (TimelineMode.Update)
			.Nest (tim => tim.Hold (PlayerTransitionDelayIn).Do (s => Player.current.SwitchSoundset (PlayerSounds, PlayerTransitionIn)))
			.Nest (tim => tim.Hold (MixerSnapshotDelayIn).Do (s => MixerSnapshot.TransitionTo (MixerSnapshotTransitionIn)))
			.Play ();

		// Only the intro length is reported; the delayed player and mixer switches are not counted
		// in it.
		return _sfxAmbIn.clip.length;
	}

	public override float Continue ()
	{
		_sfxAmbLoop.Play ();
		Player.current.SwitchSoundset (PlayerSounds, withTransition: false);

		MixerSnapshot.TransitionTo (0f);

		return 0f;
	}

	public override float Exit ()
	{
		_sfxAmbOut.time = 0f;
		_sfxAmbOut.Play ();

		// Each nested branch holds for its own delay before its action; with the defaults the loop
		// stops 2 s in and the player sound set returns 7 s in.
		_exitTimeline = this.Timeline (TimelineMode.Update)
			.Nest (tim => tim.Hold (AmbientTransitionOutDelay).Do (s => _sfxAmbLoop.Stop ()))
			.Nest (tim => tim.Hold (PlayerTransitionDelayOut).Do (s => Player.current.SwitchSoundsetToDefault (PlayerTransitionOut)))
			.Nest (tim => tim.Hold (MixerSnapshotDelayOut).Do (s => Game.current.DefaultMixerSnapshot.TransitionTo (MixerSnapshotTransitionOut)))
			.Play ();

		return _sfxAmbOut.clip.length;
	}

	public override void Crash ()
	{
		_sfxAmbIn.Stop ();
		_sfxAmbOut.Stop ();

		// With a positive fade time the loop ramps to silence instead of cutting off, then stops at
		// its former level; this fade is not stored, so a later Crash cannot stop it.
		if (AmbientLoopFadeOut > 0f) {
			var loopvol = _sfxAmbLoop.volume;
			this.Timeline (TimelineMode.Update).Tween (AmbientLoopFadeOut, (s) => {
				_sfxAmbLoop.volume = Mathf.Lerp (loopvol, 0f, s.Time);
			}).Wait ().Do (s => {
				_sfxAmbLoop.Stop ();
				_sfxAmbLoop.volume = loopvol;
			}).Play ();
		} else {
			_sfxAmbLoop.Stop ();
		}
			
		if (_enterTimeline != null) {
			_enterTimeline.Stop ();
		}
		if (_exitTimeline != null) {
			_exitTimeline.Stop ();
		}
	}
}
