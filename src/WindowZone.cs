using Cradle;
using UnityEngine;
using UnityEngine.Audio;


/// <summary>
/// Window raise and lower: one source for the window sounds, plus a mixer snapshot while inside.
/// </summary>
public class WindowZone : Zone
{
	public float MixerTransitionUp = 3.3f;
	public float MixerTransitionDown = 2.24f;

	public float WindowState { get; private set; }

	public AudioMixerSnapshot MixerSnapshot;
	public AudioClip sfxWindowUp;
	public AudioClip sfxWindowDown;

	AudioSource _audio;

	void Awake ()
	{
		_audio = GetComponent<AudioSource> ();
	}

	public override float Enter ()
	{
		// Go to default snapshot before attaching the zone specific mixer
		Game.current.DefaultMixerSnapshot.TransitionTo (0f);

		// Rise window
		_audio.time = 0f;
		// Raising takes 3.3 s of mixer transition by default, lowering 2.24 s, so the two
		// directions can be matched to their clips separately.
		_audio.clip = sfxWindowUp;
		_audio.Play ();

		// Transition and attach mixer
		MixerSnapshot.TransitionTo (MixerTransitionUp);

		return sfxWindowUp.length;
	}

	public override float Continue ()
	{
		MixerSnapshot.TransitionTo (0f);
		return 0f;
	}

	public override float Exit ()
	{
		// Sink window
		_audio.clip = sfxWindowDown;
		_audio.time = 0f;
		_audio.Play ();

		// Transition and attach default mixer
		Game.current.DefaultMixerSnapshot.TransitionTo (MixerTransitionDown);

		return sfxWindowDown.length;
	}

	public override void Crash ()
	{
		_audio.Stop ();

		// The default snapshot is applied at once, so a crash never leaves the window's mix in
		// place.
		Game.current.DefaultMixerSnapshot.TransitionTo (0f);
	}
}
