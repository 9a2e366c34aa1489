/*
 * Groups paused fleets that share a WarpId into chains of nearby fleets, puts a marker at each
 * group's mean position, and fans a group out into columns when the cursor is over one of its
 * fleets. LoadGame creates the shared dictionaries and reads the settings, so it must run before
 * the other calls; Unload destroys that state again. RefreshStackedFleet rebuilds fleetPerWarp,
 * PotentialStacks and the markers whenever a fleet changes. OnCursorOver and BuildCurrentStack
 * fill currentStackSelected and start a chain of coroutines that opens the fan, holds it while the
 * mouse ray hits the box, and then closes it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public partial class StackingController : _Behaviour
{

  #region Main Methods

  /// <summary>
  /// Only false has an effect. It returns every selected fleet to FromTo[0], its position before
  /// fanning, and stops every coroutine on this behaviour, which ends the stacking chain wherever
  /// it is.
  /// </summary>
  public void Activate(bool activate)
  {
    if (activate == false)
    {
      // Ensure to put back each fleet into its original position
      if (this.currentStackSelected.Count > 0)
      {
        for (int i = 0; i < this.currentStackSelected.Count; i++)
        {
          this.currentStackSelected[i].GalaxyFleet.transform.position = this.currentStackSelected[i].FromTo[0];
        }

        this.currentStackSelected.Clear();
      }

      // Stop stacking routines
      this.StopAllCoroutines();

      // Reset all data from stackin process if needed
      this.ResetBigBox();
    }
  }

  // stackable
  public void RefreshStackedFleet(GalaxyFleet galaxyFleet)
  {
    // A WarpId of zero or below means the fleet takes no part in stacking.
    int warpId = galaxyFleet.WarpId;

    if (warpId <= 0)
      return;

    // If a fleet change, we need to recompute its data
    int lastWarp = -1;
    // The fleet is removed from the first warp list that holds it. A paused fleet added again
    // further down therefore appears only once.
    foreach (var pair in fleetPerWarp)
    {
      if (pair.Value.Contains(galaxyFleet) == true)
      {
        pair.Value.Remove(galaxyFleet);
        lastWarp = pair.Key;
        break;
      }
    }

    // If fleet moved, we need to know wich stack it belong to and remove it
    if (lastWarp > 0)
    {
      // The fleet is removed from its old stack, and a stack left with no fleets is dropped.
      for (int i = 0; i < this.PotentialStacks[lastWarp].Count; i++)
      {
        for (int k = 0; k < this.PotentialStacks[lastWarp][i].Count; k++)
        {
          if (this.PotentialStacks[lastWarp][i].Contains(galaxyFleet) == true)
          {
            this.PotentialStacks[lastWarp][i].Remove(galaxyFleet);
            if (this.PotentialStacks[lastWarp][i].Count == 0)
            {
              // Refresh potential stack
              this.PotentialStacks[lastWarp].RemoveAt(i);
            }
            break;
          }
        }
      }
    }

    // Verify if we are reshuffling the fleet currently selected by the stacking process
    for (int i = 0; i < this.currentStackSelected.Count; i++)
    {
      // If the fleet is currently fanned out, it is put back to its start position and taken out
      // of the selection before the lists are rebuilt.
      if (this.currentStackSelected[i].GalaxyFleet == galaxyFleet)
      {
        this.currentStackModified = true;
        this.RefreshCurrentStack(i);
        break;
      }
    }

    // Check if we already register the fleet
    if (fleetPerWarp.ContainsKey(warpId) == false)
    {
      // Nope
      fleetPerWarp.Add(warpId, new List<GalaxyFleet>());
      // Only a paused fleet is listed under its warp; a moving or parked fleet is not.
      if (galaxyFleet.CurrentState == GalaxyFleet.GalaxyFleetState.Pause)
        fleetPerWarp[warpId].Add(galaxyFleet);
    }
    else
    {
      if (galaxyFleet.CurrentState == GalaxyFleet.GalaxyFleetState.Pause)
        fleetPerWarp[warpId].Add(galaxyFleet);
      else if (galaxyFleet.CurrentState == GalaxyFleet.GalaxyFleetState.Move || galaxyFleet.CurrentState == GalaxyFleet.GalaxyFleetState.Park)
      {
        if (fleetPerWarp[warpId].Contains(galaxyFleet) == true)
          fleetPerWarp[warpId].Remove(galaxyFleet);
      }
    }

    if (this.PotentialStacks.ContainsKey(warpId) == false)
    {
      this.PotentialStacks.Add(warpId, new List<List<GalaxyFleet>>());
    }

    // Refresh potential stacking only for a fleet stopped
    if (galaxyFleet.CurrentState == GalaxyFleet.GalaxyFleetState.Pause)
    {
      // Walks backwards so that RemoveAt does not skip an entry. The null check also catches
      // destroyed Unity objects.
      for (int i = fleetPerWarp[warpId].Count - 1; i >= 0; i--)
      {
        if (fleetPerWarp[warpId][i] == null)
          this.fleetPerWarp[warpId].RemoveAt(i);
      }

      // Sort the fleet in rapport to their destination
      if (fleetPerWarp[warpId].Count > 1)
      {
        // Sorting by distance to this fleet's destination places near neighbours next to each
        // other, which the pairwise scan below relies on.
        Vector3 landMark = galaxyFleet.Destination.Position;

        fleetPerWarp[warpId].Sort(
            delegate(GalaxyFleet g0,
                     GalaxyFleet g1)
            {
              float a = (landMark - g0.transform.position).magnitude;
              float b = (landMark - g1.transform.position).magnitude;

              return a.CompareTo(b);
            });

        // Verify if some fleet are within detection range
        // Clear list of potential stack to recompute stack
        for (int i = 0; i < this.PotentialStacks[warpId].Count; i++)
        {
          // The first non-empty stack found empties this warp's whole list, which also ends the
          // loop, so every stack for the warp is rebuilt from scratch.
          if (this.PotentialStacks[warpId][i] != null && this.PotentialStacks[warpId][i].Count > 0)
          {
            this.PotentialStacks[warpId].Clear();
          }
        }

        int perPotentialStacking = 0;
        bool isIncluded          = false;

        // Chains neighbours that are no more than parsecs apart. With sorted fleets A, B, C, D,
        // gaps of 1.0, 2.0 and 0.5, and parsecs 1.5: A–B opens stack 0, the 2.0 gap advances the
        // index, and C–D opens stack 1, giving [[A,B],[C,D]]. isIncluded stops the index from
        // advancing twice over consecutive gaps.
        for (int i = 0; i < fleetPerWarp[warpId].Count - 1; i++)
        {
          GalaxyFleet galaxyFleet0 = fleetPerWarp[warpId][i];
          GalaxyFleet galaxyFleet1 = fleetPerWarp[warpId][i + 1];

          // Check the distance between the two fleets
          Vector3 vectorBetweenTwoFleets = galaxyFleet0.transform.position - galaxyFleet1.transform.position;

          if (Vector3.Magnitude(vectorBetweenTwoFleets) <= this.parsecs)
          {
            // Keep track of the stack
            if (perPotentialStacking >= this.PotentialStacks[warpId].Count)
            {
              this.PotentialStacks[warpId].Add(new List<GalaxyFleet>());
            }

            if (this.PotentialStacks[warpId][perPotentialStacking].Contains(galaxyFleet0) == false)
            {
              this.PotentialStacks[warpId][perPotentialStacking].Add(galaxyFleet0);
            }

            if (this.PotentialStacks[warpId][perPotentialStacking].Contains(galaxyFleet1) == false)
            {
              this.PotentialStacks[warpId][perPotentialStacking].Add(galaxyFleet1);
            }

            galaxyFleet0.IsStackable = true;
            galaxyFleet1.IsStackable = true;
            isIncluded = true;
          }
          else
          {
            if (isIncluded == true)
            {
              // When a certain distance is computed, we process the next index. We want to find all stackable fleet.
              ++perPotentialStacking;
              isIncluded = false;
            }
          }
        }

        // Prune potential stack when fleets are not accessible to other empires than its owner
        List<List<GalaxyFleet>> potentialStacks = new List<List<GalaxyFleet>>(this.PotentialStacks[warpId]);
        for (int i = 0; i < potentialStacks.Count; i++)
        {
          bool isSafeToAdd = true;
          for (int k = 0; k < potentialStacks[i].Count; k++)
          {
            if (potentialStacks[i][k].Fleet.Empire == this.localPlayerEmpire)
            {
              isSafeToAdd = true;
              break;
            }

            if (potentialStacks[i][k].FogOfWarObject != null)
            {
              isSafeToAdd &= potentialStacks[i][k].FogOfWarObject.IsVisible;
            }
          }

          // The stack is emptied rather than removed, so the remaining indices still match the
          // marker names "Stack_{warp}_{index}".
          if (isSafeToAdd == false)
          {
            // Not accessible... remove from stacking
            this.PotentialStacks[warpId][i].Clear();
          }
        }
      }
    }

    this.RefreshVisualStack();
  }

  /// <summary>
  /// Takes the fleet out of the first warp list and the first stack that hold it, enumerating
  /// shallow copies of both dictionaries. Empty stacks remain in place, and the markers are not
  /// rebuilt here.
  /// </summary>
  public void RemoveGalaxyFleet(GalaxyFleet galaxyFleet)
  {
    if (galaxyFleet == null)
      return;

    Dictionary<int, List<GalaxyFleet>> fleetPerWarpTmp = new Dictionary<int, List<GalaxyFleet>>(this.fleetPerWarp);
    foreach (var pair in fleetPerWarpTmp)
    {
      if (pair.Value.Contains(galaxyFleet) == true)
      {
        this.fleetPerWarp[pair.Key].Remove(galaxyFleet);
        break;
      }
    }

    Dictionary<int, List<List<GalaxyFleet>>> potentialStacksTmp = new Dictionary<int, List<List<GalaxyFleet>>>(this.PotentialStacks);
    foreach (var pair in potentialStacksTmp)
    {
      bool found = false;
      List<List<GalaxyFleet>> stacks = pair.Value;
      for (int i = 0; i < stacks.Count; i++)
      {
        if (stacks[i].Contains(galaxyFleet) == true)
        {
          this.PotentialStacks[pair.Key][i].Remove(galaxyFleet);
          found = true;
          break;
        }
      }

      if (found == true)
        break;
    }
  }

  public void OnCursorOver(GalaxyFleet galaxyFleet)
  {
    // A stackable fleet whose warp was never refreshed has no entry here, so the method only logs.
    if (this.PotentialStacks.ContainsKey(galaxyFleet.WarpId) == false)
    {
      Diagnostics.LogWarning("Your fleet is flaged 'stackable' but it's not found in the possible stacks");
      return;
    }

    // Only the first stack that contains the fleet is fanned out.
    for (int i = 0; i < this.PotentialStacks[galaxyFleet.WarpId].Count; i++)
    {
      if (this.PotentialStacks[galaxyFleet.WarpId][i] != null)
      {
        if (this.PotentialStacks[galaxyFleet.WarpId][i].Contains(galaxyFleet) == true)
        {
          this.BuildCurrentStack(galaxyFleet, i);
          break;
        }
      }
    }
  }

  internal void Unload()
  {
    this.ClearStackingData();
  }

  internal void LoadGame()
  {
    // Setup internal fleet manager
    this.fleetPerWarp = new Dictionary<int, List<GalaxyFleet>>();
    // Every call replaces all three collections, so data from a previous session is lost.
    this.PotentialStacks = new Dictionary<int, List<List<GalaxyFleet>>>();
    this.currentStackSelected = new List<StackInfo>();

    // Setup internal objects
    this.cameraService = _Services.GetService<ICameraService>();
    ISessionService sessionService = _Services.GetService<ISessionService>();
    Diagnostics.Assert(sessionService != null);

    // The local empire is what lets the pruning in RefreshStackedFleet keep stacks that hold the
    // player's own fleets.
    this.localPlayerEmpire = sessionService.LocalPlayer.Empire;

    // Pick the parameters in the registry
    IGameService gameService = _Services.GetService<IGameService>();
    Diagnostics.Assert(gameService != null);
    // The second argument is the value passed to the registry as the fallback for each key; these
    // values replace the field initializers.
    this.parsecs = gameService.GameInfo.Registry.GetValue<float>("/View/Views/GalaxyView/Stacking/MaximumParsecsDetection", 1.5f);
    this.offsetBetweenFleet = gameService.GameInfo.Registry.GetValue<float>("/View/Views/GalaxyView/Stacking/OffsetBetweenFleet", 0.3f);
    this.openStackingDuration = gameService.GameInfo.Registry.GetValue<float>("/View/Views/GalaxyView/Stacking/OpenStackingDuration", 0.4f);
    this.closeStackingDuration = gameService.GameInfo.Registry.GetValue<float>("/View/Views/GalaxyView/Stacking/CloseStackingDuration", 0.2f);
    this.maxFleetPerColumn = gameService.GameInfo.Registry.GetValue<int>("/View/Views/GalaxyView/Stacking/MaxFleetPerColumn", 4);
    this.percentBoxExpansion = gameService.GameInfo.Registry.GetValue<float>("/View/Views/GalaxyView/Stacking/PercentBoxExpansion", 1.1f);

    // Markers created by RefreshVisualStack are parented here, and BuildCurrentStack finds them
    // again by name under this object.
    this.stacks = new GameObject("[Stacks]");
    this.stacks.transform.parent = this.transform;
    this.stacks.transform.localPosition = Vector3.zero;
  }

  private void ClearStackingData()
  {
    // Must follow LoadGame, since these collections are null until then.
    this.fleetPerWarp.Clear();
    this.PotentialStacks.Clear();
    this.currentStackSelected.Clear();
    this.visualStacks.Clear();

    this.ResetBigBox();

    if (this.stacks != null)
    {
      // Destroying the parent also takes the marker objects with it, which is why visualStacks
      // only needs clearing.
      GameObject.Destroy(this.stacks);
      this.stacks = null;
    }

    if (this.currentStackMaterial != null)
    {
      // This is the marker's own material instance, taken from Renderer.material, so it is
      // destroyed separately.
      GameObject.Destroy(this.currentStackMaterial);
      this.currentStackMaterial = null;
    }

    // Release service references
    this.localPlayerEmpire = null;
  }

  /// <summary>
  /// Puts one fleet back where it started and drops it from the selection. When the selection
  /// empties, the marker fade is set to 0.
  /// </summary>
  private void RefreshCurrentStack(int index)
  {
    this.currentStackSelected[index].GalaxyFleet.transform.position = this.currentStackSelected[index].FromTo[0];
    this.currentStackSelected.RemoveAt(index);

    if (this.currentStackSelected.Count == 0)
    {
      this.SetStackInfoVisibility(0);
    }

    this.currentStackModified = false;
  }

  /// <summary>
  /// Lays out one stack as columns of at most maxFleetPerColumn fleets and records a [start, end]
  /// position pair for each fleet. Stacks of one fleet or none leave the selection empty and start
  /// nothing.
  /// </summary>
  private void BuildCurrentStack(GalaxyFleet galaxyFleet, int potentialStackIndex)
  {
    if (this.currentStackSelected == null)
    {
      this.currentStackSelected = new List<StackInfo>();
    }
    else
    {
      this.currentStackSelected.Clear();
    }

    int length = this.PotentialStacks[galaxyFleet.WarpId][potentialStackIndex].Count;
    if (length <= 1)
    {
      return;
    }

    // Initialize process and variables
    if (this.grid != null)
      this.grid.Clear();

    this.grid  = new List<int>();
    int checkedFleetIndex = 0;

    // Organize column shape (grid)
    this.grid.Add(0);
    int groupIndex = 0;
    // Fills columns in order. For 6 fleets with maxFleetPerColumn 4, grid becomes [4, 2]: the
    // fifth pass finds column 0 full and opens column 1.
    for (; length > 0; --length)
    {
      if (this.grid[groupIndex] == maxFleetPerColumn)
      {
        ++groupIndex;
        this.grid.Add(0);
      }

      ++this.grid[groupIndex];
    }

    checkedFleetIndex = 0;
    List<GalaxyFleet> group = new List<GalaxyFleet>();
    for (int i = 0; i < this.grid.Count; ++i)
    {
      // The first fleet of each column is the anchor. center keeps its position before the column
      // offset moves it, and that position becomes its FromTo[0].
      Transform transform = this.PotentialStacks[galaxyFleet.WarpId][potentialStackIndex][checkedFleetIndex].transform;
      Vector3 center = this.PotentialStacks[galaxyFleet.WarpId][potentialStackIndex][checkedFleetIndex].transform.position;

      if (i > 0)
      {
        // Column i is pushed back along -forward by i times the anchor's collider depth (size.y).
        float offsetColumn = this.PotentialStacks[galaxyFleet.WarpId][potentialStackIndex][checkedFleetIndex].GetComponentInChildren<BoxCollider>().size.y;
        transform.position += -transform.forward * offsetColumn * i;
      }

      float width = 0.0f;
      for (int j = 0; j < this.grid[i]; ++j)
      {
        GalaxyFleet fleet = this.PotentialStacks[galaxyFleet.WarpId][potentialStackIndex][checkedFleetIndex];
        group.Add(fleet);
        ++checkedFleetIndex;

        // A column of one fleet keeps a width of 0, so that fleet ends where its anchor stands.
        if (this.grid[i] > 1)
        {
          BoxCollider collider = fleet.GetComponentInChildren<BoxCollider>();
          if (collider != null)
          {
            width += collider.size.x;
          }
        }
      }

      // Add minor offset
      width += (this.grid[i] - 1) * this.offsetBetweenFleet;
      // Example: 4 fleets, each 1.0 wide, with an offset of 0.3 give a width of 4.9, and the
      // origin sits 2.45 to the left of the anchor.
      Vector3 worldOrigin = transform.position + ((width / 2.0f) * -transform.right);

      // Now that we now some data about model and number of fleet, we can compute fleets' position
      for (int j = 0; j < group.Count; ++j)
      {
        Vector3[] destination = new Vector3[2];

        destination[0] = (j == 0) ? center : group[j].transform.position;

        float offset = 0;
        if (group.Count > 1)
          offset = ((float)j / (group.Count - 1f)) * width;

        destination[1] = worldOrigin + offset * transform.right;

        // The array means [currentPosition, finalPosition]
        this.currentStackSelected.Add(new StackInfo(group[j], destination));
      }

      group.Clear();
    }

    // The name matches the marker naming in RefreshVisualStack, so the hovered stack's marker can
    // fade while the stack is open.
    string visualStackName = "Stack_" + galaxyFleet.WarpId + "_" + potentialStackIndex;
    Transform visualStackTransform = this.stacks.transform.Find(visualStackName);
    if (visualStackTransform != null)
    {
      this.currentStackMaterial = visualStackTransform.gameObject.renderer.material;
    }

    // Started by name so that each coroutine in the chain can stop itself with StopCoroutine by
    // the same name.
    base.StartCoroutine("FSM_BeginStacking");
  }

  #endregion

  #region Virtual Assets

  #region Fleets

  /// <summary>
  /// Pairs a fleet with its start position and its fanned-out position. Both the open and close
  /// animations interpolate between the two.
  /// </summary>
  public class StackInfo
  {
    public StackInfo(GalaxyFleet galaxyFleet, Vector3[] fromTo)
    {
      this.GalaxyFleet = galaxyFleet;
      this.FromTo = fromTo;
    }

    public GalaxyFleet GalaxyFleet { get; private set; }

    /// <summary>
    /// FromTo[0] is always the galaxyFleet start pos
    /// FromTo[1] is the linked fleet end pos
    /// </summary>
    public Vector3[] FromTo { get; private set; }
  }

  #endregion

  #endregion

  #region Variables

  /// <summary>
  /// Paused fleets keyed by WarpId, reordered by distance to a destination on every refresh.
  /// </summary>
  private Dictionary<int, List<GalaxyFleet>> fleetPerWarp;

  /// <summary>
  /// Fleets of the stack currently fanned out. It holds entries from BuildCurrentStack until the
  /// next build or Activate(false) clears it.
  /// </summary>
  private List<StackInfo> currentStackSelected;
  /// <summary>
  /// Number of fleets in each column of the current stack. BuildEncompassingBox treats a Count of 1
  /// as a single row.
  /// </summary>
  private List<int> grid;
  private ICameraService cameraService;
  private Empire localPlayerEmpire;

  private GameObject bigBox;
  /// <summary>
  /// While this is true, both animation loops wait without advancing their timers.
  /// </summary>
  private bool currentStackModified;

  private GameObject stacks;
  /// <summary>
  /// Material of the hovered stack's marker, faded by SetStackInfoVisibility.
  /// </summary>
  private Material currentStackMaterial;

  #region Settings

  private float parsecs = 1.50f;                // The maximum distance between two fleets to be stacked
  private float offsetBetweenFleet = 0.30f;     // The distance between two fleets
  private float openStackingDuration = 0.50f;   // The duration of the opening animation
  private float closeStackingDuration = 0.20f;  // The duration of the closing animation
  private int maxFleetPerColumn = 5;            // The maximum number of fleet per column
  private float percentBoxExpansion = 0.10f;    // Scale factor applied to the encompassing box

  // When a user move a certain amount of fleet, potential stack are filled with data
  // All fleet around = stackable fleet
  public Dictionary<int, List<List<GalaxyFleet>>> PotentialStacks { get; private set; } // Those are backup of fleet per stacking
  public GalaxyFleetManager GalaxyFleetManager { get; set; }

  /// <summary>
  /// Marker objects, destroyed and rebuilt on every RefreshVisualStack.
  /// </summary>
  private List<GameObject> visualStacks = new List<GameObject>();

  #endregion

  #endregion

  #region Properties

  /// <summary>
  /// True from the start of the opening animation until the closing animation finishes.
  /// </summary>
  public bool IsMouseCovered { get; private set; }

  #endregion

  #region Coroutines

  /// <summary>
  /// Moves each selected fleet from FromTo[0] to FromTo[1] over openStackingDuration while the
  /// marker fades. For example, with a duration of 0.4, after 0.1 s t = 0.25 and the marker fade is
  /// 0.75.
  /// </summary>
  private IEnumerator FSM_BeginStacking()
  {
    this.IsMouseCovered = true;

    // Move fleet to a valid stacking position
    float counter = 0;
    while (true)
    {
      if (this.currentStackModified == true)
      {
        yield return null;
        continue;
      }

      counter += Time.deltaTime;

      if (counter >= this.openStackingDuration)
      {
        break;
      }

      float t = Mathf.Clamp01(counter / this.openStackingDuration);
      for (int i = 0; i < this.currentStackSelected.Count; ++i)
      {
        StackingController.StackInfo stackInfo = this.currentStackSelected[i];
        stackInfo.GalaxyFleet.transform.position = Vector3.Lerp(stackInfo.FromTo[0],
                                                                stackInfo.FromTo[1],
                                                                t);
      }

      this.SetStackInfoVisibility(1.0f - t);
      yield return null;
    }

    // Ensure the last position
    for (int i = 0; i < this.currentStackSelected.Count; ++i)
    {
      this.currentStackSelected[i].GalaxyFleet.transform.position = this.currentStackSelected[i].FromTo[1];
    }

    // Ensure to desactivate fleet effect
    this.SetStackInfoVisibility(0);

    // Build a big box to contain stacked fleet
    this.ResetBigBox();
    // The box is built only after the fleets reach their final positions, because its extents are
    // measured from them.
    this.bigBox = this.BuildEncompassingBox();
    this.AdjustFleetVisibility(true);

    // FSM_UpdateStacking
    this.StartCoroutine("FSM_UpdateStacking");
    this.StopCoroutine("FSM_BeginStacking");
    yield return null;
  }

  /// <summary>
  /// Sizes a box around the fanned-out fleets from their x and z extents, plus one fleet collider,
  /// times percentBoxExpansion. Returns null when the selection is empty.
  /// </summary>
  private GameObject BuildEncompassingBox()
  {
    if (this.currentStackSelected.Count < 1)
    {
      Diagnostics.LogWarning("We cannot build an encompassing box for a stack composed with only one fleet.");
      return null;
    }

    IGameService gameService = _Services.GetService<IGameService>();

    // Retrieve information about prefab
    string prefabPath = gameService.GameInfo.Registry.GetValue<string>(
      "/View/Views/GalaxyView/Stacking/EncompassingBoxPrefabPath");

    UnityEngine.Object prefab = Resources.Load(prefabPath);
    Diagnostics.Assert(prefab != null);

    GameObject bigBox = UnityEngine.Object.Instantiate(prefab) as GameObject;
    bigBox.name = "EncompassingBox";
    bigBox.transform.parent = base.gameObject.transform;

    List<float> listX = new List<float>();
    List<float> listZ = new List<float>();
    for (int i = 0; i < this.currentStackSelected.Count; i++)
    {
      listX.Add(currentStackSelected[i].GalaxyFleet.transform.position.x);
      listZ.Add(currentStackSelected[i].GalaxyFleet.transform.position.z);
    }

    listX.Sort();
    listZ.Sort();

    BoxCollider fleetCollider = this.currentStackSelected[0].GalaxyFleet.gameObject.GetComponentInChildren<BoxCollider>();
    // The lists are sorted, so the first and last entries are the minimum and maximum.
    float width  = Mathf.Abs(listX[0] - listX[listX.Count - 1]);
    float height = Mathf.Abs(listZ[0] - listZ[listZ.Count - 1]);

    Vector3 center = new Vector3(listX[0] + width / 2.0f, fleetCollider.gameObject.transform.position.y, listZ[0] + height / 2.0f);

    // Example: x from 0 to 3, z from 0 to 1, and a collider of x 1 and y 0.5 give 4 × 1.5. With a
    // single column, height is forced to 0 first, which gives 4 × 0.5.
    if (this.grid.Count <= 1)
    {
      height = 0;
    }

    float finalWidth  = width + fleetCollider.size.x;
    float finalHeight = height + fleetCollider.size.y;

    Vector3 size = new Vector3(finalWidth, fleetCollider.size.z, finalHeight);

    bigBox.transform.localScale = size * this.percentBoxExpansion;
    bigBox.transform.position = center;
    bigBox.transform.forward = this.currentStackSelected[0].GalaxyFleet.transform.forward;

    bigBox.renderer.material.SetFloat("_Fade", 0.0f);

    // Use layermask for RaycastHit
    bigBox.SetLayerRecursively(LayerMask.NameToLayer(GalaxyView.Instance.LayerMaskName));

    // If the box did not handle a box collider for intersection, force it
    if (bigBox.GetComponent<BoxCollider>() == null)
    {
      bigBox.AddComponent<BoxCollider>();
    }

    return bigBox;
  }

  /// <summary>
  /// Writes _StackingVisibility as 1 or 0 on the material of every renderer under each selected
  /// fleet.
  /// </summary>
  private void AdjustFleetVisibility(bool visible)
  {
    float alpha = visible ? 1.0f : 0.0f;

    for (int i = 0; i < this.currentStackSelected.Count; i++)
    {
      Renderer[] renderers = this.currentStackSelected[i].GalaxyFleet.gameObject.GetComponentsInChildren<Renderer>();

      if (renderers != null)
      {
        for (int k = 0; k < renderers.Length; k++)
        {
          renderers[k].material.SetFloat("_StackingVisibility", alpha);
        }
      }
    }
  }

  private IEnumerator FSM_UpdateStacking()
  {
    if (this.bigBox != null)
    {
      // The world bounds are taken once, so the box is treated as fixed while the stack stays
      // open.
      Bounds encompassingBounds = this.bigBox.GetComponent<BoxCollider>().bounds;
      float alpha = 0.0f;

      while (true)
      {
        Ray raycast = this.cameraService.Camera.ScreenPointToRay(Input.mousePosition);
        if (encompassingBounds.IntersectRay(raycast) == false)
        {
          break;
        }

        // The box fades in at 0.4 per second, reaching full at 2.5 s; the loop ends as soon as the
        // mouse ray leaves the bounds.
        alpha += Time.deltaTime * 0.4f;
        this.bigBox.renderer.material.SetFloat("_Fade", Mathf.Clamp01(alpha));

        yield return null;
      }
    }

    // With no box, the chain goes straight to closing.
    this.ResetBigBox();

    // FSM_EndStacking
    this.StartCoroutine("FSM_EndStacking");
    this.StopCoroutine("FSM_UpdateStacking");
    yield return null;
  }

  private IEnumerator FSM_EndStacking()
  {
    // Counting down makes t run from 1 to 0, so the same Lerp carries fleets from FromTo[1] back
    // to FromTo[0]. With a duration of 0.2, after 0.05 s t = 0.75 and the marker fade is 0.25.
    float counter = this.closeStackingDuration;

    while (true)
    {

      if (this.currentStackModified)
      {
        yield return null;
        continue;
      }

      counter -= Time.deltaTime;
      if (counter <= 0.0f)
      {
        break;
      }

      float t = Mathf.Clamp01(counter / this.closeStackingDuration);
      for (int i = 0; i < this.currentStackSelected.Count; ++i)
      {
        StackingController.StackInfo stackInfo = this.currentStackSelected[i];
        stackInfo.GalaxyFleet.transform.position = Vector3.Lerp(stackInfo.FromTo[0], stackInfo.FromTo[1], t);
      }

      this.SetStackInfoVisibility(1.0f - t);
      yield return null;
    }

    // Ensure the last position
    for (int i = 0; i < this.currentStackSelected.Count; ++i)
    {
      // The selection is kept after closing; the next BuildCurrentStack or Activate(false) clears
      // it.
      this.currentStackSelected[i].GalaxyFleet.transform.position = this.currentStackSelected[i].FromTo[0];
    }

    this.SetStackInfoVisibility(1.0f);
    this.AdjustFleetVisibility(false);
    this.IsMouseCovered = false;
    this.StopCoroutine("FSM_EndStacking");
    yield return null;
  }

  /// <summary>
  /// Destroys the big box if exist
  /// </summary>
  private void ResetBigBox()
  {
    // DestroyImmediate removes the box in the same frame, before FSM_BeginStacking builds its
    // replacement.
    if (this.bigBox != null)
    {
      GameObject.DestroyImmediate(this.bigBox);
      this.bigBox = null;
    }
  }

  /// <summary>
  /// Rebuild the visual effect when some fleet move
  /// </summary>
  private void RefreshVisualStack()
  {
    // Clear list of visual stack
    for (int i = 0; i < this.visualStacks.Count; i++)
    {
      // Every marker is destroyed and recreated from PotentialStacks. Only stacks with more than
      // one fleet and at least one live member get a marker, placed at their mean position.
      GameObject.DestroyImmediate(this.visualStacks[i]);
    }

    this.visualStacks.Clear();

    // Load prefab for stack fx
    IGameService gameService = _Services.GetService<IGameService>();
    string prefabPath = gameService.GameInfo.Registry.GetValue<string>("/View/Views/GalaxyView/Stacking/FxStackPrefabPath");

    UnityEngine.Object prefab = Resources.Load(prefabPath);
    Diagnostics.Assert(prefab != null);

    if (prefab != null)
    {
      int numberOfStack = 0;

      foreach (var potentialStack in this.PotentialStacks)
      {
        if (potentialStack.Value.Count > 0)
        {
          for (int i = 0; i < potentialStack.Value.Count; i++)
          {
            Vector3 position;
            if (potentialStack.Value[i].Count > 1 && this.ComputeBarycentre(potentialStack.Value[i], out position) == true)
            {
              GameObject visualStack = UnityEngine.Object.Instantiate(prefab) as GameObject;
              // This name is the key BuildCurrentStack uses to find the marker's material.
              visualStack.name       = "Stack_" + potentialStack.Key + "_" + i;
              visualStack.transform.parent = this.stacks.transform;
              visualStack.transform.position = position;

              Renderer renderer              = visualStack.renderer;
              renderer.material.renderQueue = 3600;

              // Use layermask for RaycastHit
              visualStack.SetLayerRecursively(LayerMask.NameToLayer(GalaxyView.Instance.LayerMaskName));

              this.visualStacks.Add(visualStack);
              ++numberOfStack;
            }
          }
        }
      }
    }
  }

  #endregion

  #region Virtual Properties

  #endregion

  #region Utility Methods

  /// <summary>
  /// Mean position of the fleets; false when none of them is left.
  /// </summary>
  private bool ComputeBarycentre(List<GalaxyFleet> fleets, out Vector3 position)
  {
    // Destroyed entries are skipped. For fleets at (0,0,0) and (2,0,0) plus one null, the result
    // is (1,0,0).
    position = Vector3.zero;
    int count = 0;
    for (int i = 0; i < fleets.Count; i++)
    {
      if (fleets[i] != null)
      {
        position += fleets[i].transform.position;
        ++count;
      }
    }

    if (count == 0)
    {
      return false;
    }

    position /= count;
    return true;
  }

  private void SetStackInfoVisibility(float alpha)
  {
    // When no marker material has been picked up, fade requests do nothing.
    if (this.currentStackMaterial != null)
    {
      this.currentStackMaterial.SetFloat("_Fade", alpha);
    }
  }


  #endregion
}
