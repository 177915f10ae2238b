namespace BehaviorTrees
{
	/// <summary>
	/// Waits a number of seconds before executing its child.
	/// </summary>
	public class Wait<E> : Decorator<E> where E : Entity
	{
		private double seconds;

		public Wait(double seconds, Node<E> node) :
			base(node)
		{
			this.seconds = seconds;
		}

		public override Task<E> Evaluate(E entity)
		{
			return new WaitTask<E>(seconds, node, entity);
		}
	}
}
