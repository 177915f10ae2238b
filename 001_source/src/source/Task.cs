using System;

namespace BehaviorTrees
{
	public abstract class Task<E> where E : Entity
	{
		public abstract TaskResult Execute(E entity, TimeSpan ElapsedGameTime);

		public virtual int Select(E entity, TimeSpan ElapsedGameTime)
		{
			return 0;
		}

		public virtual void Reset()
		{
			// To be overridden by subclasses. Should this method not be overridden,
            // it is effectively a no-op.
        }
	}
}
