namespace BehaviorTrees
{
	/// <summary>
	/// Base class for the tasks of decorator nodes; holds the decorated task.
	/// </summary>
	internal abstract class DecoratorTask<E> : Task<E> where E : Entity
	{
		protected Task<E> task;

		public DecoratorTask(Node<E> node, E entity)
		{
			// Evaluate the decorated node into its task
			task = node.Evaluate(entity);
		}
	}
}
