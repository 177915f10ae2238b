using System;

namespace BehaviorTrees
{
	public delegate TaskResult ActionDelegate<E>(E entity, TimeSpan ElapsedGameTime) where E : Entity;

	public delegate void ResetDelegate<E>() where E : Entity;

	/// <summary>
	/// An action node. Contains your own logic.
	/// </summary>
	public class Action<E> : Node<E> where E : Entity
	{
		private ActionDelegate<E> actionMethod;
		private ResetDelegate<E> resetMethod;

		/// <summary>
		/// Constructs an action node based on a delegate method.
		/// </summary>
		public Action(ActionDelegate<E> method)
		{
			this.actionMethod = method;
		}

        /// <summary>
        /// Constructs an action node based on a delegate method and a reset method.
        /// </summary>
        public Action(ActionDelegate<E> method1, ResetDelegate<E> method2)
        {
            this.actionMethod = method1;
            this.resetMethod = method2;
        }

		public override Task<E> Evaluate(E entity)
		{
			// Evalute the node into a task which can be runned
			return new ActionTask<E>(actionMethod, resetMethod);
		}
	}
}
