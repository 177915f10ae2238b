namespace BehaviorTrees
{
	/// <summary>
	/// Base class of every entity that a behavior tree runs for.
	/// </summary>
	public class Entity
	{
	}
}
