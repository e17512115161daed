/*
 * Plays a tunnel entry or exit one-shot on this object's audio source and a tunnel ambience on the
 * first child's source, switching the mixer snapshot shortly after each one-shot starts. Enter
 * halts a pending exit before starting. Continue resumes the ambience and snapshot at once, and
 * Crash stops both sources and both timelines.
 */
using Cradle;
using UnityEngine;
using UnityEngine.Audio;


public class TunnelZone : Zone
{
	public AudioClip sfxTunnelIn;
	public AudioClip sfxTunnelOut;

	public float MixerTransitionInDelay = .15f;
	public float MixerTransitionInTime = .1f;
	public float MixerTransitionOutDelay = .15f;
	public float MixerTransitionOutTime = .1f;

	public float AmbienceInDelay = .5f;
	public float AmbienceOutDelay = .5f;

	public AudioMixerSnapshot MixerSnapshot;

	AudioSource _audio;
	AudioSource _audioAmb;

	Timeline _enterTimeline;
	Timeline _exitTimeline;

	void Awake ()
	{
		_audio = GetComponent<AudioSource> ();
		// The ambience source must be the first child; reordering children changes which source
		// this finds.
		_audioAmb = transform.GetChild (0).GetComponent<AudioSource> ();
	}

	public override float Enter ()
	{
		// Go to default snapshot before attaching the zone specific mixer
		Game.current.DefaultMixerSnapshot.TransitionTo (0f);

		if (_exitTimeline != null) {
			_exitTimeline.Stop ();
		}

		// With the defaults the ambience starts 0.5 s and the snapshot change 0.15 s after the
		// one-shot, and the snapshot then takes 0.1 s to reach the tunnel mix.
		_enterTimeline = this.Timeline (TimelineMode.Update).Do (s => {
			_audio.clip = sfxTunnelIn;
			_audio.time = 0f;
			_audio.Play ();

			_audioAmb.time = 0f;
			_audioAmb.PlayDelayed (AmbienceInDelay);
		}).Hold (MixerTransitionInDelay).Do (s => {
			MixerSnapshot.TransitionTo (MixerTransitionInTime);
		}).Play ();

		return sfxTunnelIn.length;
	}

	public override float Continue ()
	{
		_audioAmb.time = 0f;
		_audioAmb.Play ();

		MixerSnapshot.TransitionTo (0f);

		return 0f;
	}

	public override float Exit ()
	{
		_exitTimeline = this.Timeline (TimelineMode.Update).Nest (tim => {
			tim.Do (s => {
				_audio.clip = sfxTunnelOut;
				_audio.time = 0f;
				_audio.Play ();
			}).Hold (MixerTransitionOutDelay).Do (s => {
				Game.current.DefaultMixerSnapshot.TransitionTo (MixerTransitionOutTime);
			});
		}).Nest (tim => tim.Hold (AmbienceOutDelay).Do (s => _audioAmb.Stop ())).Play ();

		return sfxTunnelOut.length;
	}

	public override void Crash ()
	{
		_audio.Stop ();
		_audioAmb.Stop ();

		if (_enterTimeline != null) {
			_enterTimeline.Stop ();
		}
		if (_exitTimeline != null) {
			_exitTimeline.Stop ();
		}
	}
}
