using System.Collections.Generic;

namespace BehaviorTrees
{
    /// <summary>
    /// Table Node
    /// 
    /// This is a decorator, since it has a single index node that determines
    /// which subtree to evaluate
    /// ------------------------------
    /// 
    /// A table is a decorator that evaluates an index to determine which
    /// child to evaluate. The index may be an integer constant or an 
    /// expression that evaluates to an integer. If the index value is invalid
    /// then the table will return a failure.
    /// </summary>
    public class Table<E> : Decorator<E>, System.Collections.IEnumerable where E : Entity
    {
        protected List<Node<E>> children = new List<Node<E>>();
        
        /// <summary>
        /// Constructs a table node
        /// </summary>
        /// <param name="node">
        /// The index node of the table
        /// </param>
        public Table(Node<E> node) : 
            base(node)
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

        public override Task<E> Evaluate(E entity)
        {
            return new TableTask<E>(node, children, entity);
        }
    }
}
