using System;

namespace BehaviorTrees
{
	/// <summary>
	/// Waits X amount of seconds before yielding execution to the wait node child.
	/// </summary>
	internal class WaitTask<E> : DecoratorTask<E> where E : Entity
	{
		private double seconds;
		private double start;

		public WaitTask(double seconds, Node<E> node, E entity):
            base(node, entity)
		{
			this.seconds = seconds;
		}

		public override TaskResult Execute(E entity, TimeSpan ElapsedGameTime)
		{
            if (start == 0.0) // The wait has not started yet
            {
                // Remember when we started waiting
                start = ElapsedGameTime.TotalSeconds; 
                
                // We are running while we wait
                return TaskResult.Running; 
            }
            
            // Has more time passed since we started waiting than we have to wait?
            if ((ElapsedGameTime.TotalSeconds - start) > seconds)
            {
                // The wait is over, so execute the child and
                // pass its result back to our parent node
                TaskResult result = task.Execute(entity, ElapsedGameTime); 

                // If the task result is not flagged as busy, we reset the
                // variable we are using to determine the passed time
                if (result != TaskResult.Running) start = 0.0;
                return result; 
            }
            // No, execution needs to wait for more time to pass.
            return TaskResult.Running;
		}

        /// <summary>
        /// Resets the decorated task
        /// </summary>
        public override void Reset()
        {
            task.Reset();
        }
	}
}
