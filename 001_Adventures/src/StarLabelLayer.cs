/*
 * Keeps a pool of star label controls under this panel and ties one label to each star in the list
 * given to Refresh, linked both ways through the label's CurrentStarSystem and the star's
 * ClientData. Load creates the first label and reads its layout position into LabelBounds, whose
 * minimum corner is added to each star's position when a label is placed. Each Refresh call drops
 * labels whose star left the list, grows the pool, binds hidden labels to new stars and moves the
 * ones already bound. It also re-runs SetContent for up to MaxBatches labels per call. The mask
 * picks between this rebuild and setting only some detail transparencies.
 */
using System.Collections.Generic;

using UnityEngine;

public class StarLabelLayer : _Panel {
	/// <summary>
	/// Set by Load, so it stays null until a layer has loaded.
	/// </summary>
	public static StarLabelLayer Instance = null;
	/// <summary>
	/// Limits how many labels get SetContent re-run in one Refresh call; for example, with 25
	/// labels all due, 10 are refreshed and the loop stops there.
	/// </summary>
	public const int MaxBatches = 10;

	/// <summary>
	/// The prefab for the star labels
	/// </summary>
	public Transform StarLabelPrefab;

	/// <summary>
	/// The number of currently visible labels
	/// </summary>
	public int VisibleLabels;

	/// <summary>
	/// The number of visible star systems
	/// </summary>
	public int VisibleStarSystems;

	/// <summary>
	/// The number of reserved labels
	/// </summary>
	public int ReservedLabels;

	/// <summary>
	/// The bounds of the labels
	/// </summary>
	public Rect LabelBounds;

	#region Variables
	/// <summary>
	/// Labels currently bound to a star; the other pooled children are hidden and free to reuse.
	/// </summary>
	List<StarLabel> visibleLabels;
	Rect dynamicPosition;

	#endregion
	#region _Panel

	public override void Load() {
		base.Load();
		Instance = this;
		visibleLabels = new List<StarLabel>( );
		Transform labelTransform = Instantiate( StarLabelPrefab ) as Transform;
		labelTransform.parent = this.transform;
		// The suffix is the child count at creation time, so labels are numbered in creation
		// order.
		labelTransform.name = "StarLabel" + AGEcontrol.GetChildrenControls( ).Count.ToString( );
		StarLabel l = labelTransform.GetComponent<StarLabel>( );
		l.Init( );
		l.Visible = false;
		// Only xMin and yMin are used later, as the offset added to each star's position.
		LabelBounds.xMin = l.Position.x;
		LabelBounds.xMax = l.Position.x + l.Position.width;
		LabelBounds.yMin = l.Position.y;
		LabelBounds.yMax = l.Position.y + l.Position.height;
	}

	public override void LoadGame() {
		base.LoadGame();
		visibleLabels.Clear( );
	}

	public override void UnloadGame() {
		// Destroys every pooled label, so the next rebuild Refresh recreates them from the prefab.
		AGEcontrol.DestroyAllChildren( );
		visibleLabels.Clear( );
		base.UnloadGame();
	}

	public override void Show(params object[] parameters) {
		base.Show(parameters);
	}

	public override void Hide() {
		base.Hide();

		for (int index = 0; index < visibleLabels.Count; index++){
			// A count of zero makes each label due for SetContent on the next Refresh.
			visibleLabels[index].RefreshCount = 0;
		}
	}

	/// <summary>
	/// Refreshing the starlabels
	/// </summary>
	/// <param name="transparency">The new transparency</param>
	/// <param name="visibleStars">The visible stars</param>
	/// <param name="visibleStarsPositions">The visible star positions</param>
	/// <param name="mask">The mask</param>
	public void Refresh(float transparency, List<StarSystemCursorTarget> visibleStars, List<Vector2> visibleStarsPositions, int mask) {
		// check mask and refresh transparency from it
		if ((mask & 1) != 0) {
			// first of all we hide all label transparencies
			StarLabel.PlanetsTransparency = 0f;
			// Mask bit 1 marks a rebuild pass: every detail transparency is reset to zero, and
			// bits 2 and 4 are looked at only in calls without bit 1.
			StarLabel.ResourcesTransparency = 0f;
			StarLabel.PopulationTransparency = 0f;
			StarLabel.ConstructionTransparency = 0f;
			StarLabel.InvasionTransparency = 0f;
			StarLabel.ExplorationRewardTransparency = 0f;

			// Below 0.1 the whole layer is hidden and every label is unbound, but the pool itself
			// is kept.
			if(transparency < 0.1f){
				// we also need to clear any visible elements
				AGEcontrol.Visible = false;
				List<AGEcontrol> childrenControls = AGEcontrol.GetChildrenControls( );
				int childCount = childrenControls.Count;
				for(int index = 0; index < childCount; index++){
					childrenControls[index].Visible = false;

				}
				visibleLabels.Clear( );

			} else {

				// next is the Visible transparency
				StarLabel.MainTransparency = transparency;
				AGEcontrol.Visible = true;
				// remove unseen elements and null stars
				for(int index = 0; index < visibleLabels.Count; index++){
					// A label whose star is no longer visible is hidden, its star's link is
					// cleared, and index is stepped back so the element shifted into this slot is
					// not skipped.
					if(visibleStars.Contains(visibleLabels[index].CurrentStarSystem) == false){
						visibleLabels[index].Visible = false;
						if(visibleLabels[index].CurrentStarSystem != null){
							visibleLabels[index].CurrentStarSystem.ClientData = null;
						}
						visibleLabels.Remove(visibleLabels[index]);
						index--;

					} else {
						// Labels that stay bound become due for a SetContent re-run at the end of
						// this call.
						visibleLabels[index].RefreshCount = 0;
					}
				}
				for(int index = 0; index < visibleStars.Count; index++){
					if(visibleLabels.Contains(visibleStars[index].ClientData as StarLabel) == false){
						// Clears any stale link, so the binding loop below treats this star as
						// unlabelled.
						visibleStars[index].ClientData = null;
					}
				}

				// next check to add
				int neededLabels = ((visibleStars.Count) - AGEcontrol.GetChildrenControls().Count);
				// The pool only grows: it ends with at least one child per visible star and is
				// never trimmed when fewer stars are shown.
				if(neededLabels > 0){
					for(int index = 0; index < neededLabels; index++){
						Transform labelTransform2 = Instantiate( StarLabelPrefab ) as Transform;
						labelTransform2.parent = this.transform;
						labelTransform2.name = "StarLabel" + AGEcontrol.GetChildrenControls().Count.ToString();
						StarLabel l = labelTransform2.GetComponent<StarLabel>();
						l.Init();
						l.Visible = false;
					}
				}

				VisibleLabels = visibleLabels.Count;
				VisibleStarSystems = visibleStars.Count;
				ReservedLabels = AGEcontrol.GetChildrenControls( ).Count;

				// checking added stars
				int childrenCount = AGEcontrol.GetChildrenControls().Count;
				for(int starIndex = 0; starIndex < visibleStars.Count; starIndex++){
					if(visibleLabels.Contains(visibleStars[starIndex].ClientData as StarLabel) == false){
						// then we don't have this label
						for(int labelIndex = 0; labelIndex < childrenCount; labelIndex++){
							// The first hidden child is taken. Setting labelIndex to childrenCount
							// ends the search, so each star gets at most one label.
							if(AGEcontrol.GetChildrenControls()[labelIndex].Visible == false){
								AGEcontrol.GetChildrenControls()[labelIndex].Visible = true;
								StarLabel l = AGEcontrol.GetChildrenControls()[labelIndex].GetComponent<StarLabel>();
								l.SetContent(visibleStars[starIndex]);
								visibleStars[starIndex].ClientData = l;
								// Example: with LabelBounds.xMin 10 and a star at x 200, the label
								// is placed at x 210.
								l.Position.x = (LabelBounds.xMin + visibleStarsPositions[starIndex].x);
								l.Position.y = (LabelBounds.yMin + visibleStarsPositions[starIndex].y);
								l.SetPrivatePosition(l.Position);
								visibleLabels.Add(l);
								labelIndex = childrenCount;
							}
						}
					} else {
						// exists, refresh position
						StarLabel l = visibleStars[starIndex].ClientData as StarLabel;
						l.Position.x = (LabelBounds.xMin + visibleStarsPositions[starIndex].x);
						l.Position.y = (LabelBounds.yMin + visibleStarsPositions[starIndex].y);
						l.SetPrivatePosition(l.Position);
					}
				}
			}
		} else if (visibleStars != null) {
			// Bit 2 takes precedence over bit 4; when both are set, only the planet, resource and
			// exploration transparencies change.
			if ((mask & 2) != 0) {
				StarLabel.PlanetsTransparency = transparency;
				StarLabel.ResourcesTransparency = transparency;
				StarLabel.ExplorationRewardTransparency = transparency;
			} else if ((mask & 4) != 0) {
				StarLabel.PopulationTransparency = transparency;
				StarLabel.ConstructionTransparency = transparency;
				StarLabel.InvasionTransparency = transparency;
			}
		}

		// refreshing some stars
		int refreshThisFrame = 0;
		// Runs on every call, whatever the mask. A label's SetContent is re-run once its
		// RefreshCount drops to zero or below.
		for(int index = 0; index < visibleLabels.Count && refreshThisFrame < MaxBatches; index++){
			visibleLabels[index].RefreshCount -= 1;
			if(visibleLabels[index].RefreshCount <= 0){
				visibleLabels[index].SetContent(visibleLabels[index].CurrentStarSystem);
				refreshThisFrame += 1;
			}
		}
	}
	#endregion
}
