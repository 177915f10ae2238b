using System.Collections.Generic;

namespace BehaviorTrees
{
    /// SequenceTask is a subclass of CompositeTask. CompositeTask is used as a building
    /// block for ParallelTask and BinarySelectorTask as well
    /// 
    /// CompositeTask enables resetting and iteration over child nodes
    internal abstract class CompositeTask<E> : Task<E>, System.Collections.IEnumerable where E : Entity
    {
        /// <summary> 
        /// Creates a new instance of the CompositeTask class 
        /// </summary>
        /// <param name="children"> The composite node's children </param>
        public CompositeTask(List<Node<E>> children)
        {
            this.children = children;
        }

        /// <summary> 
        /// Child node list
        /// 
        /// Child nodes are stored here
        /// 
        /// Access to this field is provided on purpose to
        /// enable subclasses to access child nodes
        /// </summary>
        protected List<Node<E>> children;

        /// <summary> 
        /// Provides default IEnumerator interface for child nodes
        /// 
        /// </summary>
        public System.Collections.IEnumerator GetEnumerator()
        {
            foreach (Node<E> child in children)
            {
                // Return child nodes
                yield return child;
            }
        }
    }
}
