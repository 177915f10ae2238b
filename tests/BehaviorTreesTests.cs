/*
 * Exercises the behavior-tree nodes on a small `Bot` entity whose log records, in order, which
 * scripted actions ran. Each test builds a node tree with `Act` leaves and calls `Evaluate(bot)`
 * to get the runnable instance. It then calls `Execute` one or more times and checks both the
 * returned `TaskResult` and the log. State inside a node, such as a running child, a repeat count
 * or a wait start time, lives in that evaluated instance between `Execute` calls.
 */
using System;
using System.Collections.Generic;
using BehaviorTrees;
using Xunit;

namespace Abducted.Tests
{
    public class BehaviorTreesTests
    {
        class Bot : Entity
        {
            public List<string> Log = new List<string>();
        }

        static readonly TimeSpan T0 = TimeSpan.Zero;

        /// <summary>
        /// Each call makes its own counter `i`, so every action steps through its own results. It
        /// logs its name on each run and repeats the last result once the list is used up. For
        /// example, `Act("b", Running, Success)` returns Running, then Success, then Success on
        /// every later run.
        /// </summary>
        static BehaviorTrees.Action<Bot> Act(string name, params TaskResult[] results)
        {
            int i = 0;
            return new BehaviorTrees.Action<Bot>((b, t) => { b.Log.Add(name); return results[Math.Min(i++, results.Length - 1)]; });
        }

        [Fact]
        public void SequenceStopsAtFirstFailureAndResumesAtRunningChild()
        {
            var bot = new Bot();
            // With a, b and c, the sequence stops at b's Failure, so c never runs and is never
            // logged.
            var failing = new Sequence<Bot> { Act("a", TaskResult.Success), Act("b", TaskResult.Failure), Act("c", TaskResult.Success) }.Evaluate(bot);
            Assert.Equal(TaskResult.Failure, failing.Execute(bot, T0));
            Assert.Equal(new[] { "a", "b" }, bot.Log);

            bot = new Bot();
            // b first reports Running, so the sequence must resume at b on the next Execute rather
            // than rerun a; the log a, b, b checks that.
            var running = new Sequence<Bot> { Act("a", TaskResult.Success), Act("b", TaskResult.Running, TaskResult.Success) }.Evaluate(bot);
            Assert.Equal(TaskResult.Running, running.Execute(bot, T0));
            Assert.Equal(TaskResult.Success, running.Execute(bot, T0));
            Assert.Equal(new[] { "a", "b", "b" }, bot.Log);
        }

        [Fact]
        public void BinarySelectorPicksSecondChildOnSuccessFirstOnFailure()
        {
            var bot = new Bot();
            // The constructor's action is the condition: on Success the selector runs the second
            // child ("yes"), on Failure the first ("no").
            new BinarySelector<Bot>(Act("if", TaskResult.Success)) { Act("no", TaskResult.Success), Act("yes", TaskResult.Success) }.Evaluate(bot).Execute(bot, T0);
            new BinarySelector<Bot>(Act("if", TaskResult.Failure)) { Act("no", TaskResult.Success), Act("yes", TaskResult.Success) }.Evaluate(bot).Execute(bot, T0);
            Assert.Equal(new[] { "if", "yes", "if", "no" }, bot.Log);
        }

        [Fact]
        public void TableRunsIndexedChildAndFailsOutOfRange()
        {
            var bot = new Bot();
            int index = 1;
            // The selection delegate reads the local `index` at each Execute, so changing `index`
            // between calls changes which child runs.
            var table = new Table<Bot>(new Selection<Bot>((b, t) => index)) { Act("zero", TaskResult.Success), Act("one", TaskResult.Running) }.Evaluate(bot);
            Assert.Equal(TaskResult.Running, table.Execute(bot, T0));
            // Index 2 is past the two children, so the table returns Failure without running any
            // child, and the log keeps only "one".
            index = 2;
            Assert.Equal(TaskResult.Failure, table.Execute(bot, T0));
            Assert.Equal(new[] { "one" }, bot.Log);
        }

        [Fact]
        public void ParallelEndsOnMasterSuccessOrAnyFailure()
        {
            var bot = new Bot();
            // The master reports Running and then Success; the other child stays Running, and the
            // master's Success alone ends the parallel.
            var parallel = new Parallel<Bot>(Act("master", TaskResult.Running, TaskResult.Success)) { Act("other", TaskResult.Running) }.Evaluate(bot);
            Assert.Equal(TaskResult.Running, parallel.Execute(bot, T0));
            Assert.Equal(TaskResult.Success, parallel.Execute(bot, T0));

            // Here the master keeps running, but the other child's Failure fails the whole
            // parallel on the first Execute.
            var failing = new Parallel<Bot>(Act("master", TaskResult.Running)) { Act("other", TaskResult.Failure) }.Evaluate(bot);
            Assert.Equal(TaskResult.Failure, failing.Execute(bot, T0));
        }

        [Fact]
        public void RepeaterRunsItsChildTheGivenNumberOfTimes()
        {
            var bot = new Bot();
            // A count of 3 gives Running after the first two runs of the child and Success after
            // the third.
            var repeater = new Repeater<Bot>(3, Act("step", TaskResult.Success)).Evaluate(bot);
            Assert.Equal(TaskResult.Running, repeater.Execute(bot, T0));
            Assert.Equal(TaskResult.Running, repeater.Execute(bot, T0));
            Assert.Equal(TaskResult.Success, repeater.Execute(bot, T0));
            Assert.Equal(3, bot.Log.Count);
        }

        [Fact]
        public void WaitRunsChildOnlyAfterItsTime()
        {
            var bot = new Bot();
            var wait = new Wait<Bot>(2, Act("go", TaskResult.Success)).Evaluate(bot);
            // Times are absolute clock values. The assertions imply the wait counts from the first
            // Execute at 10 s: at 11 s only 1 s has passed, so the child stays unrun. At 12.5 s,
            // 2.5 s have passed, which reaches the 2 s wait, and the child runs once.
            Assert.Equal(TaskResult.Running, wait.Execute(bot, TimeSpan.FromSeconds(10)));
            Assert.Equal(TaskResult.Running, wait.Execute(bot, TimeSpan.FromSeconds(11)));
            Assert.Empty(bot.Log);
            Assert.Equal(TaskResult.Success, wait.Execute(bot, TimeSpan.FromSeconds(12.5)));
            Assert.Equal(new[] { "go" }, bot.Log);
        }

        [Fact]
        public void WatchInterruptsChildWhenConditionSucceeds()
        {
            var bot = new Bot();
            bool seen = false;
            // The condition is read on every Execute; once it returns Success the watch returns
            // Failure without running the child again, so the log holds a single entry.
            var watch = new Watch<Bot>((b, t) => seen ? TaskResult.Success : TaskResult.Failure, Act("patrol", TaskResult.Running)).Evaluate(bot);
            Assert.Equal(TaskResult.Running, watch.Execute(bot, T0));
            seen = true;
            Assert.Equal(TaskResult.Failure, watch.Execute(bot, T0));
            Assert.Single(bot.Log);
        }

        [Fact]
        public void ProbabilitySelectorRefusesChildWithoutWeight()
        {
            var selector = new ProbabilitySelector<Bot>();
            // `Assert.Throws` needs exactly `Exception` here, which is what a weightless `Add`
            // must throw; a weighted `Add` is accepted and its only child is then picked.
            Assert.Throws<Exception>(() => selector.Add(Act("x", TaskResult.Success)));
            selector.Add(1f, Act("weighted", TaskResult.Success));
            var bot = new Bot();
            Assert.Equal(TaskResult.Success, selector.Evaluate(bot).Execute(bot, T0));
        }
    }
}
