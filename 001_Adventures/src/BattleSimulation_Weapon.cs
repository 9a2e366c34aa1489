/*
 * Models one ship weapon in a battle simulation. Load binds the weapon to a ship module and its
 * owner ship and caches that module's simulation properties. Each turn NeedFire runs down a reload
 * counter and reports when the weapon should shoot. Fire then builds a salvo through a delegate
 * chosen once in the constructor: the expansion formula, which applies target defenses and evasion
 * disorientation to a clamped hit chance, or the base formula. Both fire paths draw from the
 * shared random source and reset the counter. A nested comparer sorts weapons by module priority,
 * highest first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class BattleSimulation_Weapon
{
    //
    // Fields
    //
    #region Delegate
    private delegate BattleSimulation_Salvo FireDelegate(BattleSimulation_Ship target);

    /// <summary>
    /// Bound once in the constructor, so the expansion check is not repeated on each shot;
    /// activating the expansion later does not change an existing weapon.
    /// </summary>
    private FireDelegate FireImpl;
    #endregion

    private ShipModule shipModule = null;
    /// <summary>
    /// Starts at zero, so the first NeedFire call returns true and the weapon fires on its first
    /// turn.
    /// </summary>
    private int fireCoolDown = 0;

    /// <summary>
    /// Shared random source; each shot draws from it in a fixed order, so adding or reordering
    /// draws shifts every later roll taken from the same sequence.
    /// </summary>
    private System.Random battleSimulationRandom;

    //
    // Public Methods
    //
    public BattleSimulation_Weapon(System.Random battleSimulationRandom)
    {
        this.battleSimulationRandom = battleSimulationRandom;
        if (DLC.ExpansionPack.Activated)
            FireImpl = new FireDelegate(Fire_Xp1);
        else
            FireImpl = new FireDelegate(Fire_Vanilla);
    }

    /// <summary>
    /// Fire the weapon launching a salve
    /// </summary>
    public BattleSimulation_Salvo Fire_Xp1(BattleSimulation_Ship target)
    {
        BattleSimulation_Salvo salve = new BattleSimulation_Salvo();

        // get the defenses against the weapon class
        List<BattleSimulation_Defense> defensesForWeapon = null;
        // A target with no entry for this weapon class leaves defensesPoints at zero, so damage is
        // not reduced.
        if (target.DefensesByWeaponClasses.ContainsKey(this.WeaponClass))
        {
            defensesForWeapon = target.DefensesByWeaponClasses[this.WeaponClass];
        }
        float defensesPoints = 0;
        if (null != defensesForWeapon)
        {
            for (int index = 0; index < defensesForWeapon.Count; ++index)
            {
                // Entries without a DefenseProperty are skipped instead of counted as zero.
                if (null != defensesForWeapon[index].DefenseProperty)
                    defensesPoints += defensesForWeapon[index].DefenseProperty.Value;
            }
        }

        salve.NumberPerSalvo = (int)NumberPerSalveProperty.Value;
        salve.InterceptionEvasion = InterceptionEvasionProperty.Value;

        // Uniform roll between min and max, for example min 10, max 20 and a roll of 0.25 give
        // 12.5.
        salve.DamagePerProjectile = DamageMinProperty.Value + ((float)battleSimulationRandom.NextDouble() * (DamageMaxProperty.Value - DamageMinProperty.Value));
        // Scales damage by weakness / (defense + weakness); with defense 30 and hull weakness 70
        // the factor is 0.7, so 12.5 becomes 8.75, and zero defense keeps the full value when
        // weakness is nonzero.
        salve.DamagePerProjectile = salve.DamagePerProjectile * (1 - defensesPoints / (defensesPoints + target.HullWeaknessProperty.Value));

        // The critical multiplier is applied after the defense reduction, so it scales the already
        // reduced damage.
        salve.DoCriticalDamage = (float)battleSimulationRandom.NextDouble() < CriticalChanceProperty.Value;
        if (salve.DoCriticalDamage)
            salve.DamagePerProjectile *= CriticalDamageMultiplierProperty.Value;

        //Compute missing
        float accuracy = AccuracyProperty.Value * (1.0f + (float)target.SuccessfullEvasionsCount * target.EvasionDisorientationProperty.Value) - target.EvadeProperty.Value;
        // Each earlier miss raises accuracy by the disorientation factor before evade is
        // subtracted; with accuracy 0.8, two misses and disorientation 0.1 the value is 0.96, and
        // evade 0.2 leaves 0.76. The clamp keeps every shot between 10% and 90%.
        accuracy = Mathf.Clamp(accuracy, 0.1f, 0.9f);
        salve.WillTouch = ((float)battleSimulationRandom.NextDouble() <= accuracy);
        // Misses raise the target's counter and make later shots against it more accurate; hits
        // leave the counter unchanged.
        target.SuccessfullEvasionsCount = target.SuccessfullEvasionsCount + (salve.WillTouch ? 0 : 1);
        // Fractional turn values are floored, so 2.9 becomes 2.
        salve.TurnBeforeReach = Mathf.FloorToInt(TurnBeforeReachProperty.Value);
        salve.BattleSimulationWeapon = this;

        // Restarts the reload countdown from this weapon's reload turns after each shot.
        fireCoolDown = Mathf.FloorToInt(TurnToReloadProperty.Value);

        return salve;
    }

    //
    // Properties
    //

    public SimulationObjectProperty AccuracyProperty
    {
        get;
        private set;
    }

    /// <summary>
    /// Get/Set the battle simulation ship owner of the weapon.
    /// </summary>
    public BattleSimulation_Ship BattleSimulationShip
    {
        get;
        set;
    }

    public SimulationObjectProperty DamageMaxProperty
    {
        get;
        private set;
    }
    
    public SimulationObjectProperty DamageMinProperty
    {
        get ;
        private set;
    }

    public SimulationObjectProperty CriticalChanceProperty
    {
        get ;
        private set;
    }

    public SimulationObjectProperty CriticalDamageMultiplierProperty
    {
        get;
        private set;
    }

    public int Index
    {
        get;
        set;
    }

    public SimulationObjectProperty InterceptionEvasionProperty
    {
        get ;
        private set;
    }

    public SimulationObjectProperty NumberPerSalveProperty
    {
        get;
        private set;
    }

    public SimulationObjectProperty TurnBeforeReachProperty
    {
        get ;
        private set;
    }

    public SimulationObjectProperty TurnToReloadProperty
    {
        get;
        private set;
    }

    public SimulationObjectProperty ModuleCount
    {
        get;
        private set;
    }

    /// <summary>
    /// Get/Set the weapon module.
    /// </summary>
    /// <value>The weapon module.</value>
    public WeaponModule WeaponModule
    {
        get;
        set;
    }

    public StaticString WeaponClass
    {
        get;
        private set;
    }

    /// <summary>
    /// Must run before NeedFire or Fire, since both read the properties cached here. If the module
    /// is not a WeaponModule, the as-cast yields null and the WeaponClass read below throws.
    /// </summary>
    public void Load( ShipModule shipModule , BattleSimulation_Ship owner)
    {
        this.shipModule = shipModule;
        this.BattleSimulationShip = owner;
        this.WeaponModule = this.shipModule.Module as WeaponModule;

        this.WeaponClass = this.WeaponModule.Simulation.WeaponClass;
        this.AccuracyProperty = this.shipModule.SimulationObject.GetProperty(SimulationObjectProperties.Accuracy);
        this.DamageMinProperty = this.shipModule.SimulationObject.GetProperty(SimulationObjectProperties.DamageMin);
        this.DamageMaxProperty = this.shipModule.SimulationObject.GetProperty(SimulationObjectProperties.DamageMax);
        this.CriticalChanceProperty = this.shipModule.SimulationObject.GetProperty(SimulationObjectProperties.CriticChance);
        this.CriticalDamageMultiplierProperty = this.shipModule.SimulationObject.GetProperty(SimulationObjectProperties.CriticMultiplier);
        this.InterceptionEvasionProperty = this.shipModule.SimulationObject.GetProperty(SimulationObjectProperties.InterceptionEvasion);
        this.NumberPerSalveProperty = this.shipModule.SimulationObject.GetProperty(SimulationObjectProperties.NumberPerSalve);
        this.TurnBeforeReachProperty = this.shipModule.SimulationObject.GetProperty(SimulationObjectProperties.TurnBeforeReach);
        this.TurnToReloadProperty = this.shipModule.SimulationObject.GetProperty(SimulationObjectProperties.TurnToReload);
        this.ModuleCount = this.shipModule.SimulationObject.GetProperty(SimulationObjectProperties.EffectiveCount);

        // The checks run only after every lookup, so one missing property does not stop the others
        // from being fetched.
        Diagnostics.Assert(null != this.AccuracyProperty , "[BattleSimulation_Weapon] Load : Invalid null AccuracyProperty.");
        Diagnostics.Assert(null != this.DamageMinProperty , "[BattleSimulation_Weapon] Load : Invalid null DamageMinProperty.");
        Diagnostics.Assert(null != this.DamageMaxProperty , "[BattleSimulation_Weapon] Load : Invalid null DamageMaxProperty.");
        Diagnostics.Assert(null != this.CriticalChanceProperty , "[BattleSimulation_Weapon] Load : Invalid null CriticalChanceProperty.");
        Diagnostics.Assert(null != this.CriticalDamageMultiplierProperty , "[BattleSimulation_Weapon] Load : Invalid null CriticalDamageMultiplierProperty.");
        Diagnostics.Assert(null != this.InterceptionEvasionProperty , "[BattleSimulation_Weapon] Load : Invalid null InterceptionEvasionProperty.");
        Diagnostics.Assert(null != this.NumberPerSalveProperty , "[BattleSimulation_Weapon] Load : Invalid null NumberPerSalveProperty.");
        Diagnostics.Assert(null != this.TurnBeforeReachProperty , "[BattleSimulation_Weapon] Load : Invalid null TurnBeforeReachProperty.");
        Diagnostics.Assert(null != this.TurnToReloadProperty , "[BattleSimulation_Weapon] Load : Invalid null TurnToReloadProperty.");
        Diagnostics.Assert(null != this.ModuleCount , "[BattleSimulation_Weapon] Load : Invalid null ModuleCount.");
    }

    /// <summary>
    /// Clears the references taken by Load; fireCoolDown and WeaponClass keep their values, and
    /// Load must run again before the weapon is used.
    /// </summary>
    public void Unload()
    {
        this.shipModule = null;
        this.BattleSimulationShip = null;
        this.AccuracyProperty = null;
        this.CriticalChanceProperty = null;
        this.CriticalDamageMultiplierProperty = null;
        this.DamageMaxProperty = null;
        this.DamageMinProperty = null;
        this.InterceptionEvasionProperty = null;
        this.ModuleCount = null;
        this.NumberPerSalveProperty = null;
        this.TurnBeforeReachProperty = null;
        this.TurnToReloadProperty = null;
        this.WeaponModule = null;
    }

    /// <summary>
    /// Check if the weapon can fire. Decrease cool count down if necessary.
    /// </summary>
    public bool NeedFire()
    {
        // Reload
        if (this.fireCoolDown <= 0)
        {
            // The counter reloads to the floored reload turns. With a reload of 2.7 the calls
            // return true, false, false, true, so the weapon fires on every third turn.
            this.fireCoolDown = Mathf.FloorToInt(this.TurnToReloadProperty.Value);
            return true;
        }
        else
        {
            this.fireCoolDown--;
            return false;
        }
    }

    public BattleSimulation_Salvo Fire(BattleSimulation_Ship target)
    {
        // Dispatches to the expansion or base formula chosen in the constructor.
        return FireImpl(target);
    }

    /// <summary>
    /// Fire the weapon launching a salve
    /// </summary>
    public BattleSimulation_Salvo Fire_Vanilla(BattleSimulation_Ship target)
    {
        // Base formula: target defenses, evasion disorientation and the accuracy clamp are not
        // applied, and the target's evasion counter is not updated.
        BattleSimulation_Salvo salve = new BattleSimulation_Salvo();
        salve.NumberPerSalvo = (int)this.NumberPerSalveProperty.Value;
        salve.InterceptionEvasion = this.InterceptionEvasionProperty.Value;
        salve.DamagePerProjectile = this.DamageMinProperty.Value + ((float)this.battleSimulationRandom.NextDouble() * (this.DamageMaxProperty.Value - this.DamageMinProperty.Value));
        salve.DoCriticalDamage = ((float)this.battleSimulationRandom.NextDouble() < this.CriticalChanceProperty.Value);
        if (salve.DoCriticalDamage)
        {
            salve.DamagePerProjectile *= this.CriticalDamageMultiplierProperty.Value;
        }

        // Raw accuracy is compared with a roll in [0, 1), so a value of 1 or more always hits and
        // a value of 0 or less never does.
        salve.WillTouch = ((float)this.battleSimulationRandom.NextDouble() < this.AccuracyProperty.Value);

        salve.TurnBeforeReach = Mathf.FloorToInt(this.TurnBeforeReachProperty.Value);
        salve.BattleSimulationWeapon = this;

        this.fireCoolDown = Mathf.FloorToInt(this.TurnToReloadProperty.Value);

        return salve;
    }

    //
    // Nested Types
    //
    internal class CompareByWeaponModulePriority : IComparer<BattleSimulation_Weapon>
    {
        //
        // Public Methods
        //
        public CompareByWeaponModulePriority()
        {
        }

        /// <summary>
        /// Subtracting left from right sorts higher priority first; for example, priorities 5 and 3
        /// give -2, so the priority 5 weapon comes first.
        /// </summary>
        public int Compare(BattleSimulation_Weapon left, BattleSimulation_Weapon right)
        {
            return (right.WeaponModule.Reflection.Priority - left.WeaponModule.Reflection.Priority);
        }
    }
}
