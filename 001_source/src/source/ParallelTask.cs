using System;
using System.Collections.Generic;

namespace BehaviorTrees
{
	internal class ParallelTask<E> : CompositeTask<E> where E : Entity
	{
		private Task<E> masterTask;
		private List<Task<E>> tasks = new List<Task<E>>();

		public ParallelTask(List<Node<E>> children, Node<E> masterNode, E entity):
            base(children)
		{
			// Get all tasks.
			Task<E> task;
			foreach (Node<E> child in children)
			{
				task = child.Evaluate(entity);

				// See if this node is to be a master one.
				if (child == masterNode)
				{
					masterTask = task;
				}

				tasks.Add(task);
			}
		}

		public override TaskResult Execute(E entity, TimeSpan ElapsedGameTime)
		{
			TaskResult result;

			// Stays true unless one of the tasks is still running.
			bool success = true;

			foreach (Task<E> task in tasks)
			{
				// See what the result is.
				result = task.Execute(entity, ElapsedGameTime);

				// If we found a failure, immediately return.
				if (result == TaskResult.Failure)
				{
					return TaskResult.Failure;
				}

				// If the master node is a success, then this is the end.
				if (task == masterTask && result == TaskResult.Success)
				{
					return TaskResult.Success;
				}

				// If any of the nodes are running, then set that we might need to run.
				if (result == TaskResult.Running)
				{
					success = false;
				}
			}
            
            // Everybody succeeded!
			if (success)
			{
				return TaskResult.Success;
			}

            // We're still going!
			return TaskResult.Running;
		}

        /// <summary>
        /// Resets all child tasks
        /// </summary>
        public override void Reset()
        {
            foreach (Task<E> task in tasks)
            {
                task.Reset();
            }
        }
	}
}
