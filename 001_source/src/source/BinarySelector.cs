namespace BehaviorTrees
{
    /// <summary>
    /// A Binary Selector acts like an if statement
    /// 
    /// Handling of binary selector is done in BinarySelectorTask that handles
    /// the current node (whether it should be handling its children next cycle or not)
    /// </summary>
    public class BinarySelector<E> : Composite<E> where E : Entity
    {
        /// <summary>
        /// A node that evaluates to TaskResult.SUCCESS or TaskResult.FAILURE
        /// </summary>
        private Node<E> node;

        /// <summary>
        /// Constructs a binary selector node
        /// </summary>
        public BinarySelector(Node<E> node)
        {
            // Store our condition for evaluation
            this.node = node;
        }

        /// <summary>
        /// Evaluates an entity for next behavior step to be taken
        /// 
        /// Normally behavior is taken from the top of the behavior tree
        /// All parent node types have their own way of returning the behavior
        /// </summary>
        /// <returns>
        /// An instance of a BinarySelectorTask, which is a running node
        /// by BehaviorTrees sytem standards
        /// </returns>
        /// <param name="entity">The entity to check the behavior of</param>
        public override Task<E> Evaluate(E entity)
        {
            return new BinarySelectorTask<E>(node, children, entity);
        }
    }
}
