namespace BehaviorTrees
{
    /// <summary>
    /// Base class for behavior nodes. All of the behavior nodes derive
    /// from this base behavior node.
    /// </summary>
    public abstract class Node<E> where E : Entity
    {
        /// <summary>
        /// Evaluates an entity's current behavior.
        /// </summary>
        public abstract Task<E> Evaluate(E entity);
    }
}
