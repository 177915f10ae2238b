using System;
using System.Collections.Generic;

namespace BehaviorTrees
{
    /// Base class for Sequence, Parallel and Selector node
    /// 
    /// Contains node's children and constructor methods that allow adding a child
    /// Provides an iterator for subsequent subclasses
    /// 
    public abstract class Composite<E> : Node<E>, System.Collections.IEnumerable where E : Entity
    {
        // Container of parent nodes children. 
        // Goes protected to expose it to subclasses
        protected List<Node<E>> children = new List<Node<E>>();

        /// <summary> 
        /// Creates a new instance of the Composite class 
        /// </summary>
        public Composite()
        {
        }

        /// <summary> 
        /// Add a child to parent nodes children
        /// </summary>
        /// <param name="child"> The child to be added </param>
        public void Add(Node<E> child)
        {
            children.Add(child);
        }


        /// <summary> 
        /// Provides an iterator
        /// </summary>
        /// <returns> IEnumerator object based on children nodes </returns>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            foreach (Node<E> child in children)
            {
                yield return child;
            }
        }
    }
    

    /// Sequence base class
    ///
    /// A sequence of nodes will continue to process the nodes
    /// until one of the following conditions are true:
    ///      * We reach the last child node - we succeeded
    ///      * A child node returns a FAILURE - we failed
    /// 
    public class Sequence<E> : Composite<E> where E : Entity
    {
        /// <summary> 
        /// Evaluates an entity for next behavior step to be taken
        /// 
        /// Normally behavior is taken from the top of the behavior tree
        /// All parent node types have their own way of returning the behavior
        /// 
        /// </summary>
        /// <param name="entity"> The entity for which to evaluate the node </param>
        public override Task<E> Evaluate(E entity)
        {
            if (children.Count == 0) throw new Exception("No children in sequence");

            // Pass in the children nodes and the entity
            Task<E> task = new SequenceTask<E>(children, entity);

            // Return the task for execution, starting from the top of the tree
            return task;
        }
    }
}
