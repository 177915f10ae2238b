namespace BehaviorTrees
{
	/// <summary>
	/// Runs all of its children at once. Ends when the master child succeeds or any child fails.
	/// </summary>
	public class Parallel<E> : Composite<E> where E : Entity
	{
		private Node<E> master;

		public Parallel(Node<E> master)
		{
			this.master = master;
			Add(master);
		}

		public override Task<E> Evaluate(E entity)
		{
			return new ParallelTask<E>(children, master, entity);
		}
	}
}
