/// <summary>
/// A plain three-member enum, numbered from zero in declaration order.
/// </summary>
public enum CarState
{
    Buffering,
    Approaching,
    Arrived
}
