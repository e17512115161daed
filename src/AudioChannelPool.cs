/*
 * Keeps a capped set of AudioSource channels, or paired left/right sources in stereo mode, under
 * one container and plays transitions on them. A clip transition plays a random transition clip on
 * a pooled channel, cross-fades it against a base channel and then swaps the base channel's clip.
 * A curve transition tweens the base channel's pitch or an AudioMixer float along a randomly
 * chosen curve. Running tweens are stored per target, so a new transition on the same target stops
 * the old one, and StopAll stops every tween and channel. Stereo fixes the pool's mode, and calls
 * of the wrong mode throw.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Audio;

/// <summary>
/// Stereo placement used by AudioSourceStereo.Pan; Center leaves both sources unpanned.
/// </summary>
public enum Side
{
  Center, Left, Right
}

[System.Serializable]
public class AudioClipStereo
{
  /// <summary>
  /// ToString and length read both L and R, so both must be assigned before either is used.
  /// </summary>
  public AudioClip L;
  public AudioClip R;

  public override string ToString()
  {
    return string.Format("L={0}, R={1}", L.name, R.name);
  }

  /// <summary>
  /// Length of the longer half: clips of 2.5 s and 3 s give 3 s. ClipTransitionStereo uses this as
  /// the transition duration.
  /// </summary>
  public float length { get {return Mathf.Max(L.length, R.length);} }
}

/// <summary>
/// Drives two AudioSources, one per ear, as one channel: setters and transport calls go to both
/// sources, while getters read only L.
/// </summary>
public class AudioSourceStereo
{
  public AudioSource L;
  public AudioSource R;

  /// <summary>
  /// When true, clip assignment swaps the halves (clip.R goes to source L) and GetPan negates every
  /// pan value.
  /// </summary>
  private bool _isLeftHanded;
  private AudioClipStereo _clip;

  /// <summary>
  /// Looks up scene objects named path + "/L" and path + "/R"; both must exist and carry an
  /// AudioSource.
  /// </summary>
  public AudioSourceStereo(string path)
  {
    L = GameObject.Find(path + "/L").GetComponent<AudioSource>();
    R = GameObject.Find(path + "/R").GetComponent<AudioSource>();
  }

  public AudioSourceStereo(Transform transform, string path = "")
  {
    // With an empty path it looks up the direct children L and R; otherwise it looks below path,
    // e.g. "Rig" gives "Rig/L".
    L = transform.Find(path + (path.Length > 0 ? "/" : string.Empty) + "L").GetComponent<AudioSource>();
    R = transform.Find(path + (path.Length > 0 ? "/" : string.Empty) + "R").GetComponent<AudioSource>();
  }

  /// <summary>
  /// Right gives L=-1 and R=+1, Left gives the reverse, and Center gives 0 for both. Left-handed
  /// negates the values, so Right then yields L=+1 and R=-1.
  /// </summary>
  private static void GetPan(Side side, bool leftHanded, out float left, out float right) {
    float dir = leftHanded ? -1f : 1f;
    switch(side)
    {
      case Side.Right:
        left = -1f * dir;
        right = 1f * dir;
        break;
      case Side.Left:
        left = 1f * dir;
        right = -1f * dir;
        break;
      default:
        left = 0f;
        right = 0f;
        break;
    }
  }

  public void Pan(Side side)
  {
    float left, right;
    GetPan(side, this.isLeftHanded, out left, out right);
    L.panStereo = left;
    R.panStereo = right;
  }

  /// <summary>
  /// Blends two placements with ratio 0 meaning a and 1 meaning b. For example, Left to Right at
  /// 0.25 gives L = Lerp(1,-1,0.25) = 0.5 and R = -0.5. Mathf.Lerp clamps ratio to 0..1.
  /// </summary>
  public void Pan(Side a, Side b, float ratio)
  {
    float aL, aR, bL, bR;
    GetPan(a, this.isLeftHanded, out aL, out aR);
    GetPan(b, this.isLeftHanded, out bL, out bR);

    float left = Mathf.Lerp(aL, bL, ratio);
    float right = Mathf.Lerp(aR, bR, ratio);
    L.panStereo = left;
    R.panStereo = right;
  }

  public bool isLeftHanded
  {
    get { return _isLeftHanded; }
    set 
    {
      _isLeftHanded = value;
      // Assigning the clip again reapplies the L/R swap for the new handedness; pan values change
      // only on the next Pan call.
      clip = clip;
    }
  }

  /// <summary>
  /// Reads only L; the transport methods below start and stop both sources together.
  /// </summary>
  public bool isPlaying { get { return L.isPlaying; } }

  public AudioClipStereo clip
  {
    get { return _clip; }
    set 
    {
      _clip = value;

      // A null clip clears both sources; otherwise the halves are swapped when left-handed.
      L.clip = value == null ? null : _isLeftHanded ? value.R : value.L;
      R.clip = value == null ? null : _isLeftHanded ? value.L : value.R;
    }
  }

  public float volume
  {
    get { return L.volume; }
    set 
    {
      L.volume = value;
      R.volume = value;
    }
  }

  public float pitch
  {
    get { return L.pitch; }
    set 
    {
      L.pitch = value;
      R.pitch = value;
    }
  }

  public float time
  {
    get { return L.time; }
    set 
    {
      L.time = value;
      R.time = value;
    }
  }

  /// <summary>
  /// Length of the clip on L only, which is the stereo clip's R half when left-handed; a clip must
  /// be set.
  /// </summary>
  public float length { get { return L.clip.length; } }

  public void Play()
  {
    L.Play();
    R.Play();
  }

  public void PlayDelayed(float delay)
  {
    L.PlayDelayed(delay);
    R.PlayDelayed(delay);
  }

  public void Stop()
  {
    L.Stop();
    R.Stop();
  }  
}

/// <summary>
/// TransitionType decides whether ChannelTransition uses ClipTransition or CurveTransitions.
/// </summary>
[System.Serializable]
public class AudioTransition
{
  public AudioTransitionType TransitionType;
  public ClipTransitionData ClipTransition;
  public CurveTransitionData[] CurveTransitions;
}

public class AudioChannelPool : MonoBehaviour
{
  /// <summary>
  /// Awake creates the stereo list only when this is set, so the value must not change after Awake.
  /// </summary>
  public bool Stereo;

  public AudioMixer Mixer;

  /// <summary>
  /// Once this many channels exist, acquiring reuses existing channels oldest-first instead of
  /// creating more.
  /// </summary>
  public int PoolSize = 10;

  /// <summary>
  /// During cross-fades the dip curve lowers the side being faded out and the rise curve raises the
  /// side being faded in.
  /// </summary>
  public const Easing.EaseType CrossFadeDipCurve = Easing.EaseType.easeInSine;
  public const Easing.EaseType CrossFadeRiseCurve = Easing.EaseType.easeOutSine;
  private Easing.EasingFunction _crossFadeDip = Easing.GetEasingFunction(CrossFadeDipCurve);
  private Easing.EasingFunction _crossFadeRise = Easing.GetEasingFunction(CrossFadeRiseCurve);

  private Transform _container;
  /// <summary>
  /// Timeline of the latest clip transition; each new clip transition stops it first, so only one
  /// set of clip fades and one pending clip switch runs at a time.
  /// </summary>
  private Timeline _clipTimeline;
  private List<AudioSourceStereo> _stereoPool;

  /// <summary>
  /// Curve tweens are keyed by target and mixer tweens by exposed parameter name. Each entry
  /// removes itself when its tween finishes.
  /// </summary>
  Dictionary<CurveTransitionTarget, Timeline> _curveTimelines = new Dictionary<CurveTransitionTarget, Timeline>();
  Dictionary<string, Timeline> _mixerTimelines = new Dictionary<string, Timeline>();

  public AudioSource LastChannelUsed { get; private set; }
  public AudioSourceStereo LastChannelUsedStereo { get; private set; }

  /// <summary>
  /// Parent of all pooled channels; falls back to this object's transform.
  /// </summary>
  public Transform Container
  {
    get
    {
      if (_container == null)
        _container = this.transform;

      return _container;
    }
  }

  void Awake()
  {
    if(Stereo)
    {
      _stereoPool = new List<AudioSourceStereo>();
    }
  }

  /// <summary>
  /// Each entry point passes true if it is a stereo method and false if it is a mono one.
  /// </summary>
  void EnsureStereo(bool stereo)
  {
    if (stereo && !Stereo)
      throw new System.Exception("Can't call stereo function on a non-stereo pool");
    if (!stereo && Stereo)
      throw new System.Exception("Can't call non-stereo functions on a stereo pool");
  }

  /// <summary>
  /// Returns seconds: the chosen clip's length for Clip, the longest curve Duration for Curve, and
  /// 0 for any other type.
  /// </summary>
  public float ChannelTransition(AudioTransition trans, AudioSource baseChannel, AudioMixerGroup baseMixerGroup = null, AudioClip newBaseClip = null)
  {
    EnsureStereo(false);

    float duration = 0f;

    switch (trans.TransitionType)
    {
      case AudioTransitionType.Clip:
        // Mixer group for the transition clip: the given group if one was passed, else the base
        // channel's group, else null when there is no base channel.
        duration = this.ClipTransition(trans.ClipTransition, baseChannel, baseMixerGroup != null || baseChannel == null ? baseMixerGroup : baseChannel.outputAudioMixerGroup, newBaseClip);
        break;
      case AudioTransitionType.Curve:
        duration = this.CurveTransition(trans.CurveTransitions, baseChannel);
        break;
    }

    return duration;
  }

  /// <summary>
  /// Stereo counterpart; the fallback mixer group comes from the base channel's L source.
  /// </summary>
  public float ChannelTransitionStereo(AudioTransition trans, AudioSourceStereo baseChannel, AudioMixerGroup baseMixerGroup = null, AudioClipStereo newBaseClip = null)
  {
    EnsureStereo(true);

    float duration = 0f;

    switch (trans.TransitionType)
    {
      case AudioTransitionType.Clip:
        duration = this.ClipTransitionStereo(trans.ClipTransition, baseChannel, baseMixerGroup != null || baseChannel == null ? baseMixerGroup : baseChannel.L.outputAudioMixerGroup, newBaseClip);
        break;
      case AudioTransitionType.Curve:
        duration = this.CurveTransitionStereo(trans.CurveTransitions, baseChannel);
        break;
    }

    return duration;
  }

  /// <summary>
  /// Only pitch can be read or written here. Any other non-mixer target logs an error and reads as
  /// 0.
  /// </summary>
  float CurveTransition(CurveTransitionData[] transitions, AudioSource baseChannel)
  {
    if (baseChannel == null)
      throw new UnityException("Curve transition can only play if a baseChannel is defined");

    return CurveTransitionBase(
      baseChannel, transitions,
      target => { if (target == CurveTransitionTarget.Pitch) return baseChannel.pitch; Debug.LogError("Invalid CurveTransitionTarget"); return 0; },
      (target, value) => { if (target == CurveTransitionTarget.Pitch) baseChannel.pitch = value; else Debug.LogError("Invalid CurveTransitionTarget"); });
  }

  float CurveTransitionStereo(CurveTransitionData[] transitions, AudioSourceStereo baseChannel)
  {
    if (baseChannel == null)
      throw new UnityException("Curve transition can only play if a baseChannel is defined");

    return CurveTransitionBase(
      baseChannel.L, transitions,
      target => { if (target == CurveTransitionTarget.Pitch) return baseChannel.pitch; Debug.LogError("Invalid CurveTransitionTarget"); return 0; },
      (target, value) => { if (target == CurveTransitionTarget.Pitch) baseChannel.pitch = value; else Debug.LogError("Invalid CurveTransitionTarget"); });
  }

  /// <summary>
  /// Starts one tween per entry, all running in parallel, and returns the longest Duration.
  /// Durations 1.5 and 4 return 4, and an empty array returns 0.
  /// </summary>
  float CurveTransitionBase(AudioSource baseChannel, CurveTransitionData[] transitions, System.Func<CurveTransitionTarget,float> getter, System.Action<CurveTransitionTarget,float> setter)
  {
    float maxDuration = 0f; 

    for (int i = 0; i < transitions.Length; i++)
    {
      CurveTransitionData curveTransition = transitions[i];
      maxDuration = Mathf.Max(maxDuration, curveTransition.Duration);
      switch (curveTransition.TransitionTarget)
      {
        case CurveTransitionTarget.MixerParameter:
          {
            DoMixerParamTransition(curveTransition);
          }
          break;
        default:
          DoOtherCurveTransition(getter, setter, curveTransition);
          break;
        }
    }

    return maxDuration;
  }

  /// <summary>
  /// Interpolates from startVal to EndValue, scales the result by the curve sampled at the same t,
  /// then clamps to Range. With start 0.2, end 1, t 0.5 and a curve value of 0.8, the result is
  /// 0.6*0.8 = 0.48.
  /// </summary>
  static float GetCurveValue(CurveTransitionData trans, int curveIndex, float t, float startVal)
  {
    var val = Mathf.Lerp(startVal, trans.EndValue, t) * trans.Curves[curveIndex].Evaluate(t);
    return Mathf.Clamp(val, trans.Range.x, trans.Range.y);
  }

  void DoOtherCurveTransition(System.Func<CurveTransitionTarget,float> getter, System.Action<CurveTransitionTarget,float> setter, CurveTransitionData trans)
  {
    Timeline timeline;
    // Stops a tween still running on this target so that two tweens never write the same value.
    if (_curveTimelines.TryGetValue(trans.TransitionTarget, out timeline))
    {
      timeline.Stop();
      _curveTimelines.Remove(trans.TransitionTarget);
    }

    // Curves must not be empty; Random.Range(0, n) returns an int from 0 to n-1.
    int curveIndex = Random.Range(0, trans.Curves.Length);

    // The start value is read once, so the tween runs from the value at the moment the transition
    // begins.
    float startVal = getter(trans.TransitionTarget);

    // Each step feeds the timeline's s.Time to the curve; once the tween finishes (Wait), Do drops
    // the map entry.
    Timeline transitionTimeline = this.Timeline(TimelineMode.Update).Tween(trans.Duration, s => 
    {
      setter(trans.TransitionTarget, GetCurveValue(trans, curveIndex, s.Time, startVal));
    })
    .Wait()
    .Do(s => _curveTimelines.Remove(trans.TransitionTarget))
    .Play();

    // Stored so that a later transition on the same target, or StopAll, can stop it.
    _curveTimelines.Add(trans.TransitionTarget, transitionTimeline);
  }

  void DoMixerParamTransition(CurveTransitionData trans)
  {
    Timeline timeline;
    if(_mixerTimelines.TryGetValue(trans.ParamName, out timeline))
    {
      timeline.Stop();
      _mixerTimelines.Remove(trans.ParamName);
    }

    float startVal;
    // A parameter the mixer does not expose ends the call here, with no tween and no entry.
    if (!this.Mixer.GetFloat(trans.ParamName, out startVal))
      return;

    int curveIndex = Random.Range(0, trans.Curves.Length);

    Timeline transitionTimeline = this.Timeline(TimelineMode.Update).Tween(trans.Duration, s => 
    {
      this.Mixer.SetFloat(trans.ParamName, GetCurveValue(trans, curveIndex, s.Time, startVal));
    })
    .Wait()
    .Do(s => _mixerTimelines.Remove(trans.ParamName))
    .Play();

    _mixerTimelines.Add(trans.ParamName, transitionTimeline);
  }

  /// <summary>
  /// Example: a 6 s clip with InTime 1 and OutTime 2. The in-fade runs from 0 to 1 s. At 1 s the
  /// base stops and its new clip is scheduled with a 3 s delay, so it starts at 4 s. The out-fade
  /// then runs from 4 to 6 s.
  /// </summary>
  float ClipTransition(ClipTransitionData trans, AudioSource baseChannel, AudioMixerGroup baseMixerGroup, AudioClip newBaseClip)
  {
    if (trans.TransitionClips == null || trans.TransitionClips.Length < 1)
      throw new UnityException("Trying a loop transition without a clip");

    // Cancels the previous transition's pending fades and switch; the channel that transition was
    // fading is not stopped here.
    if (_clipTimeline != null)
      _clipTimeline.Stop();

    int clipIndex = Random.Range(0, trans.TransitionClips.Length);

    float duration = trans.TransitionClips[clipIndex].length;

    Timeline transitionTimeline = null;

    AudioSource transChannel = this.AcquireChannel(trans.TransitionClips[clipIndex], baseMixerGroup); 
    // Without a fade on the transition side, the clip plays at this volume throughout.
    transChannel.volume = trans.TransitionVolume;

    if (baseChannel != null)
    {
      // The delay is the middle section's length, so the new base clip starts when the out-fade
      // begins.
      System.Action loopSwitchFunc = () => 
      {
        baseChannel.Stop();
        ChangeChannelClip(baseChannel, newBaseClip, duration - trans.InTime - trans.OutTime);
      };

      // Captured before any fade so that the dip starts from the base channel's current volume.
      float baseVolume = baseChannel.volume;

      // When InTime is 0 the switch runs at once, before the transition clip starts.
      if (trans.InTime > 0)
      {
        bool fadeBase = trans.InFade == FadeType.Both || trans.InFade == FadeType.FadeBase;
        bool fadeTrans = trans.InFade == FadeType.Both || trans.InFade == FadeType.FadeTransition;
        transitionTimeline = this.Timeline(TimelineMode.Update).Tween(trans.InTime, s => 
        {
          if (fadeBase)
          {
            baseChannel.volume = _crossFadeDip(baseVolume, 0f, s.Time);
          }
          if (fadeTrans)
          {
            transChannel.volume = _crossFadeRise(0f, trans.TransitionVolume, s.Time);
          }
        })
        .Wait();

        if (loopSwitchFunc != null)
          transitionTimeline.Do(s => loopSwitchFunc());
      }
      else if (loopSwitchFunc != null)
        loopSwitchFunc();

      // The out phase first holds through the middle section (duration minus both fade times). The
      // base then rises to OutBaseVolume rather than to its earlier volume.
      if (trans.OutTime > 0)
      {
        bool fadeBase = trans.OutFade == FadeType.Both || trans.OutFade == FadeType.FadeBase;
        bool fadeTrans = trans.OutFade == FadeType.Both || trans.OutFade == FadeType.FadeTransition;
        // With no in-fade a new timeline is created here, so the hold counts from the transition's
        // start.
        if (transitionTimeline == null)
        {
          transitionTimeline = this.Timeline(TimelineMode.Update);
        }

        transitionTimeline.Hold(duration - trans.InTime - trans.OutTime);
        transitionTimeline.Tween(trans.OutTime, s => 
        {
          if (fadeBase)
          {
            baseChannel.volume = _crossFadeRise(0f, trans.OutBaseVolume, s.Time);
          }
          if (fadeTrans)
          {
            transChannel.volume = _crossFadeDip(trans.TransitionVolume, 0f, s.Time);
          }
        });
      }
    }

    // The transition channel starts and the timeline is played right after it, so both count from
    // the same moment.
    transChannel.Play();

    _clipTimeline = transitionTimeline;
    if (transitionTimeline != null)
      transitionTimeline.Play();

    // The full clip length is returned regardless of the fade times.
    return duration;
  }

  /// <summary>
  /// Same sequence as ClipTransition but with paired sources; duration is the longer of the two
  /// halves.
  /// </summary>
  float ClipTransitionStereo(ClipTransitionData trans, AudioSourceStereo baseChannel, AudioMixerGroup baseMixerGroup, AudioClipStereo newBaseClip)
  {
    if (trans.TransitionClipsStereo == null || trans.TransitionClipsStereo.Length < 1)
      throw new UnityException("Trying a stereo loop transition without a clip");

    if (_clipTimeline != null)
      _clipTimeline.Stop();

    int clipIndex = Random.Range(0, trans.TransitionClipsStereo.Length);

    float duration = trans.TransitionClipsStereo[clipIndex].length;
    Timeline transitionTimeline = null;

    AudioSourceStereo transChannel = this.AcquireChannelStereo(trans.TransitionClipsStereo[clipIndex], baseMixerGroup); 
    transChannel.volume = trans.TransitionVolume;

    if (baseChannel != null)
    {
      System.Action loopSwitchFunc = () => 
      {
        baseChannel.Stop();
        ChangeChannelClipStereo(baseChannel, newBaseClip, duration - trans.InTime - trans.OutTime);
      };

      float baseVolume = baseChannel.volume;

      if (trans.InTime > 0)
      {
        bool fadeBase = trans.InFade == FadeType.Both || trans.InFade == FadeType.FadeBase;
        bool fadeTrans = trans.InFade == FadeType.Both || trans.InFade == FadeType.FadeTransition;
        transitionTimeline = this.Timeline(TimelineMode.Update).Tween(trans.InTime, s => 
        {
          if (fadeBase)
          {
            baseChannel.volume = _crossFadeDip(baseVolume, 0f, s.Time);
          }
          if (fadeTrans)
          {
            transChannel.volume = _crossFadeRise(0f, trans.TransitionVolume, s.Time);
          }
        })
        .Wait();

        if (loopSwitchFunc != null)
          transitionTimeline.Do(s => loopSwitchFunc());
      }
      else if (loopSwitchFunc != null)
        loopSwitchFunc();

      if (trans.OutTime > 0)
      {
        bool fadeBase = trans.OutFade == FadeType.Both || trans.OutFade == FadeType.FadeBase;
        bool fadeTrans = trans.OutFade == FadeType.Both || trans.OutFade == FadeType.FadeTransition;
        if (transitionTimeline == null)
        {
          transitionTimeline = this.Timeline(TimelineMode.Update);
        }

        transitionTimeline.Hold(duration - trans.InTime - trans.OutTime);
        transitionTimeline.Tween(trans.OutTime, s => 
        {
          if (fadeBase)
          {
            baseChannel.volume = _crossFadeRise(0f, trans.OutBaseVolume, s.Time);
          }
          if (fadeTrans)
          {
            transChannel.volume = _crossFadeDip(trans.TransitionVolume, 0f, s.Time);
          }
        });
      }
    }

    transChannel.Play();

    _clipTimeline = transitionTimeline;
    if (transitionTimeline != null)
      transitionTimeline.Play();

    return duration;
  }

  /// <summary>
  /// A different clip resets time to 0 and volume to 1, which undoes any dip. A positive delay
  /// always schedules playback, even for the same clip. With zero delay, only a new non-null clip
  /// is started.
  /// </summary>
  public static void ChangeChannelClip(AudioSource channel, AudioClip newClip, float delay = 0f)
  {
    bool differentClip = newClip != channel.clip;
    if (differentClip)
    {
      channel.clip = newClip;
      channel.time = 0f;
      channel.volume = 1f;
    }

    if (delay > 0)
      channel.PlayDelayed(delay);
    else if (differentClip && newClip != null)
      channel.Play();
  }

  /// <summary>
  /// Unlike the mono version, this does not reset volume to 1.
  /// </summary>
  public static void ChangeChannelClipStereo(AudioSourceStereo channel, AudioClipStereo newClip, float delay = 0f)
  {
    bool differentClip = newClip != channel.clip;
    if (differentClip)
    {
      channel.clip = newClip;
      channel.time = 0f;
    }

    if (delay > 0)
      channel.PlayDelayed(delay);
    else if (differentClip && newClip != null)
      channel.Play();
  }

  /// <summary>
  /// While the container has fewer than PoolSize children, each call creates a channel. After that
  /// it takes the first child and moves it last, so with PoolSize 2 the calls return A, B, A, B.
  /// Every channel returned is stopped and reset.
  /// </summary>
  public AudioSource AcquireChannel(AudioClip clip, AudioMixerGroup mixerGroup)
  {
    EnsureStereo(false);

    string name = "channel for " + clip.name;

    AudioSource channel = null;

    // Counts every child of Container, so any other children placed there also use up pool slots.
    if (this.Container.childCount < this.PoolSize)
    {
      channel = new GameObject(name, typeof(AudioSource)).GetComponent<AudioSource>();
      channel.transform.SetParent(Container);
    }
    else
    {
      channel = this.Container.GetChild(0).GetComponent<AudioSource>();
      channel.transform.SetAsLastSibling();
      channel.name = name;
    }

    channel.Stop();
    channel.playOnAwake = false;
    channel.volume = 1f;
    channel.outputAudioMixerGroup = mixerGroup;
    channel.clip = clip;
    channel.time = 0f;
    
    this.LastChannelUsed = channel;

    return channel;
  }

  /// <summary>
  /// Reuses channels in the same oldest-first order, but tracks them in _stereoPool rather than by
  /// child order. The list exists only after Awake has run with Stereo set.
  /// </summary>
  public AudioSourceStereo AcquireChannelStereo(AudioClipStereo clip, AudioMixerGroup mixerGroup)
  {
    EnsureStereo(true);

    string name = "stereo channel for " + clip.L.name;

    AudioSourceStereo channel;

    if (_stereoPool.Count < this.PoolSize)
    {
      //Create a container object to hold the two AudioSources
      var folder = new GameObject(name).transform;
      folder.SetParent(this.Container);
      //Create two child objects, each with an AudioSource
      //The left must be named such that when sorted, it comes BEFORE the right
      var L = new GameObject("L", typeof(AudioSource));
      var R = new GameObject("R", typeof(AudioSource));
      L.transform.SetParent(folder);
      R.transform.SetParent(folder);

      //Create our AudioSourceStereo object, giving it the path to the L and R sources
      channel = new AudioSourceStereo(folder);

      //Add it to the next available index in our pool
      _stereoPool.Add(channel);
    }
    else
    {
      //Take the most most ready stereo source AND put it on the end of the list, so that the next pool acquire
      //request will have next in the list

      //Take the first item in the list
      channel = _stereoPool[0];
      //Remove it
      _stereoPool.RemoveAt(0);
      //Add it at the end of the list, so that it is next to be borrowed again
      _stereoPool.Add(channel);

      //Change the name of the folder to reflect the new clip
      channel.L.transform.parent.name = name;
    }

    // Resets both sources: stopped, volume 1, the same mixer group, the clip assigned with the
    // current handedness, and centred.
    channel.Stop();
    channel.L.playOnAwake = false;
    channel.R.playOnAwake = false;
    channel.volume = 1f;
    channel.L.outputAudioMixerGroup = mixerGroup;
    channel.R.outputAudioMixerGroup = mixerGroup;
    channel.clip = clip;
    channel.time = 0f;
    channel.Pan(Side.Center);

    this.LastChannelUsedStereo = channel;

    return channel;
  }

  /// <summary>
  /// Stops all tweens and forgets them, then stops every channel. The maps are cleared only after
  /// both loops, since removing entries during the foreach would break the iteration.
  /// </summary>
  public void StopAll()
  {
    foreach (Timeline timeline in _mixerTimelines.Values)
      timeline.Stop();
    foreach (Timeline timeline in _curveTimelines.Values)
      timeline.Stop();
    _mixerTimelines.Clear();
    _curveTimelines.Clear();
    if (_clipTimeline != null)
    {
      _clipTimeline.Stop();
      _clipTimeline = null;
    }

    // Stereo channels are stopped through the pool list, mono channels through the container's
    // children.
    if(this.Stereo)
    {
      if(_stereoPool != null)
      { 
        for(int i = 0; i<_stereoPool.Count; i++)
        {
          _stereoPool[i].Stop();
        }
      }
    }
    else
    {
      int ceil = Container.childCount;
      //Stop all channel sources
      for (int i = 0; i < ceil; i++)
      {
        this.Container.GetChild(i).GetComponent<AudioSource>().Stop();
      }
    }
  }
}
