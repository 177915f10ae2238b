namespace BehaviorTrees
{
	/// <summary>
	/// Runs its child while watching a condition; once the condition succeeds the child is interrupted.
	/// </summary>
	public class Watch<E> : Decorator<E> where E : Entity
	{
		private ConditionDelegate<E> condition;

		public Watch(ConditionDelegate<E> condition, Node<E> node) :
			base(node)
		{
			this.condition = condition;
		}

		public override Task<E> Evaluate(E entity)
		{
			return new WatchTask<E>(new ConditionTask<E>(condition), node, entity);
		}
	}
}
