using System;

namespace BehaviorTrees
{
	public class ActionTask<E> : Task<E> where E : Entity
	{
		private ActionDelegate<E> actionMethod;
		private ResetDelegate<E> resetMethod;

		public ActionTask(ActionDelegate<E> actionMethod, ResetDelegate<E> resetMethod)
		{
			this.actionMethod = actionMethod;
			this.resetMethod = resetMethod;
		}

		public override TaskResult Execute(E entity, TimeSpan ElapsedGameTime)
		{
            // Get the task result from the action
            return actionMethod(entity, ElapsedGameTime);
		}

        /// <summary>
        /// Resets the action by calling its reset method, if there is one
        /// </summary>
        public override void Reset()
        {
            // Let the action reset itself for the next run
            if (resetMethod != null) resetMethod(); 
        }
	}
}
