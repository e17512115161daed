using System;
using UnityEngine;

[Serializable]
public class ClipTransitionData
{
  public AudioClip[] TransitionClips;
  public AudioClipStereo[] TransitionClipsStereo;

  public float TransitionVolume = 1f;
  public float InTime;
  public FadeType InFade;
  public float OutTime;
  public FadeType OutFade;
  public float OutBaseVolume = 1f;
}

/**
 * Curve transition that tweens the value between the current value and EndValue over the Duration. 
 * Curves can be any shape, with the values tracking the CurveLinePosition as a percentage of the duration
 */
[Serializable]
public class CurveTransitionData
{
  public CurveTransitionTarget TransitionTarget;
  public string ParamName;
  public float Duration;
  public float EndValue;
  public AnimationCurve[] Curves;
  /// <summary>
  /// Every sampled value is clamped into x..y; the default 0..1 suits volume but limits pitch.
  /// </summary>
  public Vector2 Range = new Vector2(0f, 1f);
}
