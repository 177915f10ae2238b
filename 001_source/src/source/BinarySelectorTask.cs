using System;
using System.Collections.Generic;

namespace BehaviorTrees
{
    /// BinarySelectorTask class is the runtime class that does the
    /// heavy lifting. 
    /// 
    /// BinarySelector is the constructor, and BinarySelectorTask is actually
    /// executing the next behavior cycle.
    internal class BinarySelectorTask<E> : CompositeTask<E> where E : Entity
    {
        protected Task<E> index;
        private List<Task<E>> tasks = new List<Task<E>>();

        /// <summary> 
        /// Creates a new instance of the BinarySelectorTask class 
        /// </summary>
        /// <param name="node"> The node for which we will create a task </param>
        /// <param name="children"> The composite node's children </param>
        /// <param name="entity"> The entity for which we will create the task </param>
        public BinarySelectorTask(Node<E> node, List<Node<E>> children, E entity) :
            base(children)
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
        /// Executes the binary selector
        /// 
        /// Based on the result of the index node, the second child is executed
        /// on success and the first child on failure
        /// </summary>
        /// <param name="entity"> The entity to check the behavior of </param>
        /// <returns> The task result of the subtree evaluation </returns>
        public override TaskResult Execute(E entity, TimeSpan ElapsedGameTime)
        {
            // Get index result
            TaskResult indexResult = index.Execute(entity, ElapsedGameTime);

            // Depending on the result of the index result we will return
            // a suitable task result to the parent node
            if (indexResult == TaskResult.Success) // Conditions are met
            {
                return tasks[1].Execute(entity, ElapsedGameTime); // Return the second child node result
            }
            else if (indexResult == TaskResult.Failure) // Conditions not met
            {
                return tasks[0].Execute(entity, ElapsedGameTime); // Return the first child node result
            }
            return TaskResult.Failure; // The index is still running
        }

        /// <summary>
        /// Resets all child tasks
        /// </summary>
        public override void Reset()
        {
            // Reset all tasks
            foreach (Task<E> task in tasks)
            {
                task.Reset();
            }
        }
    }
}
