namespace BehaviorTrees
{
	/// <summary>
	/// Base class for nodes that decorate a single child node.
	/// </summary>
	public abstract class Decorator<E> : Node<E> where E : Entity
	{
		protected Node<E> node;

		public Decorator(Node<E> node)
		{
			this.node = node;
		}
	}
}
