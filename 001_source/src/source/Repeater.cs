namespace BehaviorTrees
{
	/// <summary>
	/// Repeats its child a fixed number of times, or forever when the amount is 0.
	/// </summary>
	public class Repeater<E> : Decorator<E> where E : Entity
	{
		private int amount;

		public Repeater(int amount, Node<E> node) :
			base(node)
		{
			this.amount = amount;
		}

		public override Task<E> Evaluate(E entity)
		{
			return new RepeaterTask<E>(amount, node, entity);
		}
	}
}
