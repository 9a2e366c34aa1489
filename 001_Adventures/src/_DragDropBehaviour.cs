using UnityEngine;

/// <summary>
/// Drag and drop between behaviours under the mouse. Pressing on a source begins a drag that
/// carries the source's data; a behaviour the mouse enters while dragging becomes the drop target
/// when it accepts the data, and receives the drop when the button is released over it.
/// </summary>
public abstract class _DragDropBehaviour : _Behaviour
{
	#region Properties
	public static bool IsDragging
	{
		get { return null != _DragDropBehaviour.Source; }
	}

	/// <summary>
	/// The data of the drag in progress, the same for the source and the targets.
	/// </summary>
	protected static object[] Data { get; private set; }

	protected static _DragDropBehaviour DropTarget { get; private set; }

	protected static _DragDropBehaviour Source { get; private set; }
	#endregion

	#region Methods
	public static void CancelDrag()
	{
		if (!_DragDropBehaviour.IsDragging)
			return;

		if (null != _DragDropBehaviour.DropTarget)
		{
			_DragDropBehaviour.DropTarget.OnDragExit();
			_DragDropBehaviour.DropTarget = null;
		}
		_DragDropBehaviour.Source.OnDragEnd();
	}

	protected virtual void Drop()
	{
	}

	protected virtual object[] GetDragData()
	{
		return null;
	}

	protected virtual void OnDragBegin()
	{
		_DragDropBehaviour.Source = this;
		_DragDropBehaviour.Data = this.GetDragData();
		_DragDropBehaviour.DropTarget = null;
	}

	protected virtual void OnDragEnd()
	{
		_DragDropBehaviour.Source = null;
		_DragDropBehaviour.Data = null;
		_DragDropBehaviour.DropTarget = null;
	}

	protected virtual void OnDragEnter()
	{
	}

	protected virtual void OnDragExit()
	{
	}

	protected virtual void OnMouseDown()
	{
		if (!_DragDropBehaviour.IsDragging)
			this.OnDragBegin();
	}

	protected virtual void OnMouseEnter()
	{
		if (_DragDropBehaviour.IsDragging && this != _DragDropBehaviour.Source && this.ValidateData())
		{
			_DragDropBehaviour.DropTarget = this;
			this.OnDragEnter();
		}
	}

	protected virtual void OnMouseExit()
	{
		if (_DragDropBehaviour.IsDragging && this == _DragDropBehaviour.DropTarget)
		{
			this.OnDragExit();
			_DragDropBehaviour.DropTarget = null;
		}
	}

	/// <summary>
	/// The release reaches the source, which hands the drop to the target before the drag ends.
	/// </summary>
	protected virtual void OnMouseUp()
	{
		if (this != _DragDropBehaviour.Source)
			return;

		if (null != _DragDropBehaviour.DropTarget)
			_DragDropBehaviour.DropTarget.Drop();
		this.OnDragEnd();
	}

	protected virtual bool ValidateData()
	{
		return null != _DragDropBehaviour.Data;
	}
	#endregion
}
