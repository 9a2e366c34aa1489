/*
 * One clickable segment of a planet's population ring, owned by a PopulationController that spawns
 * it and receives its drag and drop events. Status picks the segment's colour and tooltip, and
 * dragging a filled segment offers its controller's population to another colonized planet's
 * controller.
 */
using System;
using UnityEngine;

public class PopulationBlock : _DragDropBehaviour
{
    public enum BlockStatus
    {
        Unchecked,
        Highlighted,
        Checked,
        Unhabited
    }

    /// <summary>
    /// Static and shared by every block: set on mouse enter and cleared on mouse exit of whichever
    /// block fired last.
    /// </summary>
    public static bool OnMouseOver { get; private set; }

	/// <summary>
	/// Indexed in BlockStatus order; only the colour of each material is used, copied into this
	/// block's own material.
	/// </summary>
	public Material[] StatusMaterials = new Material[4]; // Nb Status
    /// <summary>
    /// Differs from the default Status value (Unchecked), so the first Update paints the block.
    /// </summary>
    private BlockStatus lastStatus = BlockStatus.Highlighted;
	
	public BlockStatus Status { get; set; }
	public int Index { get; set; }
    public PopulationController Parent { get; set; }

    protected override void Drop()
    {
    	Parent.DropPopulationBlock();
    }

    protected override void Awake()
    {
        base.Awake();
		Diagnostics.Assert( StatusMaterials.Length == 4, "[PopulationBlock] The status materials are not correctly setted.");
    }

    protected void OnDestroy()
    {
        Parent = null;
    }

    protected virtual void Update()
    {
        // Colour is only written when Status has changed since the last frame, not every frame.
        if (Status != lastStatus)
        {
            switch (Status)
            {
                case BlockStatus.Unchecked: renderer.material.SetColor("_Color", StatusMaterials[0].color); break;
                case BlockStatus.Highlighted: renderer.material.SetColor("_Color", StatusMaterials[1].color); break;
                case BlockStatus.Checked: renderer.material.SetColor("_Color", StatusMaterials[2].color); break;
                case BlockStatus.Unhabited: renderer.material.SetColor("_Color", StatusMaterials[3].color); break;
            }
            lastStatus = Status;
        }
    }

    protected override void OnDragEnd()
    {
        // Read before the base drag end runs, so the controller is told whether a target existed
        // at the moment the drag ended.
        bool dropTarget = DropTarget != null;
        base.OnDragEnd();

        Parent.EndPopulationDrag(dropTarget);
    }        
    
    protected override void OnDragBegin()
    {
        // Only blocks up to index BasePopulation can start a drag, and only when the owning planet
        // is colonized.
        if (Index > Parent.BasePopulation)
            return;

        if (null == Parent.Planet || !Parent.Planet.IsColonized)
            return;

        base.OnDragBegin();

        Parent.BeginPopulationDrag(this.Index);
    }
    
    protected override object[] GetDragData()
    {
        // Get the number of population moved = [baseValue - index + 1 - 1] 
        // the max number of population moved is BasePopulation - 1 (bc population is the minimum of 1)
        int popMoved = Mathf.Min(Parent.BasePopulation - 1, Parent.BasePopulation - Index);
        object[] result = new object[] {popMoved, Parent};
        return result;
    }
    
    protected override bool ValidateData()
    {
        if (null != Data && Data.Length == 2)
        {
            PopulationController sourceParent = Data[1] as PopulationController;
            // Rejects drops onto the same controller and drops between planets where either one is
            // not colonized.
            return (sourceParent != null && sourceParent != Parent && Parent.Planet.IsColonized && sourceParent.Planet.IsColonized );
        }
        
        return false;
    }

    protected override void OnDragEnter()
    {
        Parent.EnterPopulationBlock();
    }
    
    protected override void OnDragExit()
    {
        Parent.ExitPopulationBlock();
    }

    protected override void OnMouseEnter()
    {
        base.OnMouseEnter();
        OnMouseOver = true;
        
        // While the controller's "PopulationDrag" tooltip is forced by an ongoing drag it is left
        // in place; Highlighted blocks set no tooltip of their own.
        if( !AGEmanager.Instance.GetCurrentForcedTooltip().StartsWith("PopulationDrag"))
        {
            switch(Status)
            {
                case BlockStatus.Unhabited:
                    AGEmanager.Instance.ForceTooltip("PlanetVariable:PopulationCapacityPotential", this.Parent.Planet, false, 0f);
                    break;

                case BlockStatus.Unchecked:
                    AGEmanager.Instance.ForceTooltip("PlanetVariable:PopulationCapacity", this.Parent.Planet, false, 0f);
                    break;

                case BlockStatus.Checked:
                    AGEmanager.Instance.ForceTooltip("PlanetVariable:PopulationUnit", this.Parent.Planet, false, 0f);
                    break;
            }
        }
    }

    protected override void OnMouseExit()
    {
        base.OnMouseExit();
        OnMouseOver = false;
        
        if (!AGEmanager.Instance.GetCurrentForcedTooltip().StartsWith("PopulationDrag"))
            AGEmanager.Instance.ResetTooltip();
    }
}
