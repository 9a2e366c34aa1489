/*
 * Keeps one Attitude record and one last-encounter turn for every empire in the galaxy, from the
 * point of view of the owning AI empire, with both arrays indexed by Empire.Index. Bind hooks
 * handlers to diplomatic, exploration, battle, ownership and invasion events. Those handlers
 * record encounter turns and push or remove attitude modifiers through PushModifier and
 * RemoveModifier, which forward to the Attitude kept for the other empire. EndTurnUpdate
 * recomputes the periodic modifiers and then lets each Attitude update itself, while Process asks
 * each Attitude for warning mail. ReadXml and WriteXml persist both arrays, which the constructor
 * must have sized first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using UnityEngine;


/// <summary>
/// AI layer that turns game events and per-turn measurements into attitude modifiers held per other
/// empire; every public accessor indexes its arrays by other.Index, so the index must lie within
/// the galaxy's empire array.
/// </summary>
public class AILayer_Attitude : AILayer
{
	#region Fields
	
	/// <summary>
	/// Turn of the latest aggression or first contact with each empire, by Empire.Index; 0 until
	/// one is recorded. AggresionResolved and the first diplomatic status write it, and
	/// UpdatePeacefulModifiers reads it.
	/// </summary>
	private int[] lastEncounterByEmpire;
	/// <summary>
	/// One Attitude per galaxy empire, including a slot at this empire's own index, because
	/// InitDiplomaticAttitudes fills every index; most accessors assert that the other empire is
	/// not this one.
	/// </summary>
	private Attitude[] attitudeBetweenEmpires;
	
	/// <summary>
	/// Number of turns without an encounter before the Peaceful modifier is pushed; the AIContext
	/// key of the same name can override it.
	/// </summary>
	private int nonAgressionDelayForPeaceful = 10;
	/// <summary>
	/// Share of border attack score held by other empires above which living-space tension turns
	/// positive; with 0.6, a 70 percent share gives a distance of 0.1.
	/// </summary>
	private float tensionTreshold = 0.6f;
	/// <summary>
	/// Added to both military powers before they are divided, which damps the ratio for small
	/// armies and keeps the divisor from being zero while it stays positive; own 0 against target 0
	/// gives 200/200 = 1.
	/// </summary>
	private float militaryPowerTreshold = 200;

	#endregion
	
	#region Constructor
	
	/// <summary>
	/// The arrays are sized from the galaxy's empire list at construction, so they must exist
	/// before Bind, ReadXml or any accessor runs.
	/// </summary>
	public AILayer_Attitude(AI_Empire parent)
		: base(parent)
	{
		InitDiplomaticAttitudes();
	}
	
	#endregion
	
	#region Methods
	
	/// <summary>
	/// Overrides the defaults from Parent.AIContext when a key is present; the entries are unboxed
	/// as float, so a value boxed as int or double would throw InvalidCastException.
	/// </summary>
	public override void RefreshRegistryValues()
	{
		base.RefreshRegistryValues();
		
		if(Parent.AIContext.ContainsKey("NonAgressionDelayForPeaceful"))
		{
			// Rounded to whole turns, so a stored 10.4 becomes 10 and 10.6 becomes 11.
			nonAgressionDelayForPeaceful = Mathf.RoundToInt((float)Parent.AIContext["NonAgressionDelayForPeaceful"]);
		}
		
		if (Parent.AIContext.ContainsKey("TensionTreshold"))
        {
			tensionTreshold = (float)Parent.AIContext["TensionTreshold"];
        }
		
		if (Parent.AIContext.ContainsKey("MilitaryPowerTreshold"))
        {
			militaryPowerTreshold = (float)Parent.AIContext["MilitaryPowerTreshold"];
        }
	}
	
	/// <summary>
	/// Subscribes seven handlers; Unbind must remove exactly the same set, or events keep reaching
	/// this layer after it is unbound.
	/// </summary>
	public override void Bind()
	{
		base.Bind();

		Diagnostics.Assert(null != Empire);
		// Fires for changes in this empire's own relations and carries the old and new status,
		// which the handler uses to detect first contact and new wars.
		Empire.DepartmentOfForeignAffairs.DiplomaticStatusChanged += new DepartmentOfForeignAffairs.DiplomaticStatusChangedEventHandler(DepartmentOfForeignAffairs_DiplomaticStatusChanged);
		Empire.DepartmentOfTheInterior.SystemExplored += new DepartmentOfTheInterior.SystemExplorationEventHandler(StarSystemExplored);
		Empire.Galaxy.BattleReportReceived += new Galaxy.EncounterResolvedEventHandler(Galaxy_BattleReportReceived);
		Empire.Galaxy.StarSystemOwnerChanged += new Galaxy.StarSystemOwnerChangeEventHandler(Galaxy_StarSystemOwnerChanged);
		
		// Fires for a status change between any pair of empires, so alliance and common-friend or
		// common-enemy modifiers are rebuilt even when this empire is not one of the pair.
		Empire.Galaxy.DiplomaticStatusChanged += new Galaxy.DiplomaticStatusChangeEventHandler(Galaxy_DiplomaticStatusChanged);
		
		Empire.Galaxy.InvasionStarted += new Galaxy.InvasionStartedEventHandler(Galaxy_InvasionStarted);
		Empire.Galaxy.InvasionEnded += new Galaxy.InvasionEndedEventHandler(Galaxy_InvasionEnded);

    }

    /// <summary>
    /// Removing freshly built delegates works because delegate equality compares the target object
    /// and the method, not the instance.
    /// </summary>
    public override void Unbind()
    {
        base.Unbind();

		Diagnostics.Assert(null != Empire);
		Empire.DepartmentOfForeignAffairs.DiplomaticStatusChanged -= new DepartmentOfForeignAffairs.DiplomaticStatusChangedEventHandler(DepartmentOfForeignAffairs_DiplomaticStatusChanged);
		Empire.DepartmentOfTheInterior.SystemExplored -= new DepartmentOfTheInterior.SystemExplorationEventHandler(StarSystemExplored);
		Empire.Galaxy.BattleReportReceived -= new Galaxy.EncounterResolvedEventHandler(Galaxy_BattleReportReceived);
		Empire.Galaxy.StarSystemOwnerChanged -= new Galaxy.StarSystemOwnerChangeEventHandler(Galaxy_StarSystemOwnerChanged);
		Empire.Galaxy.DiplomaticStatusChanged -= new Galaxy.DiplomaticStatusChangeEventHandler(Galaxy_DiplomaticStatusChanged);
		Empire.Galaxy.InvasionStarted -= new Galaxy.InvasionStartedEventHandler(Galaxy_InvasionStarted);
		Empire.Galaxy.InvasionEnded -= new Galaxy.InvasionEndedEventHandler(Galaxy_InvasionEnded);
    }
	
	/// <summary>
	/// No per-process setup is needed; the coroutine yields once and finishes.
	/// </summary>
	public override IEnumerator BeginProcess()
	{
		yield return null;
	}
	
	// Main AI method
	public override IEnumerator Process()
	{
		// Check for warning
		for(int i = 0; i < attitudeBetweenEmpires.Length ; i++)
		{
			// Each slot is asked, including the one for this empire's own index, since the loop
			// runs over the whole array.
			attitudeBetweenEmpires[i].SendAttitudeWarningMail();
		}
		
		yield return null;
	}
	
	public override IEnumerator EndProcess()
	{
		yield return null;
	}
	
	/// <summary>
	/// Called once per end of turn. All modifier trends are recomputed first, and each Attitude's
	/// own EndTurnUpdate runs last, so it sees the trends set this turn.
	/// </summary>
	public void EndTurnUpdate()
	{
		UpdatePeacefulModifiers();
		UpdateLivingSpaceTensionsModifiers();
		UpdateScoreTensionsModifiers();
		UpdateMilitaryPowerTensionsModifiers();
		UpdateTenseFrontiers();
		
		// The military balance and connection-space updates run only when the owning AI is an
		// AI_Master whose Amas is non-null; other AIs keep whatever those modifiers last held.
		AI_Master masterAI = Empire.AI as AI_Master;
		if (masterAI != null && masterAI.Amas != null)
		{
			UpdateMilitaryBalanceModifiers();
			UpdateConnectionSpaceTensionsModifiers();
		}

		for (int i = 0; i < attitudeBetweenEmpires.Length; i++)
		{
			attitudeBetweenEmpires[i].EndTurnUpdate();
		}
	}
	
	/// <summary>
	/// Returns 0 when no encounter or first contact has been recorded for that empire; unlike its
	/// neighbours it asserts nothing about self.
	/// </summary>
	public int GetLastEncounterTurnByEmpire(Empire other)
	{
		return lastEncounterByEmpire[other.Index];
	}
	
	public float GetEmpireAttitudeScore(Empire other)
	{
		Diagnostics.Assert(other != Empire);

		return attitudeBetweenEmpires[other.Index].GetEmpireAttitudeScore();
    }

    public float GetEmpireAttitudeTrend(Empire other)
    {
        Diagnostics.Assert(other != Empire);
        return attitudeBetweenEmpires[other.Index].GetEmpireAttitudeTrend();
    }

    public float GetEmpireAttitudeRealTrend(Empire other)
    {
        Diagnostics.Assert(other != Empire);
        return attitudeBetweenEmpires[other.Index].GetEmpireAttitudeRealTrend();
    }

    /// <summary>
    /// Unlike the asserting accessors, asking about this empire itself logs an error and returns
    /// null, and GetConnectionSpaceTenseWithEmpire relies on that null.
    /// </summary>
    public Attitude GetEmpireAttitude(Empire other)
    {
        if (other == Empire)
        {
            Diagnostics.LogError("[AILayer_Attitude] GetEmpireAttitude : You can't ask the attitude towards yourself");
            return null;
        }
        return attitudeBetweenEmpires[other.Index];
    }

    public float GetScoreModifiersByType(Empire other, StaticString type)
    {
        Diagnostics.Assert(other != Empire);
        return attitudeBetweenEmpires[other.Index].GetScoreModifiersByType(type);

    }

    /// <summary>
    /// No self check here; index -1 is the default passed through to the Attitude.
    /// </summary>
    public bool IsModifierActive(Empire other, StaticString type, int index = -1)
    {
        return attitudeBetweenEmpires[other.Index].IsModifierActive(type, index);
    }

    public AttitudeDatatableElement GetAttitudeTowards(Empire other)
    {
        Diagnostics.Assert(other != Empire);

        return attitudeBetweenEmpires[other.Index].GetAttitude();
    }

    /// <summary>
    /// Returns the pushed modifier, or null when single is true and a modifier of that type and
    /// index is already active. A War push first clears the whole Attitude, and a CeaseFire push
    /// clears it only under an AI_Master with Amas. With single set, pushing Peaceful twice adds
    /// one modifier and the second call returns null.
    /// </summary>
    public AttitudeModifier PushModifier(Empire empire, StaticString type, bool single = false, int index = -1, float startValue = 0)
    {
        Diagnostics.Assert(empire != Empire);

		AI_Master masterAI = Empire.AI as AI_Master;
		if (masterAI != null && masterAI.Amas != null && type == AttitudeModifierDatatableElement.CeaseFire)
		{
			attitudeBetweenEmpires[empire.Index].Clear();
		}

		if (type == AttitudeModifierDatatableElement.War)
		{
			attitudeBetweenEmpires[empire.Index].Clear();
		}        

        AttitudeModifier modifier = null;
		// Equivalent to !single || !active: a non-single push always adds, while a single push
		// adds only when none is active.
		if (!single || (single && !attitudeBetweenEmpires[empire.Index].IsModifierActive(type, index)))
		{
            modifier = attitudeBetweenEmpires[empire.Index].PushModifier(type, index, startValue);
		}
		return modifier;
	}

    public AttitudeModifier GetModifier(Empire empire, StaticString modifierType, int index)
    {
        Diagnostics.Assert(empire != Empire);
        return attitudeBetweenEmpires[empire.Index].GetModifier(modifierType, index);
    }

    public void RemoveModifier(Empire empire, AttitudeModifier modifier)
    {
        Diagnostics.Assert(empire != Empire);
        attitudeBetweenEmpires[empire.Index].RemoveModifier(modifier);
    }

    public void RemoveModifier(Empire empire, StaticString modifierType, int index)
    {
        Diagnostics.Assert(empire != Empire);
        attitudeBetweenEmpires[empire.Index].RemoveModifier(modifierType, index);
    }

    public void RemoveModifiersByType(Empire empire, StaticString modifierType)
    {
        Diagnostics.Assert(empire != Empire);
        attitudeBetweenEmpires[empire.Index].RemoveModifieByType(modifierType);
    }

    /// <summary>
    /// Scans the attitude toward target for the first modifier whose Type equals the
    /// connection-space string and returns its Value. It returns 0 when none is found, and also for
    /// this empire itself, since GetEmpireAttitude then yields null.
    /// </summary>
    public float GetConnectionSpaceTenseWithEmpire(Empire target)
    {
        Attitude targetAttitude = GetEmpireAttitude(target);
        if (targetAttitude != null)
        {
            ReadOnlyCollection<AttitudeModifier> modifiers = targetAttitude.Modifiers;
            for (int i = 0; i < modifiers.Count; i++)
            {
                AttitudeModifier modifier = modifiers[i];
				if (modifier.Type == (StaticString)"DiplomaticAttitudeModifierConnectionSpaceTense")
                {
                    return modifier.Value;
                }
            }
        }
        return 0;
    }
	#endregion

	#region IXmlSerializable interface
	
	/// <summary>
	/// Expects the reader on the first child element and walks sibling elements until a non-element
	/// node, skipping unknown names. LastEncounter entries must carry integer Index and Turn
	/// attributes; a missing attribute makes int.Parse throw, and Index must fit the array.
	/// Attitude entries are handed to the matching Attitude.
	/// </summary>
	public override void ReadXml(XmlReader reader)
	{
		IGameService gameService = Services.GetService<IGameService>();
		Diagnostics.Assert(null != gameService);
		// MoveToContent at the end of each pass skips whitespace, so this test sees the next
		// sibling or the closing tag.
		while (reader.NodeType == XmlNodeType.Element)
		{
			switch (reader.Name)
			{
			case "LastEncounters":
				reader.ReadStartElement("LastEncounters");
				reader.MoveToContent();
				while (reader.NodeType == XmlNodeType.Element)
				{
					switch (reader.Name)
					{
					case "LastEncounter":
                        // Index is the empire slot written by WriteXml, so saved data only lines
                        // up if the galaxy has the same empire order and count.
                        int index = int.Parse(reader.GetAttribute("Index"));
						lastEncounterByEmpire[index] = int.Parse(reader.GetAttribute("Turn"));

						break;
					}
					// Skip runs after every child, known or not, moving past the LastEncounter
					// element, whose data sits only in attributes.
					reader.Skip();
				}
				reader.ReadEndElement();
				break;
			case "Attitudes":
				reader.ReadStartElement("Attitudes");
				reader.MoveToContent();
				while (reader.NodeType == XmlNodeType.Element)
				{
					switch (reader.Name)
					{
					case "Attitude":
                        int index = int.Parse(reader.GetAttribute("OtherEmpireIndex"));
						Diagnostics.Assert(index < attitudeBetweenEmpires.Length);
						Diagnostics.Assert(null != attitudeBetweenEmpires[index]);
						// No Skip follows, so Attitude.ReadXml has to consume its own element for
						// this loop to advance.
						attitudeBetweenEmpires[index].ReadXml(reader);
						break;
					default:
						reader.Skip();
						break;
					}
				}
                reader.ReadEndElement();
				break;
			default:
				reader.Skip();
				break;
			}
			reader.MoveToContent();
		}
	}
	
	/// <summary>
	/// Writes base data, then one LastEncounter per slot including this empire's own, then every
	/// Attitude. The layout matches what ReadXml expects.
	/// </summary>
	public override void WriteXml(XmlWriter writer)
	{
		base.WriteXml(writer);
		
		writer.WriteStartElement("LastEncounters");
		
		for (int i = 0; i < lastEncounterByEmpire.Length; i++)
		{
			writer.WriteStartElement("LastEncounter");
			
			writer.WriteAttributeString("Index", i.ToString());
			writer.WriteAttributeString("Turn", lastEncounterByEmpire[i].ToString());
			
			writer.WriteEndElement();
		}
		writer.WriteEndElement();

		writer.WriteStartElement("Attitudes");
		// Bounded by lastEncounterByEmpire.Length, which equals the attitude array length because
		// InitDiplomaticAttitudes sizes both from the same empire list.
		for (int i = 0; i < lastEncounterByEmpire.Length; i++)
		{
			attitudeBetweenEmpires[i].WriteOuterXml(writer);
		}
		writer.WriteEndElement();
	}

	#endregion
	#region Private methods
    /// <summary>
    /// Tries to remove one modifier instance from every other empire's Attitude, skipping this
    /// empire's own slot.
    /// </summary>
    private void RemoveModifierForAllEmpire(AttitudeModifier modifier)
    {
        for (int i = 0; i < attitudeBetweenEmpires.Length; i++)
        {
            if (i == Empire.Index)
            {
                continue;
            }

            attitudeBetweenEmpires[i].TryRemoveModifier(modifier);
        }
    }

	/// <summary>
	/// Needs the game service and galaxy to exist at construction time. Creates an Attitude toward
	/// every empire, this one included, and starts every encounter turn at 0.
	/// </summary>
	private void InitDiplomaticAttitudes()
	{
		IGameService gameService = Services.GetService<IGameService>();
		Diagnostics.Assert(null != gameService);

		Empire[] empires = gameService.Game.Galaxy.Empires;
		attitudeBetweenEmpires = new Attitude[empires.Length];
        lastEncounterByEmpire = new int[empires.Length];

        for (int i = 0; i < empires.Length; i++)
		{
            attitudeBetweenEmpires[i] = new Attitude(Empire, empires[i]);
            lastEncounterByEmpire[i] = 0;
		}
	}

	/// <summary>
	/// Ignores fights between two other empires. Otherwise it stamps the current turn for the
	/// opponent and re-evaluates Peaceful at once. With a delay of 10 on turn 30, the gap becomes
	/// 30 - 30 = 0, below 10, so Peaceful is removed immediately instead of at end of turn.
	/// </summary>
	private void AggresionResolved(Empire empire1, Empire empire2)
	{
		if (Empire != empire1 && Empire != empire2)
        {
            return;
        }
        IGameService gameService = Services.GetService<IGameService>();
        Diagnostics.Assert(null != gameService);
        Empire otherEmpire = Empire == empire1 ? empire2 : empire1;
        lastEncounterByEmpire[otherEmpire.Index] = gameService.GameInfo.Turn;
        UpdatePeacefulModifiers();
	}

    private void DepartmentOfForeignAffairs_DiplomaticStatusChanged(object sender, DepartmentOfForeignAffairs.DiplomaticStatusChangedEventArgs e)
    {
        // A null old status is the first status ever set with that empire, so first contact counts
        // as an encounter and delays Peaceful.
        if (e.OldStatus == null)
        {
            IGameService gameService = Services.GetService<IGameService>();
            Diagnostics.Assert(null != gameService);
            lastEncounterByEmpire[e.OtherEmpire.Index] = gameService.GameInfo.Turn;
        }

        // StaticString.Empty stands in for a missing status, so the comparisons below need no null
        // checks.
        StaticString newStatusName = e.NewStatus != null ? e.NewStatus.Name : StaticString.Empty;
        StaticString oldStatusName = e.OldStatus != null ? e.OldStatus.Name : StaticString.Empty;

        // Only a transition into War pushes the modifier, and through PushModifier that push also
        // clears the existing attitude; staying at war does nothing.
        if (newStatusName == DiplomaticStatusDatatableElement.War && oldStatusName != DiplomaticStatusDatatableElement.War)
        {
            PushModifier(e.OtherEmpire, AttitudeModifierDatatableElement.War);
        }
        // Becoming Pirate to this empire is treated like a declaration of war and pushes the same
        // War modifier.
        if (newStatusName == DiplomaticStatusDatatableElement.Pirate && oldStatusName != DiplomaticStatusDatatableElement.Pirate)
        {
            PushModifier(e.OtherEmpire, AttitudeModifierDatatableElement.War);
        }

        if (ControlBanner.Instance != null)
        {
            ControlBanner.Instance.Refresh();
        }
    }

    /// <summary>
    /// Exploring can reveal the far end of a warp or wormhole, which changes which links count as
    /// tense frontiers.
    /// </summary>
    private void StarSystemExplored(object sender, DepartmentOfTheInterior.SystemExploredEventArgs e)
    {
        UpdateTenseFrontiers();
    }

    /// <summary>
    /// Ownership changes move frontiers and neighbour owners, so both the frontier and
    /// neighbourhood modifiers are rebuilt.
    /// </summary>
    private void Galaxy_StarSystemOwnerChanged(object sender, System.ComponentModel.CollectionChangeAction action, StarSystem system)
    {
        UpdateTenseFrontiers();
        UpdateSecuringNeighbourhood();
    }

    private void Galaxy_DiplomaticStatusChanged(object sender, Empire empire, Empire otherEmpire, DiplomaticStatusDatatableElement oldStatus, DiplomaticStatusDatatableElement newStatus)
    {
        UpdateTenseFrontiers();
        UpdateAllianceModifiers();
        UpdateCommonRelationshipLink();
        UpdateSecuringNeighbourhood();
    }

	/// <summary>
	/// Treats a battle as aggression unless the first two empires have no status or are in ColdWar,
	/// and the fight is not in a system owned by the second empire or one of its allies. For
	/// example, with no status and a battle at the second empire's own system, the fight still
	/// counts. AggresionResolved then ignores it unless this empire took part.
	/// </summary>
	private void Galaxy_BattleReportReceived(object sender, BattleReport report)
	{
		Empire firstEmpire = report.EmpireInfos[0].Empire;
		Empire secondEmpire = report.EmpireInfos[1].Empire;

        // The battle location is the orbit of the first fleet of the first empire, so that empire
        // must report at least one fleet.
        Diagnostics.Assert(report.EmpireInfos[0].FleetInfos.Length > 0);
		StarSystem placeToCheck = report.EmpireInfos[0].FleetInfos[0].Fleet.Orbit;

        DiplomaticStatusDatatableElement diplomaticStatus = firstEmpire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(secondEmpire);

        bool aggresiveToNeutral = false;
        if (placeToCheck.Empire != null)
        {
            if (placeToCheck.Empire == secondEmpire)
            {
                aggresiveToNeutral = true;
            }
            else
            {
                DiplomaticStatusDatatableElement secondWithTarget = secondEmpire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(placeToCheck.Empire);
                if (secondWithTarget != null && DiplomaticStatusDatatableElement.Alliance == secondWithTarget.Name)
                {
                    aggresiveToNeutral = true;
                }
            }
        }

        if (diplomaticStatus == null || DiplomaticStatusDatatableElement.ColdWar == diplomaticStatus.Name)
        {
            if (!aggresiveToNeutral)
            {
                return;
            }
        }

		AggresionResolved(report.EmpireInfos[0].Empire, report.EmpireInfos[1].Empire);
	}

	/// <summary>
	/// The start of an invasion counts as an encounter between the owner and the invader.
	/// </summary>
	private void Galaxy_InvasionStarted(Empire currentOwner, Empire invader, StarSystem starSystem)
    {
        AggresionResolved(currentOwner, invader);
    }

    /// <summary>
    /// Only when this empire loses a system it rightfully owns does the new owner receive
    /// OwningLegitimateTerritory, indexed by system. Removing first means a repeated loss of the
    /// same system leaves a single fresh modifier instead of two.
    /// </summary>
    private void Galaxy_InvasionEnded(Empire oldOwner, Empire newOwner, StarSystem system)
    {
        if (oldOwner == Empire && system.RightfulOwner == Empire)
        {
            RemoveModifier(newOwner, AttitudeModifierDatatableElement.OwningLegitimateTerritory, system.Index);
            PushModifier(newOwner, AttitudeModifierDatatableElement.OwningLegitimateTerritory, single: false, index: system.Index);
        }
    }

    /// <summary>
    /// Warps and wormholes are checked separately; their modifier types differ by link type.
    /// </summary>
    private void UpdateTenseFrontiers()
    {
        UpdateTenseFrontiersWithLinks(Empire.Galaxy.Warps);
        UpdateTenseFrontiersWithLinks(Empire.Galaxy.Wormholes);
    }

    /// <summary>
    /// For each link with one end owned by this empire, the far end's owner becomes the target if
    /// any alliance member has explored that end. The link's tense-frontier modifier is removed
    /// from every other empire except the target, then pushed on the target unless they are allied
    /// or have no status. When neither end is ours, the target stays null and the modifier is
    /// removed from everyone.
    /// </summary>
    private void UpdateTenseFrontiersWithLinks(Link[] links)
    {
        Empire[] empires = Empire.Galaxy.Empires;
        for (int i = 0; i < links.Length; i++)
        {
            Link currentLink = links[i];

            Empire targetEmpire = null;
            if (currentLink.StarSystems[0].Empire == Empire)
            {
                // The far end counts only if any empire in this empire's alliance bits has
                // explored it; otherwise the link is skipped and its existing modifiers are left
                // unchanged.
                if (!currentLink.StarSystems[1].ExplorationBits.AnyOn((BitField.Flag)Empire.AllianceBits.Bits))
                    continue;

                targetEmpire = currentLink.StarSystems[1].Empire;
            }
            else if (currentLink.StarSystems[1].Empire == Empire)
            {
                if (!currentLink.StarSystems[0].ExplorationBits.AnyOn((BitField.Flag)Empire.AllianceBits.Bits))
                    continue;

                targetEmpire = currentLink.StarSystems[0].Empire;
            }

            // Skips links whose two ends are both ours, since the target then equals this empire.
            if (Empire == targetEmpire)
                continue;

            // Built from the link's runtime type through Type.ToString, which includes any
            // namespace, so warps and wormholes yield distinct modifier types.
            string type = "DiplomaticAttitudeModifier" + currentLink.GetType() + "TenseFrontiers";

            for (int j = 0; j < empires.Length; j++)
            {
                if (Empire == empires[j])
                    continue;

                if (targetEmpire == empires[j])
                    continue;

                // Clears this link's entry, indexed by link, from empires that no longer own its
                // far end.
                RemoveModifier(empires[j], type, currentLink.Index);
            }

            if (targetEmpire != null)
            {
                DiplomaticStatusDatatableElement diplomaticStatus = Empire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(targetEmpire);
                // A null status means no contact, so no modifier is pushed; allies never get a new
                // one.
                if (diplomaticStatus != null && diplomaticStatus.Name != DiplomaticStatusDatatableElement.Alliance)
                {
                    PushModifier(targetEmpire, type, single: true, index: currentLink.Index);
                }
            }
        }
    }

	/// <summary>
	/// Each other empire whose alliance bits differ from its own single bit is in an alliance. If
	/// that bit is in our alliance bits, it is our ally and gets Alliance in place of
	/// AnotherAlliance; otherwise it gets AnotherAlliance in place of Alliance. An empire standing
	/// alone only loses AnotherAlliance.
	/// </summary>
	private void UpdateAllianceModifiers()
	{
		foreach (Empire empire in Empire.Galaxy.Empires)
		{
			if (empire == Empire)
				continue;

			if (empire.AllianceBits.Bits != empire.Bit)
			{
				if (Empire.AllianceBits.AnyOn((BitField.Flag)empire.Bit))
				{
					PushModifier(empire, AttitudeModifierDatatableElement.Alliance, single: true);
					RemoveModifiersByType(empire, AttitudeModifierDatatableElement.AnotherAlliance);
				}
				else
				{
					PushModifier(empire, AttitudeModifierDatatableElement.AnotherAlliance, single: true);
					RemoveModifiersByType(empire, AttitudeModifierDatatableElement.Alliance);
				}
			}
			else
            {
				RemoveModifiersByType(empire, AttitudeModifierDatatableElement.AnotherAlliance);
			}
		}
	}

	/// <summary>
	/// For each target we have a non-ColdWar status with, every third empire with a status toward
	/// that target is compared. A third party that also is at War with it gets CommonEnemy, and one
	/// that also has Peace or Alliance gets CommonFriends, each indexed by the target so each
	/// shared target counts once. Every push or removal is mirrored in the third party's attitude
	/// layer when it is an AI_Empire.
	/// </summary>
	private void UpdateCommonRelationshipLink()
    {
        Empire[] empires = Empire.Galaxy.Empires;

        for (int i = 0; i < empires.Length; i++)
        {
            Empire targetEmpire = empires[i];

            if (Empire == targetEmpire)
                continue;

            DiplomaticStatusDatatableElement firstDiplomaticStatus = Empire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(targetEmpire);
            
            if (firstDiplomaticStatus == null)
                continue;

            if (DiplomaticStatusDatatableElement.ColdWar == firstDiplomaticStatus.Name)
                continue;

            for (int j = 0; j < empires.Length; j++)
            {
                Empire otherEmpire = empires[j];

                if (Empire == otherEmpire || targetEmpire == otherEmpire)
                    continue;

                // Third parties that have never had a status with the target are skipped.
                if (!otherEmpire.DepartmentOfForeignAffairs.StatusBetweenEmpires.ContainsKey(targetEmpire))
                    continue;

                DiplomaticStatusDatatableElement otherDiplomaticStatus = otherEmpire.DepartmentOfForeignAffairs.StatusBetweenEmpires[targetEmpire];

                if (DiplomaticStatusDatatableElement.ColdWar == otherDiplomaticStatus.Name
                    || DiplomaticStatusDatatableElement.Pirate == otherDiplomaticStatus.Name
                    || DiplomaticStatusDatatableElement.Eliminated == otherDiplomaticStatus.Name)
                    continue;

                // A null cast means the third party has no AI_Empire, such as a human player, so
                // only our side is updated.
                AI_Empire aIEmpire = otherEmpire.EmpireAI as AI_Empire;

                // Other enemy
                if (DiplomaticStatusDatatableElement.War == firstDiplomaticStatus.Name && DiplomaticStatusDatatableElement.War == otherDiplomaticStatus.Name)
                {
                    PushModifier(otherEmpire, AttitudeModifierDatatableElement.CommonEnemy, single: true, index: targetEmpire.Index);
                    if (aIEmpire != null)
                    {
                        aIEmpire.AttitudeLayer.PushModifier(Empire, AttitudeModifierDatatableElement.CommonEnemy, single: true, index: targetEmpire.Index);
                    }
                }
                else
                {
                    RemoveModifier(otherEmpire, AttitudeModifierDatatableElement.CommonEnemy, index: targetEmpire.Index);
                    if (aIEmpire != null)
                    {
                        aIEmpire.AttitudeLayer.RemoveModifier(Empire, AttitudeModifierDatatableElement.CommonEnemy, index: targetEmpire.Index);
                    }
                }

                // Other friend
                if (DiplomaticStatusDatatableElement.Peace == firstDiplomaticStatus.Name || DiplomaticStatusDatatableElement.Alliance == firstDiplomaticStatus.Name)
                {
                    if (DiplomaticStatusDatatableElement.Peace == otherDiplomaticStatus.Name || DiplomaticStatusDatatableElement.Alliance == otherDiplomaticStatus.Name)
                    {
                        PushModifier(otherEmpire, AttitudeModifierDatatableElement.CommonFriends, single: true, index: targetEmpire.Index);
                        if (aIEmpire != null)
                        {
                            aIEmpire.AttitudeLayer.PushModifier(Empire, AttitudeModifierDatatableElement.CommonFriends, single: true, index: targetEmpire.Index);
                        }
                        // Skips the CommonFriends removal below once the modifier has been pushed
                        // for this pair.
                        continue;
                    }
                }
                
                RemoveModifier(otherEmpire, AttitudeModifierDatatableElement.CommonFriends, index: targetEmpire.Index);
                if (aIEmpire != null)
                {
                    aIEmpire.AttitudeLayer.RemoveModifier(Empire, AttitudeModifierDatatableElement.CommonFriends, index: targetEmpire.Index);
                }
            }
        }
    }

	/// <summary>
	/// Re-reads the delay from the empire's own AIContext before each pass. Empires with no status
	/// or Pirate status are skipped and keep whatever they had.
	/// </summary>
	private void UpdatePeacefulModifiers()
	{
        if (Empire.EmpireAI != null && Empire.EmpireAI.AIContext.ContainsKey("NonAgressionDelayForPeaceful"))
        {
            nonAgressionDelayForPeaceful = Mathf.RoundToInt((float)Empire.EmpireAI.AIContext["NonAgressionDelayForPeaceful"]);
        }
        IGameService gameService = Services.GetService<IGameService>();
        Diagnostics.Assert(null != gameService);
        int currentTurn = gameService.GameInfo.Turn;
        foreach (Empire empire in Empire.Galaxy.Empires)
        {
            if (Empire == empire)
                continue;

            DiplomaticStatusDatatableElement diplomaticStatus = Empire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(empire);
            if (diplomaticStatus == null || diplomaticStatus.Name == DiplomaticStatusDatatableElement.Pirate)
            {
                continue;
            }

            // With a delay of 10, last encounter on turn 20 and current turn 30, 30 - 20 = 10
            // reaches the delay, so Peaceful is pushed; on turn 29 it would be removed.
            if ((currentTurn - lastEncounterByEmpire[empire.Index]) >= nonAgressionDelayForPeaceful)
            {
                PushModifier(empire, AttitudeModifierDatatableElement.Peaceful, single: true);
            }
            else
            {
                RemoveModifiersByType(empire, AttitudeModifierDatatableElement.Peaceful);
            }
        }
	}
	
	/// <summary>
	/// Logs and stops if the MilitaryBalance entry is missing from the datatable. Otherwise it
	/// gathers this empire's military balance against every non-null, non-pirate empire, then
	/// replaces each empire's MilitaryBalance modifier with a new one whose trend is 100 times that
	/// balance.
	/// </summary>
	private void UpdateMilitaryBalanceModifiers()
	{
        IDatatable<AttitudeModifierDatatableElement> attitudeModifiersDatatable = Datatables.GetDatatable<IDatatable<AttitudeModifierDatatableElement>>();
        Diagnostics.Assert(null != attitudeModifiersDatatable);

        AttitudeModifierDatatableElement datatableElement = attitudeModifiersDatatable.GetValue(AttitudeModifierDatatableElement.MilitaryBalance);
		if(datatableElement == null)
		{
			Diagnostics.LogError("[AILayer_Attitude] UpdateMilitaryBalanceModifiers : Can't find " + AttitudeModifierDatatableElement.MilitaryBalance + " in attitude database");
			return;
		}

        Dictionary<Empire, float> dict = new Dictionary<Empire, float>();
        Empire[] empires = Empire.Galaxy.Empires;
        for (int i = 0; i < empires.Length; i++)
        {
            if(empires[i] == null || empires[i] == Empire || empires[i].EmpirePlayerType == Empire.PlayerType.Pirates)
            {
                continue;
            }

            float value = Empire.DepartmentOfDefense.GetMilitaryBalanceAgaintsEmpire(empires[i]);
            dict.Add(empires[i], value);
        }

        empires = Empire.Galaxy.Empires;
        for (int i = 0; i < empires.Length; i++)
        {
            if(empires[i] == Empire || empires[i].EmpirePlayerType == Empire.PlayerType.Pirates)
            {
                continue;
            }

            AttitudeModifier modifier = GetModifier(empires[i], AttitudeModifierDatatableElement.MilitaryBalance, -1);
            if (modifier != null)
            {
                RemoveModifier(empires[i], modifier);
            }

			// Removing the old modifier first means the single push finds none active and returns
			// a new instance.
			modifier = PushModifier(empires[i], AttitudeModifierDatatableElement.MilitaryBalance, single: true);

            float trend = 0;
            if (dict.ContainsKey(empires[i]))
            {
                // A balance of 0.25 gives a trend of 25; empires missing from the dictionary get
                // 0.
                trend = 100 * dict[empires[i]];
            }
			modifier.TrendModifier = trend;
        }
	}

    /// <summary>
    /// Collects the distinct neighbour systems not owned by this empire and counts how many each
    /// other empire owns. Each non-pirate empire's ConnectionSpaceTense modifier is then replaced
    /// with one whose trend is that empire's share as a percentage.
    /// </summary>
    private void UpdateConnectionSpaceTensionsModifiers()
    {
        IDatatable<AttitudeModifierDatatableElement> attitudeModifiersDatatable = Datatables.GetDatatable<IDatatable<AttitudeModifierDatatableElement>>();
        Diagnostics.Assert(null != attitudeModifiersDatatable);

        AttitudeModifierDatatableElement datatableElement = attitudeModifiersDatatable.GetValue(AttitudeModifierDatatableElement.ConnectionSpaceTense);
        if (datatableElement == null)
        {
            Diagnostics.LogError("[AILayer_Attitude] UpdateConnectionSpaceTensionModifiers : Can't find " + AttitudeModifierDatatableElement.ConnectionSpaceTense + " in attitude database");
            return;
        }

        // Contains guarantees each neighbour system is counted once even when several owned
        // systems border it.
        List<StarSystem> neighbours = new List<StarSystem>();
        ReadOnlyCollection<StarSystem> starSystems = Empire.DepartmentOfTheInterior.StarSystems;
        for (int i = 0; i < starSystems.Count; i++)
        {
            AIStarSystemSettings systemSettings = starSystems[i].GetAISettings(Empire);
            for (int j = 0; j < systemSettings.Neighbours.Count; j++)
            {
                StarSystem neighbourgSystem = systemSettings.Neighbours[j];
                if (!neighbours.Contains(neighbourgSystem) && neighbourgSystem.Empire != Empire)
                {
                    neighbours.Add(neighbourgSystem);
                }
            }
        }

        Dictionary<Empire, float> dict = new Dictionary<Empire, float>();
        for (int i = 0; i < neighbours.Count; i++)
        {
            StarSystem currentSystem = neighbours[i];
            AIStarSystemSettings aISettings = currentSystem.GetAISettings(Empire);
            if (aISettings == null)
            {
                continue;
            }

            if (currentSystem.Empire != null && currentSystem.Empire != Empire)
            {
                if (dict.ContainsKey(currentSystem.Empire))
                {
                    dict[currentSystem.Empire] += 1;
                }
                else
                {
                    dict.Add(currentSystem.Empire, 1);
                }
            }
        }
        Empire[] empires = Empire.Galaxy.Empires;
        for (int i = 0; i < empires.Length; i++)
        {
            if (empires[i] == Empire || empires[i].EmpirePlayerType == Empire.PlayerType.Pirates)
            {
                continue;
            }

            AttitudeModifier modifier = GetModifier(empires[i], AttitudeModifierDatatableElement.ConnectionSpaceTense, -1);
            if (modifier != null)
            {
                RemoveModifier(empires[i], modifier);
            }

            modifier = PushModifier(empires[i], AttitudeModifierDatatableElement.ConnectionSpaceTense, single: true);
            float trend = 0;
            float count = 0;
            if (dict.ContainsKey(empires[i]))
            {
                count = dict[empires[i]];
            }            
            // Unowned neighbours stay in the denominator. With 10 neighbours and 3 owned by an
            // empire, the trend is 100 * 3 / 10 = 30; with no neighbours it stays 0.
            if (neighbours.Count > 0)
            {
                trend = 100 * count / neighbours.Count;
            }
            modifier.TrendModifier = trend;
        }
    }

    /// <summary>
    /// Weighs each neighbour system by its attack score and credits it to its owner, or if unowned
    /// to its most influential empire. The credited share of the total, minus the threshold, is the
    /// tension distance, split among empires by their portion of credited points. Empires with no
    /// credit get -threshold. The trend is scaled by the datatable's TrendWeightingCoef.
    /// </summary>
    private void UpdateLivingSpaceTensionsModifiers()
    {
        IDatatable<AttitudeModifierDatatableElement> attitudeModifiersDatatable = Datatables.GetDatatable<IDatatable<AttitudeModifierDatatableElement>>();
        Diagnostics.Assert(null != attitudeModifiersDatatable);

        AttitudeModifierDatatableElement datatableElement = attitudeModifiersDatatable.GetValue(AttitudeModifierDatatableElement.LivingSpaceTense);
        if (datatableElement == null)
        {
            Diagnostics.LogError("[AILayer_Attitude] UpdateLivingSpaceTensionsModifiers : Can't find " + AttitudeModifierDatatableElement.LivingSpaceTense + " in attitude database");
            return;
        }

        if (Empire.EmpireAI != null && Empire.EmpireAI.AIContext.ContainsKey("TensionTreshold"))
        {
            tensionTreshold = (float)Empire.EmpireAI.AIContext["TensionTreshold"];
        }

        List<StarSystem> neighbours = new List<StarSystem>();
        ReadOnlyCollection<StarSystem> starSystems = Empire.DepartmentOfTheInterior.StarSystems;
        for (int i = 0; i < starSystems.Count; i++)
        {
            AIStarSystemSettings systemSettings = starSystems[i].GetAISettings(Empire);
            for (int j = 0; j < systemSettings.Neighbours.Count; j++)
            {
                StarSystem neighbourgSystem = systemSettings.Neighbours[j];
                if (!neighbours.Contains(neighbourgSystem) && neighbourgSystem.Empire != Empire)
                {
                    neighbours.Add(neighbourgSystem);
                }
            }
        }

        // With no neighbours the method stops early, leaving every existing trend as it was.
        if(neighbours.Count == 0)
        {
            return;
        }

        Dictionary<Empire, float> dict = new Dictionary<Empire, float>();
        float ownedByEnemyAttackPoints = 0;
        float totalAttackPoints = 0;
        for (int i = 0; i < neighbours.Count; i++)
        {
            StarSystem currentSystem = neighbours[i];
            AIStarSystemSettings aISettings = currentSystem.GetAISettings(Empire);
            if (aISettings == null)
            {
                continue;
            }

            if (currentSystem.Empire != null && currentSystem.Empire != Empire)
            {
                if (dict.ContainsKey(currentSystem.Empire))
                {
                    dict[currentSystem.Empire] += aISettings.AttackScore;
                }
                else
                {
                    dict.Add(currentSystem.Empire, aISettings.AttackScore);
                }
                ownedByEnemyAttackPoints += aISettings.AttackScore;
            }
            else if(currentSystem.HighestInfluentEmpire != null && currentSystem.HighestInfluentEmpire != Empire)
            {
                if (dict.ContainsKey(currentSystem.HighestInfluentEmpire))
                {
                    dict[currentSystem.HighestInfluentEmpire] += aISettings.AttackScore;
                }
                else
                {
                    dict.Add(currentSystem.HighestInfluentEmpire, aISettings.AttackScore);
                }
                ownedByEnemyAttackPoints += aISettings.AttackScore;
            }
            totalAttackPoints += aISettings.AttackScore;
        }
        
        // Guards against division by zero when every neighbour has zero attack score.
        float pourcentageOfOwnerBordersNotOwnedByEnemy = totalAttackPoints > 0 ? ownedByEnemyAttackPoints / totalAttackPoints : 0;

        float tensionDistance = pourcentageOfOwnerBordersNotOwnedByEnemy - tensionTreshold;
        
        Empire[] empires = Empire.Galaxy.Empires;
        for (int i = 0; i < empires.Length; i++)
        {
            if (empires[i] == Empire)
            {
                continue;
            }
            
            float trend = 0;
            if (dict.ContainsKey(empires[i]))
            {
                // Example: total 100, credited 80, threshold 0.6 gives a distance of 0.2; an
                // empire holding 60 points gets 60 / 80 = 0.75, so its trend is 0.15 times the
                // coefficient.
                float pourcentage = ownedByEnemyAttackPoints > 0 ? dict[empires[i]] / ownedByEnemyAttackPoints : 0;
                trend = tensionDistance * pourcentage;
            }
            else
            {
                // Empires with no neighbouring presence get a fixed negative trend, which lowers
                // an existing modifier over time.
                trend = -tensionTreshold;
            }

            AttitudeModifier modifier = GetModifier(empires[i], AttitudeModifierDatatableElement.LivingSpaceTense, -1);
            // A new modifier is created only while tension is above the threshold, but existing
            // ones keep receiving trends, including negative ones.
            if (modifier == null && tensionDistance > 0)
            {
                modifier = PushModifier(empires[i], AttitudeModifierDatatableElement.LivingSpaceTense, single: true);
            }

            // Only the SimpleAttitudeModifierDatatableElement form has a weighting coefficient;
            // other forms leave the trend untouched.
            if (modifier != null && datatableElement is SimpleAttitudeModifierDatatableElement)
            {
                modifier.TrendModifier = trend * (datatableElement as SimpleAttitudeModifierDatatableElement).TrendWeightingCoef;
            }
        }
    }

    /// <summary>
    /// Sets each non-pirate empire's ScoreTense trend to the difference between this empire's
    /// total-score rank and theirs, times the coefficient. For example, own rank 5 against their
    /// rank 2 gives 3 times the coefficient.
    /// </summary>
    private void UpdateScoreTensionsModifiers()
    {
        IDatatable<AttitudeModifierDatatableElement> attitudeModifiersDatatable = Datatables.GetDatatable<IDatatable<AttitudeModifierDatatableElement>>();
        Diagnostics.Assert(null != attitudeModifiersDatatable);

        AttitudeModifierDatatableElement datatableElement = attitudeModifiersDatatable.GetValue(AttitudeModifierDatatableElement.ScoreTense);

        IGameService gameService = Services.GetService<IGameService>();
        Diagnostics.Assert(null != gameService);
        int ownRank = gameService.Game.Rankings.GetEmpireRank(Empire, Scoring.ScoreNames.TotalScore);
        Empire[] empires = Empire.Galaxy.Empires;
        for (int i = 0; i < empires.Length; i++)
        {
            if (empires[i] == Empire || empires[i].EmpirePlayerType == Empire.PlayerType.Pirates)
            {
                continue;
            }

            // The modifier is created once and kept; later turns only rewrite its trend.
            AttitudeModifier modifier = GetModifier(empires[i], AttitudeModifierDatatableElement.ScoreTense, -1);
            if (modifier == null)
            {
                modifier = PushModifier(empires[i], AttitudeModifierDatatableElement.ScoreTense, single: true);
            }

            // A missing datatable entry leaves the modifier in place with its trend unchanged.
            if (modifier != null && datatableElement != null && datatableElement is SimpleAttitudeModifierDatatableElement)
            {
                int rank = gameService.Game.Rankings.GetEmpireRank(empires[i], Scoring.ScoreNames.TotalScore);
                int rankDif = ownRank - rank;

                modifier.TrendModifier = rankDif * (datatableElement as SimpleAttitudeModifierDatatableElement).TrendWeightingCoef;
            }
        }
    }

    /// <summary>
    /// Keeps four military-power modifiers per non-pirate empire and drives them from one ratio of
    /// damped powers. Weakness and pity move with the ratio minus 1, while tense and respect move
    /// with its inverse minus 1.
    /// </summary>
    private void UpdateMilitaryPowerTensionsModifiers()
    {
        IDatatable<AttitudeModifierDatatableElement> attitudeModifiersDatatable = Datatables.GetDatatable<IDatatable<AttitudeModifierDatatableElement>>();
        Diagnostics.Assert(null != attitudeModifiersDatatable);

        AttitudeModifierDatatableElement weaknessDatatableElement = attitudeModifiersDatatable.GetValue(AttitudeModifierDatatableElement.MilitaryPowerWeakness);
        AttitudeModifierDatatableElement tenseDatatableElement = attitudeModifiersDatatable.GetValue(AttitudeModifierDatatableElement.MilitaryPowerTense);
        AttitudeModifierDatatableElement respectDatatableElement = attitudeModifiersDatatable.GetValue(AttitudeModifierDatatableElement.MilitaryPowerRespect);
        AttitudeModifierDatatableElement pityDatatableElement = attitudeModifiersDatatable.GetValue(AttitudeModifierDatatableElement.MilitaryPowerPity);

        float ownMilitaryPower = Empire.Scoring.GetScore(Scoring.ScoreNames.MilitaryPower);

        Empire[] empires = Empire.Galaxy.Empires;
        for (int i = 0; i < empires.Length; i++)
        {
            if (empires[i] == Empire || empires[i].EmpirePlayerType == Empire.PlayerType.Pirates)
            {
                continue;
            }

            AttitudeModifier weaknessModifier = GetModifier(empires[i], AttitudeModifierDatatableElement.MilitaryPowerWeakness, -1);
            AttitudeModifier tenseModifier = GetModifier(empires[i], AttitudeModifierDatatableElement.MilitaryPowerTense, -1);
            AttitudeModifier respectModifier = GetModifier(empires[i], AttitudeModifierDatatableElement.MilitaryPowerRespect, -1);
            AttitudeModifier pityModifier = GetModifier(empires[i], AttitudeModifierDatatableElement.MilitaryPowerPity, -1);

            // Each of the four is created once; the trend update below runs only when all four
            // exist.
            if (weaknessModifier == null)
            {
                weaknessModifier = PushModifier(empires[i], AttitudeModifierDatatableElement.MilitaryPowerWeakness, single: true);
            }

            if (tenseModifier == null)
            {
                tenseModifier = PushModifier(empires[i], AttitudeModifierDatatableElement.MilitaryPowerTense, single: true);
            }

            if (respectModifier == null)
            {
                respectModifier = PushModifier(empires[i], AttitudeModifierDatatableElement.MilitaryPowerRespect, single: true);
            }

            if (pityModifier == null)
            {
                pityModifier = PushModifier(empires[i], AttitudeModifierDatatableElement.MilitaryPowerPity, single: true);
            }

            if (weaknessModifier != null
                && tenseModifier != null
                && pityModifier != null
                && respectModifier != null)
            {
                float targetMilitaryPower = empires[i].Scoring.GetScore(Scoring.ScoreNames.MilitaryPower);

                // Own 800, target 200 and threshold 200 give 1000 / 400 = 2.5, so weakness and
                // pity get 1.5 times their coefficient and tense and respect get 0.4 - 1 = -0.6
                // times theirs; equal powers give 1 and all four trends become 0.
                float adjustFactor = (ownMilitaryPower + militaryPowerTreshold) / (targetMilitaryPower + militaryPowerTreshold);

                if (weaknessDatatableElement is SimpleAttitudeModifierDatatableElement)
                {
                    weaknessModifier.TrendModifier = (adjustFactor - 1) * (weaknessDatatableElement as SimpleAttitudeModifierDatatableElement).TrendWeightingCoef;
                }

                if (tenseDatatableElement is SimpleAttitudeModifierDatatableElement)
                {
                    tenseModifier.TrendModifier = (1 / adjustFactor - 1) * (tenseDatatableElement as SimpleAttitudeModifierDatatableElement).TrendWeightingCoef;
                }

                if (pityDatatableElement is SimpleAttitudeModifierDatatableElement)
                {
                    pityModifier.TrendModifier = (adjustFactor - 1) * (pityDatatableElement as SimpleAttitudeModifierDatatableElement).TrendWeightingCoef;
                }

                if (respectDatatableElement is SimpleAttitudeModifierDatatableElement)
                {
                    respectModifier.TrendModifier = (1 / adjustFactor - 1) * (respectDatatableElement as SimpleAttitudeModifierDatatableElement).TrendWeightingCoef;
                }                
            }
        }
    }

    /// <summary>
    /// While this empire is at war with anyone, each neighbour-system owner that has a status with
    /// us and is not at war with us gets SecuringNeighbourhood at index 0. When at peace with
    /// everyone, the modifier is removed from all non-pirate empires.
    /// </summary>
    private void UpdateSecuringNeighbourhood()
    {
        bool atWar = false;
        foreach (DiplomaticStatusDatatableElement element in Empire.DepartmentOfForeignAffairs.StatusBetweenEmpires.Values)
        {
            // OR-accumulation sets the flag if any status is War; null entries count as not at
            // war.
            atWar |= element != null && element.Name == DiplomaticStatusDatatableElement.War;
        }

        List<StarSystem> cachedNeighbours = new List<StarSystem>();
        Empire[] empires = Empire.Galaxy.Empires;
        if (atWar)
        {
            ReadOnlyCollection<StarSystem> starSystems = Empire.DepartmentOfTheInterior.StarSystems;
            for (int i = 0; i < starSystems.Count; i++)
            {
                AIStarSystemSettings systemSettings = starSystems[i].GetAISettings(Empire);
                for (int j = 0; j < systemSettings.Neighbours.Count; j++)
                {
                    StarSystem neighbourgSystem = systemSettings.Neighbours[j];
                    if (!cachedNeighbours.Contains(neighbourgSystem) && neighbourgSystem.Empire != Empire)
                    {
                        cachedNeighbours.Add(neighbourgSystem);
                    }
                }
            }

            // With no neighbour systems nothing is pushed, and existing modifiers are kept.
            if (cachedNeighbours.Count == 0)
            {
                return;
            }

            for (int i = 0; i < cachedNeighbours.Count; i++)
            {
                // Unowned neighbour systems have no empire to hold the modifier.
                if (cachedNeighbours[i].Empire == null || cachedNeighbours[i].Empire == Empire)
                {
                    continue;
                }

                if (!Empire.DepartmentOfForeignAffairs.StatusBetweenEmpires.ContainsKey(cachedNeighbours[i].Empire))
                {
                    continue;
                }

                DiplomaticStatusDatatableElement diplomaticStatus = Empire.DepartmentOfForeignAffairs.StatusBetweenEmpires[cachedNeighbours[i].Empire];
                if (diplomaticStatus != null && diplomaticStatus.Name == DiplomaticStatusDatatableElement.War)
                {
                    continue;
                }

                // Index 0 is used for both lookup and push, so each empire holds at most one such
                // modifier whatever the number of bordering systems.
                AttitudeModifier modifier = GetModifier(cachedNeighbours[i].Empire, AttitudeModifierDatatableElement.SecuringNeighbourhood, 0);
                if (modifier == null)
                {
                    PushModifier(cachedNeighbours[i].Empire, AttitudeModifierDatatableElement.SecuringNeighbourhood, single: true, index: 0);
                }
            }
        }
        else
        {
            for (int i = 0; i < empires.Length; i++)
            {
                if (empires[i] == Empire || empires[i].EmpirePlayerType == Empire.PlayerType.Pirates)
                {
                    continue;
                }

                RemoveModifiersByType(empires[i], AttitudeModifierDatatableElement.SecuringNeighbourhood);
            }
        }
    }
    #endregion
}
