/*
 * Tracks what the mouse is over in the galaxy view and turns mouse buttons into cursor events and
 * selection. Each Update raycasts through the cursor, takes the nearest hit that carries a
 * GalaxyViewCursorTarget passing ValidateHighlight, and assigns it to Target, whose setter moves
 * the highlight and the enter and exit calls. Press, release and drag on buttons 0 and 1 go to the
 * targets. A release on the press target without a drag becomes a click, and a left click selects
 * or clears. Selection stays in step with each target's Selected flag through SelectedChanged, and
 * every change is announced through SelectionChanged.
 */
using UnityEngine;

using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;

public class GalaxyViewCursor : _Behaviour
{
	public event CollectionChangeEventHandler SelectionChanged;
	
	/// <summary>
	/// Set in Awake, so the last cursor to wake is the one held here.
	/// </summary>
	public static GalaxyViewCursor	Instance { get; private set; }
	
	public bool						AllowMultipleSelection { get; set; }
	public Camera					Camera { get; set; }
	/// <summary>
	/// Passed to every target callback and reset to None after each button release.
	/// </summary>
	public Commands					Command { get; set; }
	public List< GalaxyViewCursorTarget >	Selection { get; private set; }
	public GalaxyView		GalaxyView { get; set; }

	private GalaxyViewCursorTarget	target = null;
	public GalaxyViewCursorTarget	Target
	{
		get
		{
			return (this.target);
		}

		set
		{
			// The old target is exited before the new one is entered, both with the current
			// Command; assigning the same target does nothing.
			if (this.target != value)
			{
				if (null != this.target)
				{
					this.target.Highlighted = false;
					this.target.CursorExit(this.Command);
				}

				this.target = value;

				if (null != this.target)
				{
					this.target.Highlighted = true;
					this.target.CursorEnter(this.Command);
				}
			}
		}
	}

	public void					ClearSelection()
	{
		if (this.Selection.Count > 0)
		{
			// Unsubscribing before clearing Selected stops Target_SelectedChanged from removing
			// items from Selection while it is being enumerated.
			foreach (GalaxyViewCursorTarget selected in this.Selection)
			{
				selected.SelectedChanged -= new EventHandler(this.Target_SelectedChanged);
				selected.Selected = false;
			}

			this.Selection.Clear();
			this.OnSelectionChanged(new CollectionChangeEventArgs(CollectionChangeAction.Refresh, null));
		}
		// Also drops the hover target and forgets pending presses, so a later release cannot
		// become a click on an old target.
		this.Target = null;
		this.highlightedTargetOnDown = new GalaxyViewCursorTarget[3];
	}

	public void					SelectTarget(GalaxyViewCursorTarget targetToSelect, bool forbidMultipleSelection = false)
	{
		// Targets already selected, and those failing ValidateSelection, are ignored.
		if (!this.Selection.Contains(targetToSelect) && targetToSelect.ValidateSelection())
		{
			targetToSelect.Selected = true;
			// Selected is set before subscribing, so this change does not reach the handler.
			targetToSelect.SelectedChanged += new EventHandler(this.Target_SelectedChanged);
			
			// Ctrl adds to the selection when that is allowed. Otherwise, selecting B while A is
			// selected raises Remove A, Refresh, then Add B.
			if (!forbidMultipleSelection && AllowMultipleSelection &&
			    (Input.GetKey(KeyCode.RightControl) || Input.GetKey(KeyCode.LeftControl)))
			{
				this.Selection.Add(targetToSelect);
				this.OnSelectionChanged(new CollectionChangeEventArgs(CollectionChangeAction.Add, targetToSelect));
			}
			else
			{
				if (this.Selection.Count > 0)
				{
					foreach (GalaxyViewCursorTarget selected in this.Selection)
					{
						selected.SelectedChanged -= new EventHandler(this.Target_SelectedChanged);
						selected.Selected = false;
						this.OnSelectionChanged(new CollectionChangeEventArgs(CollectionChangeAction.Remove, selected));
					}

					this.Selection.Clear();
					this.OnSelectionChanged(new CollectionChangeEventArgs(CollectionChangeAction.Refresh, null));
				}

				this.Selection.Add(targetToSelect);
			
				this.OnSelectionChanged(new CollectionChangeEventArgs(CollectionChangeAction.Add, targetToSelect));
			}
		}
	}

	protected override void Awake()
	{
		base.Awake();
		this.Selection = new List< GalaxyViewCursorTarget >();
		this.Command = Commands.None;
		Instance = this;
	}

	protected virtual void OnSelectionChanged(CollectionChangeEventArgs args)
	{
		if (null != this.SelectionChanged)
		{
			this.SelectionChanged(this, args);
		}
	}

	protected override IEnumerator Start()
	{
		// Without a camera service the Camera stays null and Update does nothing.
		ICameraService service = _Services.GetService< ICameraService >();
		if (null != service)
		{
			this.Camera = service.Camera;
		}

		return (base.Start());
	}

	protected virtual void Destroy()
	{
		this.Target = null;
		// A zero-length array makes the per-button bookkeeping in CursorDown, CursorUp and
		// CursorDrag skip every button.
		this.highlightedTargetOnDown = new GalaxyViewCursorTarget[0];
	}

	protected void Update()
	{
		if (null == this.Camera)
		{
			return;
		}

		// Over UI the frame stops here, so the hover target is kept and button events are not
		// seen.
		if (AGEmanager.Instance.IsMouseCovered())
		{
			return;
		}

		Ray ray = this.Camera.ScreenPointToRay(Input.mousePosition);
		RaycastHit[] hitInfos = Physics.RaycastAll(ray);

		// Hits are sorted by distance because RaycastAll returns them in no defined order; nearer
		// colliders without a valid target are skipped.
		GalaxyViewCursorTarget newTarget = null;

		// Special processing when casting rays with several hits.
		if (hitInfos.Length > 0)
		{
			// Sort them all.
			Array.Sort<RaycastHit>(hitInfos, delegate(RaycastHit left, RaycastHit right)
			{
				return (left.distance.CompareTo(right.distance));
			});

			// Explore them all.
			for (int x = 0; x < hitInfos.Length; ++x)
			{
				// Retrieve the behaviour.
				newTarget = hitInfos[x].transform.GetComponent<GalaxyViewCursorTarget>();

				// Found one ? NICE !
				if ((null != newTarget) &&
				    (newTarget.ValidateHighlight()))
				{
					break;
				}

				newTarget = null;
			}
		}

		// Basic processing when casting rays with one hit or no hit.
		if (null != newTarget)
		{
			this.Target = newTarget;
		}
		else if (null != this.Target)
		{
			this.Target = null;
		}

		if (Input.GetMouseButtonDown(0))
		{
			this.CursorDown(0);
		}
		else if (Input.GetMouseButtonUp(0))
		{
			this.CursorUp(0);
		}

		if (Input.GetMouseButtonDown(1))
		{
			this.CursorDown(1);
		}
		else if (Input.GetMouseButtonUp(1))
		{
			this.CursorUp(1);
		}

		// Only one drag is sent per frame, and the left button wins over the right.
		if (Input.GetMouseButton(0))
		{
			this.CursorDrag(0);
		}
		else if (Input.GetMouseButton(1))
		{
			this.CursorDrag(1);
		}
		
		// fleet stacking
		if (null != newTarget && 
		    this.GalaxyView.GalaxyFleetManager.StackingController.IsMouseCovered)
		{
			// While the fleet-stacking controller holds the mouse over a hovered target, it is not
			// notified again.
			return;
		}
		// A stackable fleet under the cursor is handed to the stacking controller.
		if (newTarget is GalaxyFleetCursorTarget)
		{			
			GalaxyFleetCursorTarget fleetTarget = newTarget as GalaxyFleetCursorTarget;
			if (fleetTarget != null && fleetTarget.GalaxyFleet.IsStackable)
			{
				this.GalaxyView.GalaxyFleetManager.StackingController.OnCursorOver(fleetTarget.GalaxyFleet);
			}
			return;
		}
	}

	protected virtual void			CursorDown(int mouseButtonIndex)
	{
		if (null != this.Target)
		{
			this.Target.CursorDown(mouseButtonIndex, this.Command);
		}

		// The arrays hold three slots; buttons outside them still reach the target but are not
		// tracked for click or drag.
		if (mouseButtonIndex < this.highlightedTargetOnDown.Length)
		{
			this.mousePositionOnDown[mouseButtonIndex] = Input.mousePosition;
			this.highlightedTargetOnDown[mouseButtonIndex] = this.Target;
		}
	}

	protected virtual void			CursorUp(int mouseButtonIndex)
	{
		if (null != this.Target)
		{
			this.Target.CursorUp(mouseButtonIndex, this.Command);
		}

		if (mouseButtonIndex < this.highlightedTargetOnDown.Length)
		{
			// A null target at both press and release also counts as the same target, so a left
			// click on empty space clears the selection.
			if (this.highlightedTargetOnDown[mouseButtonIndex] == this.Target && !this.hasDrag[mouseButtonIndex])
			{
				this.CursorClick(mouseButtonIndex);
			}
			this.hasDrag[mouseButtonIndex] = false;
			this.highlightedTargetOnDown[mouseButtonIndex] = null;
		}

		// Every release ends the current command.
		this.Command = Commands.None;
	}
	
	protected virtual void CursorClick(int mouseButtonIndex)
	{
		if (null != this.Target)
		{
			this.Target.CursorClick(mouseButtonIndex, this.Command);
		}
		if (mouseButtonIndex == 0)
		{
			if (null != this.Target)
			{
				this.SelectTarget(this.Target);
			}
			else if (this.Selection.Count > 0)
			{
				// Same clearing as ClearSelection, but it keeps the hover target and pending
				// presses.
				foreach (GalaxyViewCursorTarget selected in this.Selection)
				{
					selected.SelectedChanged -= new EventHandler(this.Target_SelectedChanged);
					selected.Selected = false;
				}

				this.Selection.Clear();
				this.OnSelectionChanged(new CollectionChangeEventArgs(CollectionChangeAction.Refresh, null));
			}
		}
	}

	protected virtual void			CursorDrag(int mouseButtonIndex)
	{
		if (mouseButtonIndex < this.highlightedTargetOnDown.Length)
		{
			if(!this.hasDrag[mouseButtonIndex])
			{
				// Distance is in screen pixels; for example a press at (100,100) and the cursor at
				// (107,108) gives about 10.6, which exceeds the default 10.
				float distanceDrag = Vector3.Distance(Input.mousePosition, this.mousePositionOnDown[mouseButtonIndex]);
				if(distanceDrag > this.DragDelta) 
				{
					this.hasDrag[mouseButtonIndex] = true;
				}
			}
			
			if(this.hasDrag[mouseButtonIndex] && null != this.highlightedTargetOnDown[mouseButtonIndex])
			{
				// The drag goes to the target that was under the cursor at press time, not the
				// current hover target.
				this.highlightedTargetOnDown[mouseButtonIndex].CursorDrag(mouseButtonIndex, this.Command);
			}
		}
	}

	private void Target_SelectedChanged(object sender, EventArgs e)
	{
		GalaxyViewCursorTarget target = sender as GalaxyViewCursorTarget;
		Diagnostics.Assert(null != target);

		// Keeps Selection in step when a target is deselected from elsewhere.
		if (!target.Selected)
		{
			target.SelectedChanged -= new EventHandler(this.Target_SelectedChanged);
			this.Selection.Remove(target);
			this.OnSelectionChanged(new CollectionChangeEventArgs(CollectionChangeAction.Remove, target));
		}
	}

	public enum Commands
	{
		None = 0,
		/// <summary>
		/// Default is an alias of None.
		/// </summary>
		Default = None,
		Move,
		Attack,
	};

	/// <summary>
	/// One slot for each mouse button index from 0 to 2.
	/// </summary>
	private GalaxyViewCursorTarget[]	highlightedTargetOnDown = new GalaxyViewCursorTarget[3];
	private bool[] hasDrag = new bool[3];
	private Vector2[] mousePositionOnDown = new Vector2[3];
	/// <summary>
	/// Pixels the pointer must travel from the press before it counts as a drag.
	/// </summary>
	public float DragDelta = 10.0f;
}
