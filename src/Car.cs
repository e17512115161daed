/*
 * Plays one car as a sound cue that approaches on a side, arrives, and then either hits the player
 * or passes for points. Game spawns it with Side and BufferTime set. Start launches the Drive
 * coroutine, which buffers, picks clips and plays the approach. Drive then watches the player's
 * steering for HitTimeSpan seconds and reports the result to Game.current. Each frame, Update
 * honks, sets pan and volume from the player's lane, and starts pooled effect channels. Listeners
 * hear of hits, passes and destruction through events and SendMessage, and the object destroys
 * itself once its sounds end unless DontDestroy is set.
 */
using UnityEngine;
using System.Collections;
using System;
using UnityEngine.Audio;
using System.Linq;
using UnityEngine.Serialization;

public class Car : MonoBehaviour
{
    public Car Prefab { get; set; }
    /// <summary>
    /// Seconds from approach start to arrival; Game filters prefabs by this value and subtracts it
    /// from its buffer time.
    /// </summary>
    public float ApproachTime = 2f;
    /// <summary>
    /// Seconds after arrival during which steering into the car counts as a hit; with 0 the hit
    /// test still runs for one frame before the window closes.
    /// </summary>
    public float HitTimeSpan;
    public Side Side;
    public bool Honk = true;
    /// <summary>
    /// Honking starts this many seconds before arrival, e.g. ApproachTime 2 and HonkTime 1 honk 1 s
    /// into the approach.
    /// </summary>
    public float HonkTime = 1f;
    public int Points = 1;
    public bool RegisterHit = true;
    public bool RegisterPoints = true;
    public bool WasHit { get; set; }
    public Side HitSide { get; private set; }
    public CarState State { get; private set; }
    public float ApproachStartTime { get; private set; }
    /// <summary>
    /// Volumes for the player in the opposite lane, in the middle and in the car's lane; Update
    /// blends between them by the player's lane ratio.
    /// </summary>
    public float VolumeOpposite = 0.3f;
    public float VolumeMid = 0.6f;
    public float VolumeSame = 1f;
    /// <summary>
    /// Scales the opposite-side volume by the seconds since the approach began; the default curve
    /// stays flat at 1.
    /// </summary>
    public AnimationCurve Envelope = AnimationCurve.Linear(0f, 1f, 1f, 1f);

    [FormerlySerializedAs("sfxDriveSounds")]
    public AudioClipStereo[] DriveSounds;

    [FormerlySerializedAs("sfxHonkSounds")]
    public AudioClipStereo[] HonkSounds;

    [FormerlySerializedAs("sfxHitSounds")]
    public AudioClipStereo[] HitSounds;

    /// <summary>
    /// Seconds the drive sound keeps playing after a hit before it is stopped.
    /// </summary>
    public float HitDriveStopDelay = 0.15f;
    public float VibrateDelay = 0.2f;

    public CarSoundEffect[] Effects;

    public event Action<Car> OnHit;
    public event Action<Car> OnAfterHit;
    public event Action<Car> OnAfterPass;
    public event Action<Car> OnDestroyed;

    private float _soundTime;
    private float _honkTime;
    /// <summary>
    /// Set on the first honk and never cleared, so each car honks at most once.
    /// </summary>
    private bool _honking = false;

    /// <summary>
    /// Drive clip picked in Drive; it stays null until then, or for good if DriveSounds is empty.
    /// </summary>
    internal AudioClipStereo driveSound;

    private AudioSourceStereo driveChannel;
    private AudioSourceStereo honkChannel;
    private AudioSourceStereo hitChannel;

    /// <summary>
    /// When set, Drive ends after the hit or pass handling without waiting for sounds or destroying
    /// the object.
    /// </summary>
    internal bool DontDestroy;
    /// <summary>
    /// Delay before the approach begins; Game sets it right after Instantiate, before Start runs
    /// Drive.
    /// </summary>
    internal float BufferTime { get; set; }

    void Awake()
    {
        name += " - " + Side;
        // Gives Update a start time during buffering; Drive resets it when the approach actually
        // begins.
        ApproachStartTime = Time.time;

        driveChannel = new AudioSourceStereo(transform, "sfx/sfxDrive");
        honkChannel = new AudioSourceStereo(transform, "sfx/sfxHonk");
        hitChannel = new AudioSourceStereo(transform, "sfx/sfxHit");
    }

    void Start()
    {
        StartCoroutine("Drive");
    }

    /// <summary>
    /// Static, so it is shared by every Car and back-to-back cars avoid the same drive clip.
    /// </summary>
    static AudioClipStereo _lastUsedClip;

    IEnumerator Drive()
    {
        // While State is Buffering, EffectChannelActive starts no effects.
        if (BufferTime > 0)
        {
            State = CarState.Buffering;
            yield return new WaitForSeconds(BufferTime);
        }

        SendMessage("BeforeApproach", SendMessageOptions.DontRequireReceiver);

        // select a random clip, making sure it's not the same as the last one
        if (DriveSounds.Length > 0)
        {
            do
            {
                driveSound = DriveSounds[UnityEngine.Random.Range(0, DriveSounds.Length)];
            } while (driveSound == _lastUsedClip && DriveSounds.Length > 1);
            _lastUsedClip = driveSound;
        }

        // assign clip to channel
        driveChannel.clip = driveSound;

        if (Honk && HonkSounds != null && HonkSounds.Length > 0)
        {
            honkChannel.clip = HonkSounds[UnityEngine.Random.Range(0, HonkSounds.Length)];
        }

        if (HitSounds != null && HitSounds.Length > 0)
        {
            hitChannel.clip = HitSounds[UnityEngine.Random.Range(0, HitSounds.Length)];
        }

        State = CarState.Approaching;
        ApproachStartTime = Time.time;

        driveChannel.Play();

        yield return new WaitForSeconds(ApproachTime);

        State = CarState.Arrived;

        // Arrival time; the HitTimeSpan window is measured from here.
        var time = Time.time;

        // Runs once per frame while Game is Driving and ends on a hit, when the window closes, or
        // when the game leaves Driving.
        while (Game.current.GameState == GameState.Driving)
        {
            // A hit needs the player steering to the center or to the car's side; god mode and the
            // post-hit pause suppress it.
            if (!Game.current.GodMode && !Game.current.IsHitPaused
                && new[] { Side.Center, Side }.Contains(Player.current.SteerSide))
            {
                WasHit = true;
                // A player in the car's lane gives Center, and a centered player gives the car's
                // side, e.g. a Left car hitting a centered player records Left.
                HitSide = Side == Player.current.SteerSide ? Side.Center : Side;

                if (OnHit != null)
                    OnHit(this);

                SendMessage("Hit", SendMessageOptions.DontRequireReceiver);
            }

            // WasHit has a public setter, so a hit flagged from outside is handled here too.
            if (WasHit)
            {
                Debug.LogFormat("HIT by {0}, sound: {1}", name, driveChannel.L.clip.name);

                if (RegisterHit)
                {
                    // RegisterHit destroys all other cars and moves Game to Hit or Crashing, so
                    // the state test below tells which one happened.
                    Game.current.RegisterHit(this, HitSide);

                    if (Game.current.GameState == GameState.Hit)
                    {
                        PlayHitSound();

                        // disable continuous effect channels
                        foreach (var effect in Effects)
                        {
                            if (effect.Channel != null && effect.StopOnHit)
                                effect.Channel.Stop();
                        }
                    }
                }

                if (OnAfterHit != null)
                    OnAfterHit(this);

                SendMessage("AfterHit", SendMessageOptions.DontRequireReceiver);

                // Lets the drive sound run on briefly under the hit before it is cut.
                yield return new WaitForSeconds(HitDriveStopDelay);

                driveChannel.Stop();
                break;
            }
            if (Time.time - time >= HitTimeSpan)
                break;
            else
                yield return null;
        }

        // Counts as a pass only if the game is still Driving and no hit occurred; during the hit
        // pause the pass earns no points.
        if (Game.current.GameState == GameState.Driving && !WasHit)
        {
            if (RegisterPoints && !Game.current.IsHitPaused)
                Game.current.RegisterPoints(Points);

            if (OnAfterPass != null)
                OnAfterPass(this);

            SendMessage("AfterPass", SendMessageOptions.DontRequireReceiver);
        }

        if (DontDestroy)
            yield break;

        // wait for sound to finish
        yield return new WaitForSeconds(Mathf.Max(
                                            driveChannel.isPlaying ? driveChannel.length - ApproachTime : 0,
                                            hitChannel.isPlaying ? hitChannel.clip.length - HitDriveStopDelay : 0
                                        ));

        Destroy(gameObject);
    }

    void Update()
    {
        // Once Game is crashing or crashed, this stops the coroutine and sounds on every frame and
        // skips all mixing below.
        if (Game.current.GameState.In(GameState.Crashing, GameState.Crashed))
        {
            StopCoroutine("Drive");
            driveChannel.Stop();
            honkChannel.Stop();

            // disable continuous effect channels
            foreach (var effect in Effects)
            {
                if (effect.Channel != null && effect.StopOnDestroy)
                    effect.Channel.Stop();
            }

            return;
        }

        // honk
        if (Honk &&
                State == CarState.Approaching &&
                !_honking &&
                !Game.current.IsHitPaused &&
                Player.current.SteerSide == Side &&
                Time.time - ApproachStartTime >= ApproachTime - HonkTime)
        {
            // Fires ApproachTime - HonkTime seconds into the approach, and only if the player
            // steers toward the car at that point.
            _honking = true;
            honkChannel.Play();
        }

        // set volume and pan
        var lane = Side == Side.Left ? -1f : 1f;
        // Left cars sit at lane -1 and every other side at 1; the player's LaneRatio is measured
        // against that.
        float volume;
        float laneRatio = Mathf.Abs(Player.current.LaneRatio);

        // Within 1 of the car's lane counts as the same side: a Left car with LaneRatio -0.5 gets
        // Lerp(0.6, 1, 0.5) = 0.8 at the default volumes.
        if (Mathf.Abs(lane - Player.current.LaneRatio) <= 1)
        {
            volume = Mathf.Lerp(VolumeMid, VolumeSame, laneRatio);

            driveChannel.Pan(Side, Side.Center, laneRatio);
            driveChannel.volume = volume;

            honkChannel.Pan(Side, Side.Center, laneRatio);
            honkChannel.volume = volume;

            for (var i = 0; i < Effects.Length; ++i)
            {
                var effect = Effects[i];
                // This call may start the effect in this frame; effects not started yet are
                // skipped.
                if (!EffectChannelActive(effect))
                    continue;

                effect.Channel.volume = volume;
                if (effect.ShouldPan)
                    effect.Channel.Pan(Side, Side.Center, laneRatio);

            }
        }
        else
        {
            // In the other case, e.g. LaneRatio 0.5 for a Left car, volume is Lerp(0.6, 0.3, 0.5)
            // = 0.45 times the envelope at the seconds since approach start.
            var time = Time.time - ApproachStartTime;
            var env = Envelope.Evaluate(time);

            volume = Mathf.Lerp(VolumeMid, VolumeOpposite, laneRatio) * env;

            driveChannel.Pan(Side);
            driveChannel.volume = volume;

            honkChannel.Pan(Side);
            honkChannel.volume = volume;

            for (var i = 0; i < Effects.Length; ++i)
            {
                var effect = Effects[i];
                if (!EffectChannelActive(effect))
                    continue;

                effect.Channel.volume = volume;
                if (effect.ShouldPan)
                    effect.Channel.Pan(Side);

            }
        }
    }

    /// <summary>
    /// The pooled channel is taken lazily the first time the time since the approach began passes a
    /// random threshold in [Time.x, Time.y]. The threshold is drawn again each frame, so the start
    /// time is only loosely bounded.
    /// </summary>
    public bool EffectChannelActive(CarSoundEffect effect)
    {
        // Once started, the channel is kept in the effect and reused by later calls.
        if (effect.Channel == null && State != CarState.Buffering && Time.time - ApproachStartTime >= UnityEngine.Random.Range(effect.Time.x,
                effect.Time.y))
        {
            // Takes a channel from the shared pool that plays a random clip from Sounds through
            // the effect's mixer group.
            effect.Channel = Game.current.CarSfxPool.AcquireChannelStereo(
                                 effect.Sounds[UnityEngine.Random.Range(0, effect.Sounds.Length)],
                                 effect.MixerGroup);

            effect.Channel.Play();
        }

        return effect.Channel != null;
    }

    public void PlayHitSound()
    {
        // With no hit clip assigned, playback is skipped but the vibration still happens.
        if (hitChannel.clip != null)
        {
            hitChannel.Pan(HitSide);
            hitChannel.Play();
        }

        if (App.current != null)
            App.current.Vibrate(VibrateDelay);
    }

    void OnDestroy()
    {
        // Lets listeners drop their references when the car goes away, whether it destroyed itself
        // or Game removed it.
        if (OnDestroyed != null)
            OnDestroyed(this);
    }
}
