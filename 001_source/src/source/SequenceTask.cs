using System;
using System.Collections.Generic;

namespace BehaviorTrees
{
    /// SequenceTask is a subclass of CompositeTask
    internal class SequenceTask<E> : CompositeTask<E> where E : Entity
    {
        /// <summary> 
        /// Creates a new instance of the SequenceTask class.
        /// Evaluates a nodes list of child behaviors
        /// </summary>
        /// <param name="children">A list of child behaviors to be iterated over</param>
        /// <param name="entity"> The entity for which to evaluate </param>
        public SequenceTask(List<Node<E>> children, E entity) : 
            base(children)
        {
            // Evaluate all children.
            foreach (Node<E> node in children)
            {
                tasks.Add(node.Evaluate(entity));
            }
        }

        /// The tasks to be executed
        protected List<Task<E>> tasks = new List<Task<E>>();

        /// <summary> 
        /// Step list
        /// Keeps track of the current point in the tree
        /// </summary>
        private int step;
        
        /// Executes the tree
        public override TaskResult Execute(E entity, TimeSpan ElapsedGameTime)
        {
            // We keep trying until we succeed, a child fails
            // or a child is still running.
            while (true)
            {
                // Get the result
                TaskResult result = tasks[step].Execute(entity, ElapsedGameTime);
                switch (result)
                {
                    case TaskResult.Running: // Task is still running
                        return TaskResult.Running;
                    case TaskResult.Failure: // The behavior is a failure
                        return TaskResult.Failure;
                    case TaskResult.Success: // The behavior is a success 
                        /* Even if we have successfully executed a task
                           we should continue iterating over them,
                           until all tasks have been successful */
                        step++; // Move to the next task
                        if (step >= children.Count) // Last child has been successful
                        {   
                            step = 0; //reset for next call
                            return TaskResult.Success; 
                        }
                        break;
                    default:
                        System.Diagnostics.Debug.Assert(false);
                        throw new Exception("You shouldn't reach that code");
                }
            }
        }

        /// Resets the sequence back to its first child
        /// and resets all child tasks
        /// 
        public override void Reset()
        {
            step = 0;

            foreach (Task<E> task in tasks)
            {
                task.Reset();
            }
        }
    }
}
