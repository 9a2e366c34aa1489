using System;
using System.Collections.Generic;
using System.Xml.Serialization;

/// <summary>
/// Data row for one diplomatic status, loaded from XML. The static names double as lookup keys into
/// the status datatable.
/// </summary>
[Serializable]
[XmlTypeAttribute("DiplomaticStatus")]
[XmlRootAttribute("DiplomaticStatus")]
public class DiplomaticStatusDatatableElement : IDatatableElement
{
	public DiplomaticStatusDatatableElement()
	{
	}

    // Statuses
	public static StaticString Alliance = new StaticString("Alliance");
    public static StaticString Peace = new StaticString("Peace");
    public static StaticString ColdWar = new StaticString("ColdWar");
    public static StaticString War = new StaticString("War");
    public static StaticString Pirate = new StaticString("Pirate");
    /// <summary>
    /// Pirate is treated like War by every attack, invasion and war check below. Eliminated appears
    /// in none of those checks.
    /// </summary>
    public static StaticString Eliminated = new StaticString("Eliminated");

    // Default values
    public static StaticString Default = ColdWar;

	#region I_DatatableElement implementation

    [XmlIgnore]
    public StaticString Name
    { get; set; }

    /// <summary>
    /// This is read from the datatable as an integer count of turns. Nothing in this class uses it.
    /// </summary>
    [XmlAttribute("WaitingPeriod")]
    public int WaitingPeriod
    { get; set; }

    /// <summary>
    /// Name itself is ignored by XML, so it is serialized through this string attribute.
    /// </summary>
    [XmlAttribute("Name")]
    public string XmlSerializableName
    {
        get { return Name; }
        set { Name = value; }
    }

    [XmlElement("Gui")]
    public virtual _GuiDatatableElement _GuiDatatableElement
    {
        get; set;
    }

    #endregion

	/// <summary>
	/// Returns the status with the worst consequences.
	/// </summary>
	/// <param name="status1"></param>
	/// <param name="status2"></param>
	/// <returns></returns>
	public static DiplomaticStatusDatatableElement CompareWorstStatus(StaticString status1, StaticString status2)
	{
		// Initializes costs
        var statusCosts = new Dictionary<StaticString, int>();
        // A lower number means a worse status. Pirate and Eliminated have no entry, so passing
        // either one to this method throws KeyNotFoundException.
        statusCosts.Add(War, 0);
        statusCosts.Add(ColdWar, 1);
        statusCosts.Add(Peace, 2);
        statusCosts.Add(Alliance, 3);

		// Gets costs
        int cost1 = statusCosts[status1];
        int cost2 = statusCosts[status2];

		// Returns status from worst cost
        int worstCost = (cost1 < cost2) ? cost1 : cost2; // The lowest is the worst
        StaticString returnStatus = string.Empty;

		// Iterates for the return status
        foreach (var itemPair in statusCosts)
        {
            if (itemPair.Value == worstCost)
            {
                returnStatus = itemPair.Key;
                break;
            }
        }

        // Returns result
        var gameDatabase = _Datatables.GetDatatable<IDatatable<DiplomaticStatusDatatableElement>>();
        Diagnostics.Assert(gameDatabase != null);
        // The result is the shared datatable row, so callers must not modify it.
        DiplomaticStatusDatatableElement result = gameDatabase.GetValue(returnStatus);
        Diagnostics.Assert(result != null);
        return result;
	}

    /// <summary>
    /// Returns true if the attacker can attack the defender fleet.
    /// </summary>
    /// <param name="attacker"></param>
    /// <param name="defender"></param>
    /// <returns></returns>
    public static bool CanAttackFleet(Empire attacker, Empire defender, StarSystem orbit)
    {
        // Check arguments
        Diagnostics.Assert(null != attacker, "[DiplomaticStatusDatatableElement] CanAttackFleet : invalid null attacker empire.");
        Diagnostics.Assert(null != defender, "[DiplomaticStatusDatatableElement] CanAttackFleet : invalid null defender empire.");

        // An eliminated defender can never be attacked, whatever the status is.
        if (defender.IsEliminated)
        { return false; }

        DiplomaticStatusDatatableElement status = attacker.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(defender);
        if (status == null)
        { return false; }

        // In cold war, a fleet is attackable unless the defender is the most influential empire at
        // this orbit. Orbit is dereferenced only on this path, and it is never asserted.
        if (status.Name == DiplomaticStatusDatatableElement.ColdWar)
        { return orbit.HighestInfluentEmpire != defender; }
        else
        { return status.Name == DiplomaticStatusDatatableElement.War || status.Name == DiplomaticStatusDatatableElement.Pirate; }
    }

    /// <summary>
    /// Returns true if the empire witch owns that status are at war.
    /// During a cold war (and only during that cold war) entities from both empites are not allowed to fight.
    /// </summary>
    /// <param name="status"></param>
    /// <returns></returns>
    public static bool IsAtWar(DiplomaticStatusDatatableElement status)
    {
        // This overload checks only the status name, with no empire or orbit context. So it
        // ignores the cold war influence exception used by CanAttackFleet.
        Diagnostics.Assert(null != status, "[DiplomaticStatusDatatableElement] IsAtWar : invalid null status.");

        return status.Name == DiplomaticStatusDatatableElement.War || status.Name == DiplomaticStatusDatatableElement.Pirate;

    }

    /// <summary>
    /// Returns true if the attacker and the defender are a war.
    /// </summary>
    /// <param name="attacker"></param>
    /// <param name="defender"></param>
    /// <returns></returns>
    public static bool IsAtWar(Empire attacker, Empire defender)
    {
        // Check arguments
        Diagnostics.Assert(null != attacker, "[DiplomaticStatusDatatableElement] IsAtWar : invalid null attacker empire.");
        Diagnostics.Assert(null != defender, "[DiplomaticStatusDatatableElement] IsAtWar : invalid null defender empire.");

        DiplomaticStatusDatatableElement status = attacker.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(defender);
        // Having no status counts as not at war.
        if (status == null)
        { return false; }

        return status.Name == DiplomaticStatusDatatableElement.War || status.Name == DiplomaticStatusDatatableElement.Pirate;
    }


    /// <summary>
    /// Return true if the colonizer can put colony / outpost in a tile of the orbiter empire.
    /// </summary>
    /// <param name="colonizer"></param>
    /// <param name="orbiter"></param>
    /// <returns></returns>
    public static bool CanColonize(Empire colonizer, Empire orbiter)
    {
        // Check arguments
        Diagnostics.Assert(null != colonizer, "[DiplomaticStatusDatatableElement] CanColonize : invalid null colonizer empire.");
        Diagnostics.Assert(null != orbiter, "[DiplomaticStatusDatatableElement] CanColonize : invalid null orbiter empire.");

        DiplomaticStatusDatatableElement status = colonizer.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(orbiter);
        // The null case is the opposite of the attack checks: having no status permits colonizing
        // here, but forbids attacking there.
        if (status == null)
        { return true; }	// There is no status, so let's put colony !!

        // Return true only if: peace / alliance
        return status.Name != DiplomaticStatusDatatableElement.War && status.Name != DiplomaticStatusDatatableElement.Pirate && status.Name != DiplomaticStatusDatatableElement.ColdWar;
    }

    /// <summary>
    /// Returns true if the attacker can invade this star system
    /// </summary>
    /// <param name="attacker"></param>
    /// <param name="orbit"></param>
    /// <returns></returns>
    public static bool CanInvade(Empire attacker, StarSystem orbit)
    {
        Diagnostics.Assert(null != attacker, "[DiplomaticStatusDatatableElement] CanInvade : invalid null attacker empire.");
        Diagnostics.Assert(null != orbit, "[DiplomaticStatusDatatableElement] CanInvade : invalid null orbit.");

        // orbit.Empire is passed as is. If the system has no owner, the outcome depends on
        // GetDiplomaticStatusFor's handling of that value.
        DiplomaticStatusDatatableElement status = attacker.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(orbit.Empire);
        if (status == null)
        { return false; }

        // In cold war, invasion is allowed only while the owner is not the most influential empire
        // in the system.
        return status.Name == DiplomaticStatusDatatableElement.War || status.Name == DiplomaticStatusDatatableElement.Pirate || (status.Name == DiplomaticStatusDatatableElement.ColdWar && orbit.HighestInfluentEmpire != orbit.Empire);
    }

    /// <summary>
    /// Returns true if a fleet from the mover is enough for the guardian's system guard to release that fleet, false if, on the contrary, the guard will intercept it.
    /// 
    /// Relevant only for IsHostilePop system guard because the guard does not protect RestrictionToAccess types of system (based on alliance), and of course
    /// the fleets from the empire that owns that system are always released.
    /// </summary>
    /// <param name="guardian"></param>
    /// <param name="mover"></param>
    /// <returns></returns>
    public static bool CanMoveThroughtGuard(Empire guardian, Empire mover)
    {
        // Having no status blocks passage. Neither argument is null-checked here.
        DiplomaticStatusDatatableElement status = guardian.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(mover);
        if (status == null)
        { return false; }
        return status.Name == DiplomaticStatusDatatableElement.Peace || status.Name == DiplomaticStatusDatatableElement.Alliance;
        // Cold War & War are not enough to release movement through guards
    }
}
