/// <summary>
/// A plain three-member enum, numbered from zero in declaration order.
/// </summary>
public enum SpeedTransitionType
{
	None,
	Absolute,
	Relative
}
