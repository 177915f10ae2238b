using System;

namespace BehaviorTrees
{
	/// <summary>
	/// Checks the watched condition each step before executing the decorated task.
	/// </summary>
	internal class WatchTask<E> : DecoratorTask<E> where E : Entity
	{
		private Task<E> condition;

		public WatchTask(Task<E> condition, Node<E> node, E entity) :
			base(node, entity)
		{
			this.condition = condition;
		}

		public override TaskResult Execute(E entity, TimeSpan ElapsedGameTime)
		{
			// The condition fired: interrupt the watched task
			if (condition.Execute(entity, ElapsedGameTime) == TaskResult.Success)
			{
				task.Reset();
				return TaskResult.Failure;
			}
			return task.Execute(entity, ElapsedGameTime);
		}

		public override void Reset()
		{
			task.Reset();
		}
	}
}
