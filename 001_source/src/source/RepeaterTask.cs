using System;

namespace BehaviorTrees
{
	/// <summary>
	/// Iterates its decorator behavior a fixed number of time, or forever.
	/// </summary>
	internal class RepeaterTask<E> : DecoratorTask<E> where E : Entity
	{
		private int counter;
		private int amount;

		public RepeaterTask(int amount, Node<E> node, E entity):
            base(node, entity)
		{
			this.amount = amount;
		}

		public override TaskResult Execute(E entity, TimeSpan ElapsedGameTime)
		{
            // If this is a repeater that has it's counter number equaling or exceeding the amount (e.g. 1+1 >= 2)
			if (amount != 0 && counter + 1 >= amount)
			{
				// An amount of zero never takes this branch and repeats forever; with amount 3,
				// two successes raise counter to 2, then the third result passes through.
				return task.Execute(entity, ElapsedGameTime);
			}

            TaskResult result = task.Execute(entity, ElapsedGameTime);
            if (result != TaskResult.Success)
            {
                // Failure or Running ends this pass without counting it.
                return result;
            }

            // Go on repeating our subtree
			counter++;

			return TaskResult.Running;
		}

        /// <summary>
        /// Resets the decorated task
        /// </summary>
        public override void Reset()
        {
            counter = 0;
            task.Reset();
        }
	}
}
