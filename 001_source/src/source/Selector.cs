namespace BehaviorTrees
{
	/// <summary>
	/// Shared behavior for selectors.
	/// </summary>
	public abstract class Selector<E> : Composite<E> where E : Entity
	{
		public Selector()
		{
		}
	}
}
