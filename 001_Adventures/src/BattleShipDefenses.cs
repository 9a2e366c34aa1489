/*
 * Builds and owns the defense units of one ship and routes incoming projectiles to them. Load runs
 * as a coroutine after the ship's alterations exist and waits for the BattleShip component. It
 * then creates one child defense object per module count of each simulation defense, in priority
 * order, and queues the objects by weapon class. Lock hands a projectile to the queue for its
 * weapon class, cycling through units until one handles or ignores it, and marks the projectile as
 * hitting when no defense covers that class. ResolveRandomImpactLocation picks an impact dummy on
 * the side of the spline the fleet uses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class BattleShipDefenses : _Behaviour
{
    public BattleShip BattleShip { get; private set; }

    public GameObject GameObject { get; set; }

    /// <summary>
    /// Keyed by weapon class; each queue's order is the order in which Lock tries the units.
    /// </summary>
    private Dictionary<string, Queue<BattleShipDefense>> battleShipDefenses;

    public IEnumerator Load(params object[] parameters)
    {
        this.BattleShip = this.GetComponent<BattleShip>();
        // Polls one frame at a time until the BattleShip component can be found.
        while (null == this.BattleShip)
        {
            yield return null;
            this.BattleShip = this.GetComponent<BattleShip>();
        }

        this.battleShipDefenses = new Dictionary<string, Queue<BattleShipDefense>>();
        this.GameObject = base.gameObject;

        BattleShipDummies dummies = this.BattleShip.BattleShipDummies;
        if (null == dummies)
        {
            Diagnostics.LogWarning("[BattleShipDefenses] Load: no component of class 'BattleShipDummies' was found.");
            yield break;
        }
        // Without weapon dummies no defenses are built, the dictionary stays empty, and Lock then
        // marks every touching projectile as a hit.
        if (null == dummies.Weapons || 0 == dummies.Weapons.Length)
        {
            Diagnostics.LogWarning("[BattleShipDefenses] Load: object has no weapons dummies.");
            yield break;
        }

        Diagnostics.Assert(null != this.BattleShip.BattleFleet);
        Diagnostics.Assert(null != this.BattleShip.BattleFleet.BattleSpline);

        List<BattleShipDummy> dummiesList = new List<BattleShipDummy>();
        foreach (BattleShipDummy dummy in dummies.Weapons)
        {
            Transform dummyTransform = dummy.Transform;
            // Right-sided splines use the alternate dummy transforms; dummies without a transform
            // for the chosen side are logged and skipped.
            if (this.BattleShip.BattleFleet.BattleSpline.IsRightSided)
            {
                dummyTransform = dummy.AltTransform;
            }
            if (null == dummyTransform)
            {
                Diagnostics.LogWarning("[BattleShipDefenses] Load: dummy has no transform.");
                continue;
            }

            dummiesList.Add(dummy);
        }

        // load defenses
        Diagnostics.Assert(false == (null == this.BattleShip.BattleSimulationShip));
        if (0 != this.BattleShip.BattleSimulationShip.DefensesByWeaponClasses.Count)
        {
            List<BattleSimulation_Defense> defenses = new List<BattleSimulation_Defense>();
            foreach (KeyValuePair<StaticString, List<BattleSimulation_Defense>> pair in this.BattleShip.BattleSimulationShip.DefensesByWeaponClasses)
            {
                foreach (BattleSimulation_Defense defense in pair.Value)
                {
                    // Defenses without a weapon class cannot be keyed or mapped to a component
                    // class, so they are logged and skipped.
                    if (string.IsNullOrEmpty(defense.WeaponClass))
                    {
                        Diagnostics.LogError("[BattleShipDefenses] Load: found a defense that has a null or empty weapon class name.");
                        continue;
                    }

                    defenses.Add(defense);
                }
            }
            // The sort order becomes the enqueue order, and so the order in which Lock tries units
            // of the same class.
            defenses.Sort(new BattleSimulation_Defense.CompareByDefenseModulePriority());
            foreach (BattleSimulation_Defense defense in defenses)
            {
                // One unit per module: a module count of 3 puts three child objects in the same
                // queue.
                for (int i = 0; i < defense.ModuleCountProperty.Value; ++i)
                {
                    GameObject battleShipDefenseObj = null;
                    // Uses the defense module's Resources prefab when its path loads, and falls
                    // back to an empty object named after the weapon class.
                    if (null != defense.DefenseModule.Reflection.Prefab && false == string.IsNullOrEmpty(defense.DefenseModule.Reflection.Prefab.Path))
                    {
                        UnityEngine.Object prefab = Resources.Load(defense.DefenseModule.Reflection.Prefab.Path);
                        if (null != prefab)
                        {
                            battleShipDefenseObj = _GameObject.Instantiate(prefab) as GameObject;
                        }
                    }
                    if (null == battleShipDefenseObj)
                    {
                        battleShipDefenseObj = new GameObject("Defense:" + (string)defense.WeaponClass);
                    }
                    BattleShipDefense battleShipDefense = battleShipDefenseObj.GetComponent<BattleShipDefense>();
                    if (null == battleShipDefense)
                    {
                        string className = "BattleShipDefense_" + defense.WeaponClass;
                        // Adds the component by class name "BattleShipDefense_" plus the weapon
                        // class. On failure the object is destroyed and the break skips this
                        // defense's remaining modules, while the loop goes on with the next
                        // defense.
                        battleShipDefense = battleShipDefenseObj.AddComponent(className) as BattleShipDefense;
                        if (null == battleShipDefense)
                        {
                            Diagnostics.LogError("[BattleShipDefenses] Load: failed to instantiate a defense component of class '" + className + "'.");
                            _GameObject.DestroyImmediate(battleShipDefenseObj);
                            break;
                        }
                    }
                    battleShipDefenseObj.transform.parent = this.GameObject.transform;
                    battleShipDefenseObj.transform.localPosition = Vector3.zero;
                    battleShipDefenseObj.transform.localRotation = Quaternion.identity;

                    battleShipDefense.Defense = defense;
                    battleShipDefense.BattleShip = this.BattleShip;

                    Queue<BattleShipDefense> battleShipDefenses = null;
                    // Defenses sharing a weapon class share one queue.
                    if (false == this.battleShipDefenses.TryGetValue(defense.WeaponClass, out battleShipDefenses))
                    {
                        battleShipDefenses = new Queue<BattleShipDefense>();
                        this.battleShipDefenses.Add(defense.WeaponClass, battleShipDefenses);
                    }
                    battleShipDefenses.Enqueue(battleShipDefense);
                }
            }
        }

        // Relies on BattleShip.Load having created the AlterationController before this coroutine
        // runs.
        if (0 != this.battleShipDefenses.Count)
        {
            this.BattleShip.AlterationController.AddAlteration("Alteration_Defenses");
        }
    }

    /// <summary>
    /// Unloads every queued unit and empties the dictionary; Load has to run first, since it
    /// creates the dictionary.
    /// </summary>
    public void Unload()
    {
        this.BattleShip = null;

        foreach (KeyValuePair<string, Queue<BattleShipDefense>> pair in this.battleShipDefenses)
        {
            while (0 < pair.Value.Count)
            {
                BattleShipDefense battleShipDefense = pair.Value.Dequeue();
                battleShipDefense.Unload();
            }
        }

        this.battleShipDefenses.Clear();
    }

    /// <summary>
    /// Ignored while this component is disabled or when the salvo will not touch the ship. Each
    /// unit in the class queue is tried at most once: three units all answering Busy each rotate to
    /// the back, leaving the queue in its original order and the projectile unmarked. A Tracking
    /// unit also moves to the back, so the next projectile is offered to another unit first.
    /// </summary>
    public void Lock(Projectile projectile)
    {
        Diagnostics.Assert(false == (null == projectile));
        Diagnostics.Assert(false == (null == projectile.Thread));
        Diagnostics.Assert(false == (null == projectile.Thread.Salvo));

        if (false == this.enabled)
            return;

        if (false == projectile.Thread.Salvo.WillTouch)
            return;

        StaticString weaponClass = projectile.Thread.Salvo.WeaponModule.Simulation.WeaponClass;
        Queue<BattleShipDefense> battleShipDefenses = null;
        if (this.battleShipDefenses.TryGetValue(weaponClass, out battleShipDefenses))
        {
            int i = battleShipDefenses.Count;
            while (i-- != 0)
            {
                // Iterate through the available defense units.
                BattleShipDefense battleShipDefense = battleShipDefenses.Peek();
                BattleShipDefense.Response response = battleShipDefense.Lock(projectile);

                switch (response)
                {
                    default:
                        battleShipDefenses.Dequeue();
                        battleShipDefenses.Enqueue(battleShipDefense);
                        break; // Locking is busy searching for other enemies.
                    case BattleShipDefense.Response.DealtWith:
                    case BattleShipDefense.Response.Ignore:
                        return; // Locking is ignoring this enemy or has dealt with it.
                    case BattleShipDefense.Response.Tracking:
                        // Swap the defense unit with the last one available in the queue.
                        battleShipDefenses.Dequeue();
                        battleShipDefenses.Enqueue(battleShipDefense);
                        return;
                }
            }
        }
        else
        {
            // No defense exists for this weapon class, so the projectile is flagged as hitting.
            projectile.DoesHit = true;
        }
    }

    /// <summary>
    /// Picks a uniform random impact dummy, since the integer Range excludes its upper bound, on
    /// the side matching the spline; returns null when the ship has no impact dummies.
    /// </summary>
    public Transform ResolveRandomImpactLocation()
    {
        Diagnostics.Assert(null != this.BattleShip);

        BattleShipDummies dummies = this.BattleShip.BattleShipDummies;
        if ((null != dummies) && (null != dummies.Impacts) && (0 != dummies.Impacts.Length))
        {
            int index = UnityEngine.Random.Range(0, dummies.Impacts.Length);
            return (this.BattleShip.BattleFleet.BattleSpline.IsRightSided ? dummies.Impacts[index].AltTransform : dummies.Impacts[index].Transform);
        }

        return null;
    }
}
