/// <summary>
/// A plain five-member enum, numbered from zero in declaration order.
/// </summary>
public enum StoryContinueType
{
	None,
	Checkpoint,
	Savepoint,
	LevelSelect,
	Intro
}
