using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Defines how an AGE control handles its children arrangement.
/// </summary>
public class AGEformTable : MonoBehaviour
{	
	/// <summary>
	/// Defines the order of the display
	/// </summary>
	public AGEdisplayOrder FirstOrder;
	
	/// <summary>
	/// Defines the order of the display
	/// </summary>
	public AGEdisplayOrder SecondOrder = AGEdisplayOrder.TOP_TO_BOTTOM;
	
	/// <summary>
	/// Defines the horizontal margin from table's external boundaries
	/// </summary>
	public float HorizontalMargin = 0;
	
	/// <summary>
	/// Defines the horizontal distance between children
	/// </summary>
	public float HorizontalSpacing = 0;
	
	/// <summary>
	/// Defines the vertical margin from table's external boundaries
	/// </summary>
	public float VerticalMargin = 0;
	
	/// <summary>
	/// Defines the vertical distance between children
	/// </summary>
	public float VerticalSpacing = 0;
	
	/// <summary>
	/// Determines if this table is allowed to automatically set its height according
	/// to the size of children.
	/// </summary>
	public bool AutoResizeHeight = false;
	
	/// <summary>
	/// Determines if this table is allowed to automatically set its width according
	/// to the size of children.
	/// </summary>
	public bool AutoResizeWidth = false;
	
	/// <summary>
	/// If this is set, children may have different heights. The height of the panel will be
	/// set to the tallest child.
	/// </summary>
	public bool AllowDifferentHeights = false;
	
	/// <summary>
	/// Computed width of the children.
	/// </summary>
	public float ChildWidth;
	
	/// <summary>
	/// Computed height of the children.
	/// </summary>
	public float ChildHeight;
	
	private AGEcontrol controlTable;
	private IComparer<AGEcontrol> comparer;
	
	/// <summary>
	/// Sets the order used when children are placed in the editor or by Sort; a name comparer is
	/// used when none is set.
	/// </summary>
	public IComparer<AGEcontrol> ChildrenComparer
	{
		get { return comparer; }
		set { comparer = value; }
	}
	
	/// <summary>
	/// Re-arranges the position of its children controls.
	/// </summary>
	/// <param name="firstPass">
	/// A <see cref="System.Boolean"/>: indicates if this is a frist attempt of arranging the children,
	/// or if this is being called after computing the auto-size of the table due to child size.
	/// </param>
	public void ArrangeChildren(bool firstPass = true)
	{
		if (transform.childCount <= 0)
		{
			return;
		}
		
		// Before computing estimates, let's verify the combined validity of our display orders
		CheckOrderValidity();
		
		if (!VerifyChildren())
		{
			return;
		}
		
		// The bottom left is the point of origin for screen coordinates :( 
		float crtX = 0, crtY = 0, deltaX = 0, deltaY = 0;
		
		// Initialize placement based on given direction
		InitializePlacement(FirstOrder, ref crtX, ref crtY);
		// Two calls set both axes: one order sets x, the other sets y, after CheckOrderValidity
		// made them cross each other.
		InitializePlacement(SecondOrder, ref crtX, ref crtY);
		
		if (!Application.isPlaying)
		{
			//
			// If we're just editing, we need to do extra hard work since we don't have an initialized AGE up and running
			//
			
			if (comparer == null)
			{
				comparer = new AGEutils.NameComparer();
			}
			
			List<AGEcontrol> children = new List<AGEcontrol>();
			foreach (Transform child in transform)
			{
				children.Add(child.GetComponent<AGEcontrol>());
			}
			
			children.Sort(comparer);
			
			for (int i = 0; i < children.Count; i++)
			{
				AGEcontrol control = children[i];
			
				// Hidden children take no grid cell.
				if (!control.Visible)
				{
					continue;
				}
				
				Rect pos = control.GetPrivatePosition();
				pos.x = crtX;
				pos.y = crtY;
				control.SetPrivatePosition(pos);
				
				// Compute displacement in the first direction of display
				ComputeDisplacement(FirstOrder, ref deltaX, ref deltaY);
				
				// If we overflow on the first direction of display, reset computation along first direction of display
				// and compute next displacement along second direction of display
				if (CheckOverflow(crtX, crtY, deltaX, deltaY, FirstOrder))
				{
					InitializePlacement(FirstOrder, ref crtX, ref crtY);
					ComputeDisplacement(SecondOrder, ref deltaX, ref deltaY);
				}
				
				crtX += deltaX;
				crtY += deltaY;
			}			
		}
		else
		{		
			int lines = 1, cols = 1;
			bool containsChildren = false;
			bool containsNewLine = false, containsNewCol = false;
			
			for (int i = 0; i < controlTable.GetChildrenControls().Count; i++)
			{
				AGEcontrol control = controlTable.GetChildrenControls()[i];
				
				if (!control.Visible)
				{
					continue;
				}
				
				containsChildren = true;
				Rect pos = control.GetPrivatePosition();
				pos.x = crtX;
				pos.y = crtY;
				control.SetPrivatePosition(pos);
				
				// Compute displacement in the first direction of display
				ComputeDisplacement(FirstOrder, ref deltaX, ref deltaY);
				
				// If we overflow on the first direction of display, reset computation along first direction of display
				// and compute next displacement along second direction of display
				if (CheckOverflow(crtX, crtY, deltaX, deltaY, FirstOrder))
				{
					InitializePlacement(FirstOrder, ref crtX, ref crtY);
					ComputeDisplacement(SecondOrder, ref deltaX, ref deltaY);
					
					if (deltaX != 0)
					{
						cols++;
						containsNewCol = true ;
					}
					else if (deltaY != 0)
					{
						lines++;
						containsNewLine = true;
					}
				}
				else
				{
					// Cleared on every non-wrapping step, so the flags only record a wrap made for
					// the last visible child.
					containsNewLine = containsNewCol = false;
				}
				
				crtX += deltaX;
				crtY += deltaY;
			}
			
			if (!containsChildren)
			{
				lines = cols = 0;
			}
			else if (containsNewCol)
			{
				// A wrap after the last child opened an empty column or line, so it is not
				// counted.
				cols--;
			}
			else if (containsNewLine)
			{
				lines--;
			}
			
			if (AutoResizeHeight && firstPass)
			{
				Rect tablePos = controlTable.GetPrivatePosition();
				// Only grows the table. Example: margin 10, 3 lines of 40 high, spacing 5 gives 10
				// + 120 + 10 = 140.
				float computedHeight = VerticalMargin + lines * ChildHeight + (lines - 1) * VerticalSpacing;
				
				if (tablePos.height < computedHeight)
				{
					tablePos.height = computedHeight;
					controlTable.SetPrivatePosition(tablePos);
					// Bottom-up placement starts from the height, so the children must be placed
					// again once it changes.
					if (FirstOrder == AGEdisplayOrder.BOTTOM_TO_TOP || SecondOrder == AGEdisplayOrder.BOTTOM_TO_TOP)
					{
						ArrangeChildren(false);
					}
				}
			}
			
			if (AutoResizeWidth && firstPass)
			{
				Rect tablePos = controlTable.GetPrivatePosition();
				float computedWidth = HorizontalMargin + cols * (ChildWidth + HorizontalSpacing);
				
				if (tablePos.width < computedWidth)
				{
					tablePos.width = computedWidth;
					controlTable.SetPrivatePosition(tablePos);
					// Right-to-left placement starts from the width, so it must be redone after a
					// width change.
					if (FirstOrder == AGEdisplayOrder.RIGHT_TO_LEFT || SecondOrder == AGEdisplayOrder.RIGHT_TO_LEFT)
					{
						ArrangeChildren(false);
					}
				}
			}
		}
	}
	
	/// <summary>
	/// Sorts the child objects due to their names.
	/// </summary>
	public void Sort()
	{		
		if (comparer == null)
		{
			comparer = new AGEutils.NameComparer();
		}
		
		// Only sorts the runtime children list; the next ArrangeChildren uses this order.
		controlTable.GetChildrenControls().Sort(comparer);
	}
	
	private void Awake()
	{
		controlTable = GetComponent<AGEcontrol>();
	}
	
	/// <summary>
	/// Checks the validity of the display order chosen in the editor.
	/// </summary>
	private void CheckOrderValidity()
	{
		if (FirstOrder == AGEdisplayOrder.TOP_TO_BOTTOM || FirstOrder == AGEdisplayOrder.BOTTOM_TO_TOP)
		{
			if (SecondOrder == AGEdisplayOrder.TOP_TO_BOTTOM || SecondOrder == AGEdisplayOrder.BOTTOM_TO_TOP)
			{
				SecondOrder = AGEdisplayOrder.LEFT_TO_RIGHT;
			}
		}
		else if (FirstOrder == AGEdisplayOrder.LEFT_TO_RIGHT || FirstOrder == AGEdisplayOrder.RIGHT_TO_LEFT)
		{
			if (SecondOrder == AGEdisplayOrder.LEFT_TO_RIGHT || SecondOrder == AGEdisplayOrder.RIGHT_TO_LEFT)
			{
				SecondOrder = AGEdisplayOrder.TOP_TO_BOTTOM;
			}
		}
	}
	
	/// <summary>
	/// Checks the validity of our children for proper table-like layout.
	/// </summary>
	private bool VerifyChildren()
	{		
		bool result = true;
		
		if (!Application.isPlaying)
		{
			//
			// If we're just editing, we need to do extra hard work since we don't have an initialized AGE up and running
			//
			bool first = true;
			foreach (Transform child in transform)
			{
				AGEcontrol control = child.GetComponent<AGEcontrol>();
				
				if (first)
				{
					// Hidden children count here too, so their size also must match.
					ChildWidth = control.Position.width;
					ChildHeight = control.Position.height;
					first = false;
				}
				else if (ChildWidth != control.Position.width || ChildHeight != control.Position.height)
				{
					Diagnostics.LogError("Object <" + control.name + "> does not have the same size as other children of table object <" + name + ">");
					result = false;
					break;
				}
			}
		}
		else
		{
			bool first = true;
			for (int i = 0; i < controlTable.GetChildrenControls().Count; i++)
			{
				AGEcontrol control = controlTable.GetChildrenControls()[i];
				
				if (first)
				{
					ChildWidth = control.Position.width;
					ChildHeight = control.Position.height;
					first = false;
				}
				else if (ChildWidth != control.Position.width || (!AllowDifferentHeights && ChildHeight != control.Position.height))
				{
					result = false;
					break;
				}
				
				if (AllowDifferentHeights)
				{
					ChildHeight = Mathf.Max(ChildHeight, control.Position.height); 
				}
			}
		}
		
		return result;
	}
	
	/// <summary>
	/// Initializes computations so that they start from the beginning of a display line / column
	/// </summary>
	/// <param name="order">
	/// A <see cref="AGEdisplayOrder"/>
	/// </param>
	/// <param name="x">
	/// A <see cref="System.Single"/>
	/// </param>
	/// <param name="y">
	/// A <see cref="System.Single"/>
	/// </param>
	private void InitializePlacement(AGEdisplayOrder order, ref float x, ref float y)
	{
		AGEcontrol parent = GetComponent<AGEcontrol>();
		
		if (order == AGEdisplayOrder.LEFT_TO_RIGHT)
		{
			x = HorizontalMargin;
		}
		else if (order == AGEdisplayOrder.RIGHT_TO_LEFT)
		{
			// Right-to-left starts one child width in from the right margin, so the first child
			// ends at the margin.
			x = parent.GetPrivatePosition().width - HorizontalMargin - ChildWidth;
		}
		
		if (order == AGEdisplayOrder.TOP_TO_BOTTOM)
		{
			y = VerticalMargin;
		}
		else if (order == AGEdisplayOrder.BOTTOM_TO_TOP)
		{
			y = parent.GetPrivatePosition().height - VerticalMargin - ChildHeight;
		}
	}
	
	/// <summary>
	/// Determines, given a certain order, the offset in X and Y we need to traverse in order to reach children positions.
	/// </summary>
	/// <param name="order">
	/// A <see cref="AGEdisplayOrder"/>
	/// </param>
	/// <param name="deltaX">
	/// A <see cref="System.Single"/>
	/// </param>
	/// <param name="deltaY">
	/// A <see cref="System.Single"/>
	/// </param>
	private void ComputeDisplacement(AGEdisplayOrder order, ref float deltaX, ref float deltaY)
	{
		if (order == AGEdisplayOrder.LEFT_TO_RIGHT)
		{
			deltaX = ChildWidth + HorizontalSpacing;
			deltaY = 0;
		}
		else if (order == AGEdisplayOrder.RIGHT_TO_LEFT)
		{
			deltaX = -ChildWidth - HorizontalSpacing;
			deltaY = 0;
		}
		else if (order == AGEdisplayOrder.TOP_TO_BOTTOM)
		{
			deltaX = 0;
			deltaY = +ChildHeight + VerticalSpacing;
		}
		else if (order == AGEdisplayOrder.BOTTOM_TO_TOP)
		{
			deltaX = 0;
			deltaY = -ChildHeight - VerticalSpacing;
		}
	}
	
	/// <summary>
	/// Checks for overflows. The given order is the first order corresponding to to the previous displacement,
	/// The x, y and deltaX, deltaY correspond to the previous placement values.
	/// Returns a <see cref="System.Boolean"/>: true if there is an overflow, false otherwise
	/// </summary>
	/// <param name="x">
	/// A <see cref="System.Single"/>
	/// </param>
	/// <param name="y">
	/// A <see cref="System.Single"/>
	/// </param>
	/// <param name="deltaX">
	/// A <see cref="System.Single"/>
	/// </param>
	/// <param name="deltaY">
	/// A <see cref="System.Single"/>
	/// </param>
	/// <param name="order">
	/// A <see cref="AGEdisplayOrder"/>
	/// </param>
	private bool CheckOverflow(float x, float y, float deltaX, float deltaY, AGEdisplayOrder order)
	{
		bool overflow = false;
		AGEcontrol parent = GetComponent<AGEcontrol>();
		
		if (order == AGEdisplayOrder.LEFT_TO_RIGHT)
		{
			// Tests whether the next child would cross the table's far edge, measured with its
			// full size.
			overflow = (x + deltaX + ChildWidth) > parent.GetPrivatePosition().width;
		}
		else if (order == AGEdisplayOrder.RIGHT_TO_LEFT)
		{
			overflow = (x + deltaX) < 0;
		}
		else if (order == AGEdisplayOrder.TOP_TO_BOTTOM)
		{
			overflow = (y + deltaY + ChildHeight) > parent.GetPrivatePosition().height;
		}
		else if (order == AGEdisplayOrder.BOTTOM_TO_TOP)
		{
			overflow = (y + deltaY) < 0;
		}
		
		return overflow;
	}
}
