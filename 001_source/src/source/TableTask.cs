using System;
using System.Collections.Generic;

namespace BehaviorTrees
{
    internal class TableTask<E> : DecoratorTask<E>, System.Collections.IEnumerable where E : Entity
    {
        /// <summary> 
        /// Creates a new instance of the TableTask class 
        /// </summary>
        /// <param name="node"> The node for which we will create a task </param>
        /// <param name="children"> The table's children </param>
        /// <param name="entity"> The entity for which we will create the task </param>
        public TableTask(Node<E> node, List<Node<E>> children, E entity) :
            base(node, entity)
        {
            // Evaluate our index.
            index = node.Evaluate(entity);

            // Save our children.
            this.children = children;

            // Evaluate our children into tasks.
            foreach (Node<E> child in children)
            {
                tasks.Add(child.Evaluate(entity));
            }
        }

        /// <summary>
        /// Protected index task
        /// </summary>
        /// <remarks>
        /// Access to this field is provided on purpose to enable subclasses
        /// to access the index task
        /// </remarks>
        protected Task<E> index;

        /// <summary>
        /// Child node list
        /// </summary>
        /// <remarks>
        /// Node structure of the child tasks
        /// Access to this field is provided on purpose to enable subclasses
        /// to access child nodes for index calculation
        /// </remarks>
        protected List<Node<E>> children;

        /// <summary>
        /// A list of evaluated tasks from child nodes
        /// </summary>
        private List<Task<E>> tasks = new List<Task<E>>();

        /// <summary>
        /// Provides an iterator for the child nodes
        /// </summary>
        /// <returns> IEnumerator object based on child nodes </returns>
        public System.Collections.IEnumerator GetEnumerator()
        {
            foreach (Node<E> child in children)
            {
                yield return child;
            }
        }

        /// <summary>
        /// Evaluates the index node to select the proper child to execute
        /// </summary>
        /// <param name="entity"> The entity we want to evaluate the index for </param>
        /// <param name="ElapsedGameTime"> Elapsed (computer) time </param>
        /// <returns>
        /// Returns a task result based on trying to find the correct path from the decorator node
        /// If index is out of range, a failure is produced - otherwise the decorated subtree
        /// is evaluated and the result is then produced
        /// </returns>
        public override TaskResult Execute(E entity, TimeSpan ElapsedGameTime)
        {
            int count = index.Select(entity, ElapsedGameTime);

            if ((count < 0) || (count >= tasks.Count))
            {
                return TaskResult.Failure; // Failure - Index was out of range
            }
            return tasks[count].Execute(entity, ElapsedGameTime); // Index was in range
        }

        /// <summary> 
        /// Resets all child tasks
        /// </summary>
        public override void Reset()
        {
            foreach (Task<E> task in tasks)
            {
                task.Reset();
            }
        }
    }
}
