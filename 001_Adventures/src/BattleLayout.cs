/*
 * Layout root that loads every LayoutNode under its GameObject, inactive ones included, one at a
 * time after taking a StarSystem from the parameters.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

[Serializable]
public class BattleLayout : LayoutNode 
{
    public Spline[] Splines;

    #region public API

    // instance staging
    public StarSystem StarSystem { get; set; }

    /// <summary>
    /// The last StarSystem in parameters wins; the assert fires if none is set. The search returns
    /// this node too, hence the skip, and each child gets the same parameters.
    /// </summary>
    public override IEnumerator Load(params object[] parameters)
    {
        LayoutNode[] nodes = GetComponentsInChildren<LayoutNode>(true);
        Diagnostics.Log("found layout nodes: " + nodes.Length);

        if (0 < parameters.Length) {
            foreach (object parameter in parameters) {
                if (parameter is StarSystem) {
                    this.StarSystem = (StarSystem)parameter;
                }
            }
        }

        Diagnostics.Assert(false == (null == StarSystem));

        foreach (LayoutNode node in nodes) {
            if (this == node) {
                continue;
            }
            yield return StartCoroutine(node.Load(parameters));
            Diagnostics.Assert(node.Loaded, "[BattleLayout] Load: child node (GameObject:" + node.gameObject.name+") failed to load itself.");
        }
        Loaded = true;
    }

    #endregion
}
