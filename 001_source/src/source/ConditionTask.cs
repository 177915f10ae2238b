using System;

namespace BehaviorTrees
{
	public delegate TaskResult ConditionDelegate<E>(E entity, TimeSpan ElapsedGameTime) where E : Entity;

    /// Task that resolves a condition
	internal class ConditionTask<E> : Task<E> where E : Entity
	{
		private ConditionDelegate<E> condition;

		public ConditionTask(ConditionDelegate<E> condition)
		{
			// Copy the delegate.
			this.condition = condition;
		}

		public override TaskResult Execute(E entity, TimeSpan ElapsedGameTime)
		{
            // Return the result of our condition
			return condition(entity, ElapsedGameTime);
		}
	}
}
