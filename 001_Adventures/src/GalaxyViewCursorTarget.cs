/*
 * Base for objects the galaxy cursor can hover and select. Highlighted and Selected call their
 * change hooks only when the value actually changes, and the selection hook raises
 * SelectedChanged, which the cursor subscribes to. The cursor callbacks are empty hooks for
 * subclasses, and ValidateSelection defaults to ValidateHighlight, which accepts every target.
 */
using UnityEngine;

public class GalaxyViewCursorTarget : _Behaviour
{
	#region Cells
	bool highlighted = false;
	bool selected = false;
	#endregion
	
	#region Exposed accessors
	public bool Highlighted {
		get {
			return this.highlighted;
		}
		set {
			if (this.highlighted != value)
			{
				this.highlighted = value;
				this.OnHighlightChanged();
			}
		}
	}
	
	public bool Selected {
		get {
			return this.selected;
		}
		set {
			if (this.selected != value)
			{
				this.selected = value;
				this.OnSelectionChanged();
			}
		}
	}
	#endregion
	
	#region Event
	public event System.EventHandler SelectedChanged;
	#endregion	
	
	#region Methods
	public virtual void CursorDown(int mouseButtonIndex, GalaxyViewCursor.Commands command)
	{
	}
	
	public virtual void CursorUp(int mouseButtonIndex, GalaxyViewCursor.Commands command)
	{
	}
	
	public virtual void CursorClick(int mouseButtonIndex, GalaxyViewCursor.Commands command)
	{
	}
	
	public virtual void CursorDrag(int mouseButtonIndex, GalaxyViewCursor.Commands command)
	{
	}
	
	public virtual void CursorEnter(GalaxyViewCursor.Commands command)
	{
	}
	
	public virtual void CursorExit(GalaxyViewCursor.Commands command)
	{
	}

	public virtual bool ValidateSelection()
	{
		return (this.ValidateHighlight());
	}

	public virtual bool ValidateHighlight()
	{
		return (true);
	}

	protected virtual void OnHighlightChanged()
	{
	}

	/// <summary>
	/// Raised on both true and false changes; the cursor's handler acts only when the flag turns
	/// false.
	/// </summary>
	protected virtual void OnSelectionChanged()
	{
		if (null != this.SelectedChanged)
		{
			this.SelectedChanged(this, new System.EventArgs());
		}
	}
	#endregion
}
