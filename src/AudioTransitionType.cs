/// <summary>
/// Three plain enums, each numbered from zero in declaration order.
/// </summary>
public enum AudioTransitionType
{
  None,
  Clip,
  Curve
}

public enum CurveTransitionTarget
{
  Pitch,
  MixerParameter
}

public enum FadeType
{
  Both,
  FadeBase,
  FadeTransition
}
