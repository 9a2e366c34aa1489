using System.Collections;
using UnityEngine;

/// <summary>
/// The base class for various layout nodes that encode data within 3D space and relationships to parent-nodes.
/// </summary>
public class LayoutNode : _Behaviour
{
    // - properties -
    public bool Loaded { get; protected set; }
    
    // - MonoBehaviour -
    protected override void Awake()
    {
        base.Awake();
        this.Loaded = false;
    }
    
    /// <summary>
    /// The base version loads after one frame. Subclasses must set Loaded on every path, because
    /// other nodes wait on it.
    /// </summary>
    public virtual IEnumerator Load(params object[] parameters)
    {
        yield return null;
        this.Loaded = true;
    }
}
