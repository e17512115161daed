/*
 * Runs a single town ambience source together with delayed changes to the player sound set and the
 * mixer snapshot. Enter and Continue restart the ambience at its stored level, Enter with delayed
 * switches and Continue at once. Exit fades the ambience out, schedules the default sound set and
 * snapshot, and ends by calling Crash, which stops the source and both timelines.
 */
using Cradle;
using UnityEngine;
using UnityEngine.Audio;


public class TownZone : Zone
{
	public float AmbientFadeOut;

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

	AudioSource _sfxAmbient;
	float _volumeIn;

	Timeline _enterTimeline;
	Timeline _exitTimeline;

	void Awake ()
	{
		_sfxAmbient = transform.Find ("sfxAmbient").GetComponent<AudioSource> ();
		// Kept so Enter and Continue undo the fade-out done by Exit.
		_volumeIn = _sfxAmbient.volume;
	}

	public override float Enter ()
	{
		// Go to default snapshot before attaching the zone specific mixer
		Game.current.DefaultMixerSnapshot.TransitionTo (0f);

		// A pending exit would otherwise fade and stop the ambience and restore the defaults.
		if (_exitTimeline != null) {
			_exitTimeline.Stop ();
		}

		_sfxAmbient.volume = _volumeIn;
		_sfxAmbient.time = 0f;
		_sfxAmbient.Play ();

		_enterTimeline = this.Timeline (TimelineMode.Update)
			.Nest (tim => tim.Hold (PlayerTransitionDelayIn).Do (s => Player.current.SwitchSoundset (PlayerSounds, PlayerTransitionIn)))
			.Nest (tim => tim.Hold (MixerSnapshotDelayIn).Do (s => MixerSnapshot.TransitionTo (MixerSnapshotTransitionIn)))
			.Play ();

		// A fixed five seconds is reported, independent of the delays and of any clip length.
		return 5f;
	}

	public override float Continue ()
	{
		_sfxAmbient.volume = _volumeIn;
		_sfxAmbient.time = 0f;
		_sfxAmbient.Play ();

		MixerSnapshot.TransitionTo (0f);

		Player.current.SwitchSoundset (PlayerSounds, withTransition: false);
		return 0f;
	}

	public override float Exit ()
	{
		// The fade starts from the level the source has now, which Enter or Continue set to the
		// stored level.
		var vol = _sfxAmbient.volume;

		// The trailing Do calls Crash, which stops the source and both timelines, this one
		// included.
		_exitTimeline = this.Timeline (TimelineMode.Update).Nest (tim => tim.Tween (AmbientFadeOut, (s) => {
			_sfxAmbient.volume = Mathf.Lerp (vol, 0f, s.Time);
		}).Wait ().Do (s => _sfxAmbient.Stop ())).Nest (tim => tim.Hold (PlayerTransitionDelayOut).Do (s => Player.current.SwitchSoundsetToDefault (PlayerTransitionOut))).Nest (
				tim => tim.Hold (MixerSnapshotDelayOut).Do (s => Game.current.DefaultMixerSnapshot.TransitionTo (MixerSnapshotTransitionOut))).Wait ().Do (s => Crash ()).Play ();

		// The caller is told only the fade time; the player and mixer delays (7 s by default for
		// the player) may run past it.
		return AmbientFadeOut;
	}

	public override void Crash ()
	{
		_sfxAmbient.Stop ();

		if (_enterTimeline != null) {
			_enterTimeline.Stop ();
		}
		if (_exitTimeline != null) {
			_exitTimeline.Stop ();
		}
	}
}
