using System.Collections.Generic;

/// <summary>
/// A composite that uses a delegate to provide additional 
/// support to its child, so we don't have to build a node
/// for every small behavior changes.
/// </summary>
[System.Serializable()]
public class TreeNode_Decorator : TreeNode_Collection
{
    /// <summary>
    /// Returning Fail stops the child from running at all; any other result lets the child run.
    /// </summary>
    public delegate TreeResult DecoratorDelegate(object context = null);
    DecoratorDelegate decoratorDelegate;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="decoratorDelegate">The delegate to override the evaluation</param>
    /// <param name="child">The child this composite will execute</param>
    public TreeNode_Decorator(DecoratorDelegate decoratorDelegate, TreeNode child)
        : base (child)
    {
        this.decoratorDelegate = decoratorDelegate;
    }

    /// <summary>
    /// Call the delegate before executing the child
    /// </summary>
    /// <param name="context">The context used for this behavior</param>
    /// <returns>A fail will abandon the count and go to next branch</returns>
    protected override IEnumerable<TreeResult> Execute(object context = null)
    {
        // Execute our decorator delegate before we run our child.
        if (decoratorDelegate != null && decoratorDelegate(context) == TreeResult.Fail)
        {
            yield return TreeResult.Fail;
            yield break;
        }

        // Run our child.
        TreeResult childResult = Children[0].Tick(context);
        // Running is passed up one step at a time, so the child is ticked again on the next step
        // instead of looping inside this one.
        while (childResult == TreeResult.Running)
        {
            yield return TreeResult.Running;
            childResult = Children[0].Tick(context);
        }
        yield return childResult;
    }

}
