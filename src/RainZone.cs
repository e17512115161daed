using Cradle;
using UnityEngine;
using UnityEngine.Audio;


/// <summary>
/// Rain ambience: a one-shot intro clip, then a loop on the same source; on exit the loop
/// crossfades into a separate outro source.
/// </summary>
public class RainZone : Zone
{
	public AudioClip sfxRainIn;
	public AudioClip sfxRainLoop;
	public AudioClip sfxRainOut;

	public float CrossFadeOutTime = 0.5f;

	public AudioSourceStereo sfxCarSplash;

	public float MixerSnapshotTransitionIn = 7f;
	public float MixerSnapshotTransitionOut = 7f;
	public AudioMixerSnapshot MixerSnapshot;

	AudioSource _audioIn;
	AudioSource _audioOut;
	float _volumeIn;

	Timeline _enterTimeline;
	Timeline _exitTimeline;

	void Awake ()
	{
		_audioIn = transform.Find ("sfxRainIn").GetComponent<AudioSource> ();
		_audioOut = transform.Find ("sfxRainOut").GetComponent<AudioSource> ();
		_audioOut.clip = sfxRainOut;
		// The inspector volume is kept so each Enter or Continue restarts at full level and the exit
		// crossfade targets the same level, after an earlier fade drove it to zero.
		_volumeIn = _audioIn.volume;
	}

	public override float Enter ()
	{
		// Go to default snapshot before attaching the zone specific mixer
		Game.current.DefaultMixerSnapshot.TransitionTo (0f);
		MixerSnapshot.TransitionTo (MixerSnapshotTransitionIn);

		// A running exit crossfade would fade the new intro out.
		if (_exitTimeline != null) {
			_exitTimeline.Stop ();
		}

		_enterTimeline = this.Timeline (TimelineMode.Update).Do (s => {
			_audioIn.volume = _volumeIn;
			_audioIn.clip = sfxRainIn;
			_audioIn.time = 0f;
			_audioIn.loop = false;
			_audioIn.Play ();
		}).Hold (sfxRainIn.length).Do (s => {
			_audioIn.clip = sfxRainLoop;
			_audioIn.time = 0f;
			_audioIn.loop = true;
			_audioIn.Play ();
		}).Play ();

		return sfxRainIn.length;
	}

	/// <summary>
	/// Resumes straight into the loop with the snapshot applied instantly, skipping the intro and
	/// its long mixer transition.
	/// </summary>
	public override float Continue ()
	{
		MixerSnapshot.TransitionTo (0f);

		_audioIn.volume = _volumeIn;
		_audioIn.clip = sfxRainLoop;
		_audioIn.time = 0f;
		_audioIn.loop = true;
		_audioIn.Play ();
		return 0f;
	}

	public override float Exit ()
	{
		// Stopping the enter timeline first keeps its pending loop switch from restarting the
		// source mid crossfade.
		if (_enterTimeline != null) {
			_enterTimeline.Stop ();
		}

		// Fades from the current level, not the stored one, so a partly faded source does not jump
		// back up.
		float vol = _audioIn.volume;
		_audioOut.clip = sfxRainOut;
		_audioOut.time = 0f;
		_audioOut.volume = 0f;
		_audioOut.Play ();

		// Restore default snapshot
		Game.current.DefaultMixerSnapshot.TransitionTo (MixerSnapshotTransitionOut);

		_exitTimeline = this.Timeline (TimelineMode.Update).Tween (CrossFadeOutTime, s => {
			_audioIn.volume = Mathf.Lerp (vol, 0f, s.Time);
			_audioOut.volume = Mathf.Lerp (0f, _volumeIn, s.Time);
		}).Play ();

		// Returns the outro clip's length, not the crossfade time, as the zone's exit duration.
		return sfxRainOut.length;
	}

	public override void Crash ()
	{
		_audioIn.Stop ();
		_audioOut.Stop ();
		if (_enterTimeline != null) {
			_enterTimeline.Stop ();
		}
		if (_exitTimeline != null) {
			_exitTimeline.Stop ();
		}
	}
}
