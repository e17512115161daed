/*
 * Moves the car between lanes from touch input and drives its layered engine, ambience, damage,
 * steering-wheel and tire audio. Each Update first checks the game state. A hit applies the active
 * hit transition. A crash plays the crash and heartbeat sounds and schedules every loop to stop.
 * Otherwise, a touch entering a side margin of the screen starts a lane change, and releasing it
 * starts a return to center. LaneRatio eases from its source value to its target over
 * ChangeLaneTime. Sound sets choose the loop clips and the speed. Transition sets, found by their
 * From and To names, decide how the channels change when the set switches.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;

public class Player : MonoBehaviour
{
    /// <summary>
    /// Assigned in Awake, so it refers to the Player that woke most recently.
    /// </summary>
    public static Player current { get; private set; }

    public Side SteerSide { get; private set; }
	public float Speed;
    public float SteerTime { get { return _steerTime; } }
    /// <summary>
    /// Runs from -1 (left lane) through 0 (center) to 1 (right lane).
    /// </summary>
    public float LaneRatio { get; private set; }
    public float LaneRatioSource { get { return _laneRatioSource; } }
    public float LaneRatioTarget { get { return _laneRatioTarget; } }
    /// <summary>
    /// Fraction of the viewport width at each edge: with 0.3, a touch at x ≤ 0.3 steers left and x
    /// ≥ 0.7 steers right.
    /// </summary>
    public float TouchMargin = 0.3f;
    public float GyroSideTriggerAngle = 45f;
    public float GyroCenterTriggerAngle = 30f;
    public float ChangeLaneTime = 0.2f;

	public AudioMixerGroup SteeringWheelMixerGroup;
	public AudioMixerGroup TiresMixerGroup;

	public PlayerSoundSet DefaultSoundSet { get; private set; }
	public PlayerSoundSet CurrentSoundSet { get; private set; }
	public float CrashStopDelay = 0.1f;

    public float SkidApproachLimit = 1f;
    public float SkidSideVolumeMin;
    public float SkidSideVolumeMax;

    public float SkidBackHoldLimit = 3f;
    public float SkidBackVolumeMin;
    public float SkidBackVolumeMax;

    public PlayerSoundSet[] DefaultSoundSets;
	public TransitionSoundSet[] Transitions;

	/// <summary>
	/// Uses the current set's hit transition if it is non-empty, otherwise the default set's,
	/// otherwise null. Both sets must be assigned before this is read. The two properties below
	/// resolve the same way.
	/// </summary>
	public TransitionSoundSet ActiveHitTransition
    {
        get {
            if(CurrentSoundSet.Hit != null && !CurrentSoundSet.Hit.IsEmpty)
                return CurrentSoundSet.Hit;
            if(DefaultSoundSet.Hit != null && !DefaultSoundSet.Hit.IsEmpty)
                return DefaultSoundSet.Hit;
            return null;
        }
    }

	public TransitionSoundSet ActiveSteerSideTransition
    {
        get {
            if(CurrentSoundSet.SteerSide != null && !CurrentSoundSet.SteerSide.IsEmpty)
                return CurrentSoundSet.SteerSide;
            if(DefaultSoundSet.SteerSide != null && !DefaultSoundSet.SteerSide.IsEmpty)
                return DefaultSoundSet.SteerSide;
            return null;
        }
    }

	public TransitionSoundSet ActiveSteerBackTransition
    {
        get {
            if(CurrentSoundSet.SteerBack != null && !CurrentSoundSet.SteerBack.IsEmpty)
                return CurrentSoundSet.SteerBack;
            if(DefaultSoundSet.SteerBack != null && !DefaultSoundSet.SteerBack.IsEmpty)
                return DefaultSoundSet.SteerBack;
            return null;
        }
    }

    AudioSource sfxDriveAmbLoop;
    AudioSource sfxEngineLoop;
    AudioSource sfxDamageLoop;
    AudioSource sfxCrash;
    AudioSource sfxHeart;

	AudioChannelPool poolEngineTrans;
    AudioChannelPool poolDriveAmbTrans;
	AudioChannelPool poolSteeringWheel;
	AudioChannelPool poolTires;
	AudioChannelPool poolDamageTrans;

	PlayerSoundSet _soundSet;
	Timeline _speedTransition;
	Timeline _crashDelayTimeline;

    // touch controls
    SingleTouch _lastTouch = SingleTouch.Empty;
    bool _steering;
    /// <summary>
    /// The margin the finger was in on the previous frame, so a finger held in a margin triggers
    /// steering only once.
    /// </summary>
    Side _lastTouchSteer;
    Side _lastGyroSteer;
    /// <summary>
    /// The time of the last lane change; LaneRatio's interpolation is measured from it.
    /// </summary>
    float _steerTime;
    float _laneRatioSource;
    float _laneRatioTarget;

    // audio 3d
    Side _lastTiresPanSide;

    void Awake()
    {
        current = this;

        sfxDriveAmbLoop = transform.Find("sfx/sfxDriveAmbLoop").GetComponent<AudioSource>();
        sfxEngineLoop = transform.Find("sfx/sfxEngineLoop").GetComponent<AudioSource>();
        sfxDamageLoop = transform.Find("sfx/sfxDamageLoop").GetComponent<AudioSource>();
        sfxCrash = transform.Find("sfx/sfxCrash").GetComponent<AudioSource>();
        sfxHeart = transform.Find("sfx/sfxHeart").GetComponent<AudioSource>();
        poolEngineTrans = transform.Find("sfx/poolEngineTrans").GetComponent<AudioChannelPool>();
		poolDriveAmbTrans = transform.Find("sfx/poolDriveAmbTrans").GetComponent<AudioChannelPool>();
        poolSteeringWheel = transform.Find("sfx/poolSteeringWheel").GetComponent<AudioChannelPool>();
        poolTires = transform.Find("sfx/poolTires").GetComponent<AudioChannelPool>();
        poolDamageTrans = transform.Find("sfx/poolDamageTrans").GetComponent<AudioChannelPool>();

		// Reset runs after the lookups because it stops the sources and pools found above.
		Reset();
    }

    /// <summary>
    /// The sound sets are cleared to null here, so a switch with setAsDefault must come before
    /// Update or any transition reads them.
    /// </summary>
    public void Reset()
    {
        SteerSide = Side.Center;
        LaneRatio = 0;
        _lastTouch = SingleTouch.Empty;
        _steering = false;
        _lastTouchSteer = Side.Center;
        _steerTime = 0;
        _laneRatioSource = 0;
        _laneRatioTarget = 0;

		if(_speedTransition != null)
			_speedTransition.Stop();

		if(_crashDelayTimeline != null)
			_crashDelayTimeline.Stop();
			
		DefaultSoundSet = null;
		CurrentSoundSet = null;
			
		poolEngineTrans.StopAll();
		poolDriveAmbTrans.StopAll();
        poolSteeringWheel.StopAll();
		poolTires.StopAll();
		poolDamageTrans.StopAll();
		
		sfxEngineLoop.Stop();
		sfxDriveAmbLoop.Stop();
		sfxDamageLoop.Stop();
		sfxHeart.Stop();
		sfxCrash.Stop();
    }

	public void SwitchSoundsetToDefault(bool withTransition = true)
	{
		SwitchSoundset(DefaultSoundSet, withTransition : withTransition, setAsDefault : true);
	}

	public void SwitchSoundsetToDefault(TransitionSoundSet transSet)
	{
        SwitchSoundset(DefaultSoundSet, transSet: transSet, setAsDefault: true);
	}

	public void SwitchSoundset(string soundsetName, bool withTransition = true, bool setAsDefault = false)
	{

		// The first set whose Name matches is used; an unknown name logs an error and leaves the
		// sound unchanged.
		var soundSet = DefaultSoundSets.Where(s => s.Name == soundsetName).FirstOrDefault();
		if(soundSet == null) {
			Debug.LogErrorFormat("Player doesn't have a sound set named '{0}'", soundsetName);
			return;
		}

		SwitchSoundset(soundSet, withTransition, setAsDefault);
	}

	public void SwitchSoundset(PlayerSoundSet soundset, bool withTransition = true, bool setAsDefault = false)
	{

		TransitionSoundSet tranSoundSet = null;
		if(withTransition)
		{
            // An exact From/To match is preferred; failing that, the first transition whose To
            // matches is used, whatever its From. Without a transition, the clips are swapped
            // directly.
            if(CurrentSoundSet != null)
    			tranSoundSet = Transitions.Where(ts => ts.From == CurrentSoundSet.Name && ts.To == soundset.Name).FirstOrDefault();

			if(tranSoundSet == null)
    			tranSoundSet = Transitions.Where(ts => ts.To == soundset.Name).FirstOrDefault();
		}

		SwitchSoundset(soundset, tranSoundSet, setAsDefault);
	}

	public void SwitchSoundset(PlayerSoundSet soundset, TransitionSoundSet transSet, bool setAsDefault = false)
	{
        if(setAsDefault)
            DefaultSoundSet = soundset;
        
        this.CurrentSoundSet = soundset;
        // Speed is reset to the new set's base value, and a speed tween may then override it.
        this.Speed = soundset.Speed;
        
        DoTransition(transSet);
	}

    public void DoTransition(TransitionSoundSet transSet)
	{
        // Each loop uses the current set's clip, falling back to the default set's when the
        // current one is null.
        var engineClip = (CurrentSoundSet.EngineLoop != null ? CurrentSoundSet.EngineLoop : DefaultSoundSet.EngineLoop);
        var driveAmbClip = (CurrentSoundSet.DriveAmbienceLoop != null ? CurrentSoundSet.DriveAmbienceLoop : DefaultSoundSet.DriveAmbienceLoop);

        var damageClips = (CurrentSoundSet.DamageLoops != null && CurrentSoundSet.DamageLoops.Length > 0 ? CurrentSoundSet.DamageLoops : DefaultSoundSet.DamageLoops);
        // The damage loop is picked by hit count, clamped to the array: with 3 loops, 0 hits picks
        // index 0 and 5 hits picks index 2. An empty array gives a null clip.
        var damageClip = damageClips.Length > 0 ? damageClips[Mathf.Clamp(Game.current.Hits, 0, damageClips.Length - 1)] : null;

        float transitionTime = 0f;

    	if(transSet != null && transSet.HasEngine) {
			// Only the engine transition's duration is kept; it becomes the length of the speed
			// tween below, and it stays 0 when there is no engine transition.
			transitionTime = poolEngineTrans.ChannelTransition(transSet.Engine, sfxEngineLoop, newBaseClip: engineClip);
		} else {
			AudioChannelPool.ChangeChannelClip(sfxEngineLoop, engineClip);
		}

		if(transSet != null && transSet.HasDriveAmbience) {
			poolDriveAmbTrans.ChannelTransition(transSet.DriveAmbience, sfxDriveAmbLoop, newBaseClip: driveAmbClip);
		} else {
			AudioChannelPool.ChangeChannelClip(sfxDriveAmbLoop, driveAmbClip);
		}

		// The damage transition is indexed by the current hit count. If that count is past the
		// array's end or the entry's type is None, the clip is changed directly.
		if(transSet != null && transSet.HasDamage && transSet.Damage.Length > Game.current.Hits && transSet.Damage[Game.current.Hits].TransitionType != AudioTransitionType.None) {
			poolDamageTrans.ChannelTransition(transSet.Damage[Game.current.Hits], sfxDamageLoop, newBaseClip: damageClip);
		} else {
			AudioChannelPool.ChangeChannelClip(sfxDamageLoop, damageClip);
		}

		if(transSet != null && transSet.HasSteeringWheel) {
			// The steering wheel and the tires have no base loop, so their transitions reuse the
			// pool's last channel and nothing happens when there is no transition.
			poolSteeringWheel.ChannelTransition(transSet.SteeringWheel, poolSteeringWheel.LastChannelUsed, baseMixerGroup: SteeringWheelMixerGroup);
		}

		if(transSet != null && transSet.HasTires) {
			poolTires.ChannelTransitionStereo(transSet.Tires, poolTires.LastChannelUsedStereo, baseMixerGroup: TiresMixerGroup);
		}

		if(transSet != null && transSet.SpeedTransition != SpeedTransitionType.None) {
			// Any running speed tween is stopped so that two tweens never write Speed at once.
			if(_speedTransition != null)
				_speedTransition.Stop();
			
			// Absolute mode moves from SpeedStart to SpeedEnd along the curve; relative mode
			// multiplies the current set's base speed by the curve's value.
			bool absolute = transSet.SpeedTransition == SpeedTransitionType.Absolute;
			_speedTransition = this.Timeline(TimelineMode.Update)
				.Tween(transitionTime, s => {
					if(absolute) {
						Speed = Mathf.Lerp(transSet.SpeedStart, transSet.SpeedEnd, transSet.SpeedCurve.Evaluate(s.Time));
					} else {
						Speed = current.CurrentSoundSet.Speed * transSet.SpeedCurve.Evaluate(s.Time);
					}
				})
				.Play();
		}
	}

    void Update()
    {
		// Steering and audio are frozen while there is no game, while the game is disabled, or
		// while the app is paused.
		if(Game.current == null || !Game.current.enabled || (App.current != null && App.current.IsPaused))
			return;
		
		if(Game.current.GameState == GameState.Hit) {
			if(ActiveHitTransition != null)
				DoTransition(ActiveHitTransition);
		} else if(Game.current.GameState == GameState.Crashing) {
            // The crash clip falls back to the default set's when the current set has none.
            sfxCrash.clip = CurrentSoundSet.Crash != null ? CurrentSoundSet.Crash : DefaultSoundSet.Crash;
            sfxCrash.time = 0;
			sfxCrash.Play();

			sfxHeart.Play();

			if(_speedTransition != null)
				_speedTransition.Stop();

			// The loops stop only after CrashStopDelay (0.1 s by default), so the crash sound
			// starts over them. The return skips the steering handling below.
			_crashDelayTimeline = this.Timeline(TimelineMode.Update)
					.Hold(CrashStopDelay)
					.Do(
						s => {
							poolEngineTrans.StopAll();
							poolDriveAmbTrans.StopAll();
                            poolDamageTrans.StopAll();
							poolTires.StopAll();
                            poolSteeringWheel.StopAll();

							sfxEngineLoop.Stop();
							sfxDriveAmbLoop.Stop();
                            sfxDamageLoop.Stop();
						}
					)
					.Play();
			return;
		} else if(Game.current.GameState == GameState.Crashed) {
			return;
		}

        var newSteering = GetNewSteering();
		if(newSteering != Side.Center && Game.current.GameState != GameState.Crashed) {
            var t = ActiveSteerSideTransition;
            if(t != null) {
				// The skid volume is written into the transition before it runs, so the tire sound
				// starts at that level.
				if(t.HasTires) {
					ApplySkidToTires(t, false);
				}

				DoTransition(t);
				
				if(t.HasTires) {
					// Panning comes after DoTransition, because the transition decides which
					// stereo channel was used last.
					poolTires.LastChannelUsedStereo.Pan(newSteering);
				}
			}

            SteerSide = newSteering;
            _steerTime = Time.time;
			_steering = true;
			// The source is the current ratio, so a change made in mid-move starts from where the
			// car is.
			_laneRatioSource = LaneRatio;
            _laneRatioTarget = SteerSide == Side.Right ? 1f : -1f;
        }
        else if(WasSteeringReleased())
        {
			var t = ActiveSteerBackTransition;
            if(t != null) {
				if(t.HasTires) {
					ApplySkidToTires(t, back: true);
				}

				DoTransition(t);

				if(t.HasTires) {
					// A return to center pans the tires toward the side opposite the one being
					// left.
					poolTires.LastChannelUsedStereo.Pan(SteerSide == Side.Right ? Side.Left : Side.Right);
				}
			}

			SteerSide = Side.Center;
			_steerTime = Time.time;
			_steering = false;
			_laneRatioSource = LaneRatio;
			_laneRatioTarget = 0;
        }

		// Example: with ChangeLaneTime 0.2, steering from 0 to the right lane gives 0.5 after 0.1
		// s, and the clamp holds it at 1 from 0.2 s on.
		var percent = Mathf.Clamp01((Time.time - _steerTime) / ChangeLaneTime);
        LaneRatio = Mathf.Lerp(_laneRatioSource, _laneRatioTarget, percent);
    }

    /// <summary>
    /// Touches that began on the UI are ignored. A finger in its Began phase wins. Otherwise the
    /// previous finger keeps control if it is still active, and after that the first active finger
    /// is used. A side is returned only on the frame the finger enters a margin: a finger held at x
    /// = 0.1 returns Left once and Center after that.
    /// </summary>
    Side GetNewSteering()
    {
        bool isTouch = false;
        SingleTouch finger = SingleTouch.Empty;
        if(TouchInput.touchCount > 0)
        {
            SingleTouch fallbackFinger = SingleTouch.Empty;
            for(int i = 0; i < TouchInput.touchCount; ++i)
            {
                var f = TouchInput.GetSingleTouch(i);
                if(f.beganOnUI)
                    continue;

                if(f.phase == TouchPhase.Began)
                {
                    finger = f;
                    break;
                }
                else if(fallbackFinger == SingleTouch.Empty && f.phase.In(TouchPhase.Began, TouchPhase.Moved, TouchPhase.Stationary))
                    fallbackFinger = f;
            }

            if(finger == SingleTouch.Empty)
            {
                if(_lastTouch != SingleTouch.Empty)
                {
                    var last = TouchInput.GetFinger(_lastTouch.fingerId);
                    if(last != SingleTouch.Empty && 
                        last.phase.In(TouchPhase.Began, TouchPhase.Moved, TouchPhase.Stationary))
                        fallbackFinger = last;
                }

                finger = fallbackFinger;
            }
            // _lastTouch is updated only while some touch exists, so with no touches it keeps the
            // old finger, which WasSteeringReleased then looks up.
            _lastTouch = finger;
        }

        isTouch = finger != SingleTouch.Empty;
        var ratio = isTouch ? Camera.main.ScreenToViewportPoint(finger.position).x : 0f;
        var touchSide = 
            isTouch && ratio <= TouchMargin && _lastTouchSteer != Side.Left ? Side.Left : 
            isTouch && ratio >= 1-TouchMargin && _lastTouchSteer != Side.Right ? Side.Right : 
            Side.Center;

        if(isTouch)
            _lastTouchSteer = ratio <= TouchMargin ? Side.Left : ratio >= 1-TouchMargin ? Side.Right : Side.Center;
        else
            _lastTouchSteer = Side.Center;

        return touchSide;
    }

    /// <summary>
    /// Returns true only while steering. That happens after a crash, or while steered to a side
    /// when the finger is gone, has ended, or has moved into the middle band between the margins.
    /// </summary>
    bool WasSteeringReleased()
    {
        if(!_steering)
            return false;

        var finger = TouchInput.GetFinger(_lastTouch.fingerId);
        var ratio = finger != SingleTouch.Empty ? Camera.main.ScreenToViewportPoint(finger.position).x : 0f;
        return 
            Game.current.GameState == GameState.Crashed || 
            (SteerSide != Side.Center && (
                finger == SingleTouch.Empty || 
                finger.phase == TouchPhase.Ended || 
                (finger != SingleTouch.Empty && ratio > TouchMargin && ratio < 1-TouchMargin)));
    }

	/// <summary>
	/// Sets the tire transition's volume between a minimum and a maximum. When steering to a side,
	/// the volume grows as the closest car's approach nears its end: with a 1 s limit and 0.25 s
	/// left, percent is 0.75. With no car, the minimum is used. When steering back, the volume
	/// falls with how long the side was held: 1.5 s against a 3 s limit gives 0.5. The value is
	/// written into the shared transition object, so it stays there until the next call.
	/// </summary>
	void ApplySkidToTires(TransitionSoundSet transition, bool back)
	{
		float volumeMin;
        float volumeMax;
        float percent;

        if(!back) {
            volumeMin = SkidSideVolumeMin;
            volumeMax = SkidSideVolumeMax;
            _steerTime = Time.time;
            var closestCar = Game.current.GetClosestCar();
            percent = closestCar == null ? 0f : 1f - Mathf.Clamp01((closestCar.ApproachStartTime + closestCar.ApproachTime - Time.time) / SkidApproachLimit);
        } else {
            volumeMin = SkidBackVolumeMin;
            volumeMax = SkidBackVolumeMax;
            var delta = Time.time - _steerTime;
            percent = 1f - Mathf.Clamp01(delta / SkidBackHoldLimit);
        }

        transition.Tires.ClipTransition.TransitionVolume = Mathf.Lerp(volumeMin, volumeMax, percent);
	}
}

/// <summary>
/// One driving sound profile. A null clip or an empty transition here falls back to the default
/// set's entry, and DamageLoops is indexed by hit count.
/// </summary>
[Serializable]
public class PlayerSoundSet
{
    public string Name;
    public float Speed;
	public AudioClip EngineLoop;
	public AudioClip DriveAmbienceLoop;
        public AudioClip[] DamageLoops;
    public AudioClip Crash;
    
    public TransitionSoundSet Hit;

    public TransitionSoundSet SteerSide;
    public TransitionSoundSet SteerBack;
}

/// <summary>
/// Describes how each channel changes when the player moves from the set named From to the set
/// named To. Damage holds one transition per hit count. IsEmpty ignores the speed settings, so a
/// set that only changes speed counts as empty.
/// </summary>
[Serializable]
public class TransitionSoundSet
{
    public string Name;
    public string From;
    public string To;

    public AudioTransition Engine;
    public AudioTransition DriveAmbience;
    public AudioTransition[] Damage;
    public AudioTransition SteeringWheel;
	public AudioTransition Tires;

	public SpeedTransitionType SpeedTransition;
	public AnimationCurve SpeedCurve;
	public float SpeedStart;
	public float SpeedEnd;

	public bool HasEngine { get { return Engine != null && Engine.TransitionType != AudioTransitionType.None; } }
	public bool HasDriveAmbience { get { return DriveAmbience != null && DriveAmbience.TransitionType != AudioTransitionType.None; } }
	public bool HasSteeringWheel { get { return SteeringWheel != null && SteeringWheel.TransitionType != AudioTransitionType.None; } }
	public bool HasTires { get { return Tires != null && Tires.TransitionType != AudioTransitionType.None; } }
	public bool HasDamage { get { return Damage != null && Damage.Length > 0; } }
	public bool IsEmpty { get { return !HasEngine && !HasDriveAmbience && !HasTires && !HasSteeringWheel && !HasDamage; } }
}
