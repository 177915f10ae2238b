using System;

namespace BehaviorTrees
{
	public class SelectionTask<E> : Task<E> where E : Entity
	{
		private SelectionDelegate<E> method;

		public SelectionTask(SelectionDelegate<E> method)
		{
			this.method = method;
		}

		// We should never execute this. We would be setting a column in the table to run.
		// Its possible someone makes a mistake. If this happens we return failure.
		public override TaskResult Execute(E entity, TimeSpan ElapsedGameTime)
		{
			// Check for proper tree integrity
            System.Diagnostics.Debug.Assert(false);
			return TaskResult.Failure;
		}

		// This is the one we care about. It is used in TableTask to get which value
		// we select.
		public override int Select(E entity, TimeSpan ElapsedGameTime)
		{
			return method(entity, ElapsedGameTime);
		}
	}
}
