/// <summary>
/// Idle and Cutscene are one state: a new game starts in it and leaves it for Driving.
/// </summary>
public enum GameState
{
    Idle = 0,
    Cutscene = Idle,
    Driving,
    Hit,
    Crashing,
    Crashed
}
