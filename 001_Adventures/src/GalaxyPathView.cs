/*
 * Draws a fleet's planned galaxy path as a row of dot objects, one per unit of path cost, each
 * placed by interpolating along its movement. Load builds the dots under a new parent object and
 * subscribes to the fleet's refresh event and each movement's offset event. Those handlers re-run
 * the update passes, which share the pathPoints list, where slot i holds the dot for path position
 * i + 1. The visibility pass destroys dots and nulls their slots, so the color and geometry passes
 * skip null entries. ClearPath unsubscribes, destroys the dots and drops the path, and needs a
 * non-null path to do so.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

public class GalaxyPathView
{
    #region GalaxyPathView

    /// <summary>
    /// These textures are loaded when the instance is constructed and are swapped into each dot
    /// material's "_AlphaMap" slot by UpdatePathColor.
    /// </summary>
    readonly Texture2D reachablePoint
        = Resources.Load ("Graph/Icons/System/Textures/Nav_DOT_Reachable") as Texture2D;
    readonly Texture2D warpPoint
        = Resources.Load ("Graph/Icons/System/Textures/Nav_DOT_Warp") as Texture2D;
    readonly Texture2D freeMvtPoint
        = Resources.Load ("Graph/Icons/System/Textures/Nav_DOT_FreeMvt") as Texture2D;

    UnityEngine.Object pointPathPrefab = null;

    List<GameObject> pathPoints = null;
    GameObject pathParent = null;
    GalaxyPath galaxyPath = null;

    /// <summary>
    /// Dots that do not end a turn get the prefab scale divided by this value, so a value of 2
    /// makes them half the size of turn-end dots.
    /// </summary>
    float endTurnPointScale;

    public GalaxyPathView (GalaxyPath path, UnityEngine.Object pointPathPrefab, float endTurnPointScale)
    {
        this.galaxyPath = path;
        this.pointPathPrefab = pointPathPrefab;
        this.endTurnPointScale = endTurnPointScale;
    }

    public void Load (GameObject parent)
    {
        var gameService = _Services.GetService<IGameService> ();
        Diagnostics.Assert (null != gameService);

        // With a null or empty path nothing is built and pathPoints stays null.
        if (null != galaxyPath && 1 <= galaxyPath.Path.Count) {
            pathParent = new GameObject ("[PathParent]");
            pathParent.transform.position = Vector3.zero;

            pathPoints = new List<GameObject> ();
            pathParent.transform.parent = parent.transform;

            float time;
            int pathCost = galaxyPath.GetPathCost ();
            // Positions run from 1 to pathCost, so there is no dot at the start point; a cost of 3
            // gives three dots.
            for (int i = 1; i <= pathCost; i++) {
                Movement move = null;
                galaxyPath.GetPathPosition (i, ref move, out time);
                Diagnostics.Assert (null != move);
                Diagnostics.Assert (time >= 0 && time <= 1);

                // Linear interpolation between the movement's endpoints, so a time of 0.5 places
                // the dot at the midpoint.
                Vector3 point = move.Start.Position + ((move.End.Position - move.Start.Position) * time);
                GameObject pathPoint = UnityEngine.Object.Instantiate (pointPathPrefab) as GameObject;
                pathPoint.transform.parent = pathParent.transform;
                // Adding keeps any local offset the prefab already has.
                pathPoint.transform.localPosition += point;
                GameObjectExtension.SetLayerRecursively (pathPoint, LayerMask.NameToLayer (GalaxyView.Instance.LayerMaskName));
                pathPoints.Add (pathPoint);
            }

            galaxyPath.Fleet.PropertiesRefreshed += Fleet_PropertiesRefreshed;

            for (int i = 0; i < galaxyPath.Path.Count; ++i) {
                galaxyPath.Path[i].OffsetChange += GalaxyPathView_OffsetChange;
            }

            // Visibility runs first so that hidden dots are gone before color and geometry are
            // applied to the rest.
            UpdatePathVisibility ();
            UpdatePathColor ();
            UpdatePathGeometry ();
        }
    }

    public void ClearPath ()
    {
        galaxyPath.Fleet.PropertiesRefreshed -= Fleet_PropertiesRefreshed;

        for (int i = 0; i < galaxyPath.Path.Count; ++i) {
            galaxyPath.Path[i].OffsetChange -= GalaxyPathView_OffsetChange;
        }

        if (null != pathPoints) {
            for (int i = 0; i < pathPoints.Count; ++i)
                UnityEngine.Object.DestroyImmediate (pathPoints[i]);

            pathPoints.Clear ();
        }

        if (null != pathParent)
            UnityEngine.Object.DestroyImmediate (pathParent);

        galaxyPath = null;
    }

    /// <summary>
    /// A refresh can change reachable costs, so color and scale are recomputed, but visibility is
    /// not.
    /// </summary>
    private void Fleet_PropertiesRefreshed (object sender)
    {
        UpdatePathColor ();
        UpdatePathGeometry ();
    }

    void GalaxyPathView_OffsetChange (object sender)
    {
        var move = sender as Movement;
        Diagnostics.Assert (null != move);
        UpdatePathVisibility ();
    }

    void UpdatePathColor ()
    {
        int pathCost = galaxyPath.GetPathCost ();
        Movement move = null;
        float time;
        bool reachable = true;
        // The loop is bounded by both the current cost and the dot count, since the cost may have
        // changed after Load.
        for (int i = 0; i < pathCost && i < pathPoints.Count; i++) {
            int dotIndex = i + 1;
            galaxyPath.GetPathPosition (dotIndex, ref move, out time);
            // Once false, reachable never resets. With a first-turn reachable cost of 4, dots 1 to
            // 4 use the reachable texture and dots from 5 on use the free or warp texture, chosen
            // by movement method.
            if (dotIndex > galaxyPath.GetReachableCost (1))
                reachable = false;

            if (null != pathPoints[i]) {
                if (reachable) {
                    pathPoints[i].renderer.material.SetTexture ("_AlphaMap", reachablePoint);
                }
                else {
                    if (move.Method == MovementMethod.Free)
                        pathPoints[i].renderer.material.SetTexture ("_AlphaMap", freeMvtPoint);
                    else
                        pathPoints[i].renderer.material.SetTexture ("_AlphaMap", warpPoint);
                }
            }
        }
    }

    void UpdatePathVisibility ()
    {
        var pathCost = galaxyPath.GetPathCost ();
        Movement move = null;
        float time = -1f;
        for (var i = 0; i < pathCost && i < pathPoints.Count; i++) {
            var dotIndex = i + 1;
            galaxyPath.GetPathPosition (dotIndex, ref move, out time);

            // The object is detached first because Destroy is deferred. The slot is nulled rather
            // than removed so that the index-to-position mapping holds.
            if (dotIndex <= move.ViewOffset && null != pathPoints[i]) {
                pathPoints[i].transform.parent = null;
                UnityEngine.Object.Destroy (pathPoints[i]);
                pathPoints[i] = null;
            }
        }
    }

    void UpdatePathGeometry ()
    {
        float overallScale = 1f;
        Vector3 scale = new Vector3 (overallScale, overallScale, overallScale);


        GameObject point = pointPathPrefab as GameObject;
        Vector3 pointScale = point.transform.localScale;

        int cost = galaxyPath.GetPathCost ();
        int curTurn = 1;
        // moveCost marks the end of turn curTurn. If turns 1 and 2 return 3 and 6, dots 3 and 6
        // keep full scale and the rest are divided.
        int moveCost = galaxyPath.GetReachableCost (curTurn);

        for (int i = 0; i < cost && i < pathPoints.Count; i++) {
            int index = i + 1;
            Vector3 mult = Vector3.one;
            if (index == moveCost) {
                ++curTurn;
                moveCost = galaxyPath.GetReachableCost (curTurn);
                mult = scale;
            }
            else {
                mult = scale / endTurnPointScale;
            }

            // This check comes after the turn advance, so a destroyed dot still moves the turn
            // counter forward.
            if (null == pathPoints[i])
                continue;

            pathPoints[i].transform.localScale = Vector3.Scale (pointScale, mult);
        }
    }
    #endregion
}
