namespace BehaviorTrees
{
    /// <summary>
    /// The outcome of executing a task.
    /// </summary>
    public enum TaskResult
    {
        Success = 0,
        Running = 1,
        Failure = 2
    }
}
