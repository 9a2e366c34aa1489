using System.Collections.Generic;

/// <summary>
/// A paralle composite is used to execute multiple actions 
/// at the same time. Be it in Fail or Succeed mode depending
/// on the settings.
/// </summary>
[System.Serializable()]
public class TreeNode_Parallel : TreeNode_Collection
{

    /// <summary>
    /// Get or set interupt mode
    /// </summary>
    public ParallelInteruptMode InterruptMode { get; set; }

    /// <summary>
    /// Executes children in parallel. Stops and fails when any child fails.
    /// </summary>
    /// <param name="children"></param>
    public TreeNode_Parallel(params TreeNode[] children)
        : base(children)
    {
        // Default mode: the first failing child ends the whole node with Fail.
        InterruptMode = ParallelInteruptMode.FirstFail;
    }

    /// <summary>
    /// Executes children in parallel with the given interrupt mode.
    /// </summary>
    /// <param name="children"></param>
    public TreeNode_Parallel(ParallelInteruptMode interruptMode, params TreeNode[] children)
        : base(children)
    {
        InterruptMode = interruptMode;
        
    }

    /// <summary>
    /// The type for the interrupt mode : FirstFail or FirstSuccess
    /// </summary>
    public enum ParallelInteruptMode { FirstFail = 0, FirstSuccess = 1 }

    /// <summary>
    /// The implementation of the behavior
    /// </summary>
    /// <param name="context">The context to use</param>
    /// <returns>The behavior return: Fail/Success/Running</returns>
    protected override IEnumerable<TreeResult> Execute(object context = null)
    {
        // Set to false at the start of each pass and to true only when some child reports Running.
        bool hasSomeoneRunning = true;
        TreeResult childResult = TreeResult.Fail;
        bool[] finished = new bool[Children.Count];

        // Keep executing children until nothing's running.
        do
        {
            // Assume nothing's running until we see a child that's running.
            hasSomeoneRunning = false;
            // Every unfinished child is ticked on every pass; children that already finished on an
            // earlier pass are skipped.
            for (int i = 0; i < Children.Count; ++i)
            {
                if (finished[i])
                    continue;
                childResult = Children[i].Tick(context);
                if (childResult == TreeResult.Running)
                {
                    hasSomeoneRunning = true;
                }
                else
                {
                    finished[i] = true;
                }

                // With FirstFail, children after the failing one are not ticked on this pass.
                if (childResult == TreeResult.Fail && InterruptMode == ParallelInteruptMode.FirstFail)
                {
                    yield return TreeResult.Fail;
                    yield break;
                }

                // With FirstSuccess, a child succeeding ends the node; in this mode failures do not
                // end it.
                if (childResult == TreeResult.Success && InterruptMode == ParallelInteruptMode.FirstSuccess)
                {
                    yield return TreeResult.Success;
                    yield break;
                }
            }
            // One Running is yielded per pass, so each step ticks every unfinished child once.
            if (hasSomeoneRunning)
                yield return TreeResult.Running;
        } while (hasSomeoneRunning);

        // Everyone's finished: with FirstSuccess no child succeeded, with FirstFail none failed.
        yield return (InterruptMode == ParallelInteruptMode.FirstSuccess) ? TreeResult.Fail : TreeResult.Success;
    }
}
