using System;

namespace BehaviorTrees
{
	public delegate int SelectionDelegate<E> (E entity, TimeSpan ElapsedGameTime) where E : Entity;

	/// <summary>
	/// A selection node. Used in Table node.
	/// </summary>
	public class Selection<E> : Node<E> where E : Entity
	{
		private SelectionDelegate<E> method;

		/// <summary>
		/// Constructs a selection node based on a delegate method.
		/// </summary>
		public Selection(SelectionDelegate<E> method)
		{
			this.method = method;
		}

		/// <summary>
		/// Evaluates a task for entity e
		/// </summary>
		public override Task<E> Evaluate(E entity)
		{
			// Evalute the node into a task which can be runned
			return new SelectionTask<E>(method);
		}
	}
}
