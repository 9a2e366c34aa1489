/*
 * Holds a set of battle layouts and picks one by seed, storing it in a static shared by all
 * instances.
 */
using System;
using UnityEngine;

[Serializable]
public class BattleLayouts : _Behaviour 
{
    public BattleLayout[] Layouts;

    public static BattleLayout BattleLayout { get; set; }

    #region public API

    /// <summary>
    /// The same seed and array always yield the same layout; an empty array logs an error and
    /// returns null, leaving the static unchanged.
    /// </summary>
    public BattleLayout Random(int seed)
    {
        if (Layouts.Length == 0) {
            Diagnostics.LogError("[BattleLayouts] Random: cannot return a layout because the layouts table is empty.");
            return null;
        }

        // instantiate a randomizer
        System.Random randomizer = new System.Random(seed);

        int index = randomizer.Next(Layouts.Length);
        BattleLayout = Layouts[index];
        return BattleLayout;
    }
    #endregion
}
