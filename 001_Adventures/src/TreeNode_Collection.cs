using System.Collections.Generic;
using System.Linq;
/// <summary>
/// A composite that contains several children
/// </summary>
[System.Serializable()]
public abstract class TreeNode_Collection : TreeNode
{
    List<TreeNode> children;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="children">The children to add</param>
    public TreeNode_Collection(params TreeNode[] children)
    {
        // The params array is copied into a new list, so later changes to that array do not affect
        // the children.
        this.children = new List<TreeNode>(children);
    }

    public List<TreeNode> Children
    {
        get { return children; }
    }

    /// <summary>
    /// Implement the reset function
    /// </summary>
    public override void Reset()
    {
        base.Reset();
        for (int i = 0; i < children.Count; i++)
        {
            // Only children that have produced a result since their last reset are reset again;
            // untouched children are skipped.
            if (Children[i].LastTreeResult.HasValue)
                Children[i].Reset();
        }
    }

    /// <summary>
    /// Add a child to the composite
    /// </summary>
    /// <param name="child">The child to add</param>
    public void AddChild(TreeNode child)
    {
        // A child already present is ignored, so the same node never runs twice in one pass.
        if (!children.Contains(child))
            children.Add(child);
    }

    public void Remove(TreeNode child)
    {
        children.Remove(child);
    }

    /// <summary>
    /// Unlike AddChild, this does not check for duplicates.
    /// </summary>
    public void Insert(int at, TreeNode child)
    {
        children.Insert(at, child);
    }
     
}
