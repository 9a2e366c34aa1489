/*
 * Keeps an empire's fleets for one rally star system in four lists: regular and invasion fleets,
 * each split into fleets still travelling (gathering) and fleets already orbiting the rally point
 * (at destination). AssignFleet and AddFleet file a fleet by its orbit and by comparing its
 * military power with invasionRatio times its invasion power, and give it a FleetAgent that either
 * reaches the point or applies AtRalliementPointBehavior. Tick drives each cycle: merge gathering
 * fleets sharing an orbit, tick travelling agents, fold arrived gathering fleets into orbiting
 * ones by ship transfers, merge orbiting fleets, then tick those. Update rebuilds the cached power
 * totals, and WriteOuterXml and ReadXml save and restore the rally point, wanted power and all
 * four lists. Changing the rally point retags every fleet and sends orbiting ones back to
 * gathering; setting it to null disposes the garnison.
 */
using System;
using System.Collections.Generic;
using System.Xml;

public abstract class Garnison
{
	#region Readonly & static members
	#endregion

	#region Private Methods

    /// <summary>
    /// Greedily moves ships from newShips into addShips while the running total stays at or under
    /// maxCommandPoint, and reports that total back through the ref parameter. Null, locked and
    /// zero-CP ships are removed from newShips without being added. Ships that do not fit stay in
    /// newShips for the next target. Example: max 10, current 6, ships costing 3, 2 and 1: the 3 is
    /// taken (9), the 2 would make 11 so it stays, the 1 is taken (10), and the loop stops because
    /// the total equals the maximum.
    /// </summary>
    private void GetAddableShips(List<Ship> newShips, List<Ship> addShips,float  maxCommandPoint, ref float currentCommandPoint)
	{
		for (int i = 0; i < newShips.Count; i++)
		{
			if (newShips[i] == null || newShips[i].Locked)
			{
				// Removing shifts later items down, so i is decremented to revisit the same index;
				// the list purges below use the same pattern.
				newShips.RemoveAt(i);
				i--;
				continue;
			}

            float shipCP = newShips[i].GetPropertyValue(SimulationObjectProperties.CommandPoint);
            // A ship with no command point cost is dropped here, so it is neither transferred nor
            // counted as a leftover by UpdateGathering.
            if (shipCP == 0.0f)
            {
                newShips.RemoveAt(i);
                i--;
                continue;
			}

            if (currentCommandPoint + shipCP <= maxCommandPoint)
            {
                currentCommandPoint += shipCP;
                addShips.Add(newShips[i]);
                newShips.RemoveAt(i);
                i--;
            }

            // Only exact equality with the maximum ends the scan early; while the total stays
            // below it, every remaining ship is still tried.
            if (currentCommandPoint == maxCommandPoint)
            {
                break;
            }
		}
	}

    /// <summary>
    /// Adds the fleet.
    /// </summary>
    /// <param name="fleet">The fleet.</param>
    /// <remarks></remarks>
	private void AddFleet(Fleet fleet)
	{
		// Classification uses fleet-wide totals: the fleet counts as an invasion fleet when its
		// military power is below invasionRatio times its invasion power. Example with ratio 0.2
		// and invasion power 60: military power 10 is below 12, so invasion; 20 is not, so
		// regular.
		float militaryPower = fleet.GetPropertyValue(SimulationObjectProperties.MilitaryPower);
		float militaryPowerInvasion = fleet.GetPropertyValue(SimulationObjectProperties.MilitaryPowerInvasion);
		// Orbiting the rally point means the fleet has arrived; anywhere else it is still
		// gathering. The Contains checks stop a duplicate within one list, but a fleet already
		// held in another list is not removed from it.
		if ((fleet.Orbit == this.GarnisonRalliementPoint))
		{
			if ((militaryPower < (invasionRatio * militaryPowerInvasion)))
			{
				if (!this.invasionAtDestination.Contains(fleet))
					this.invasionAtDestination.Add(fleet);
			}
			else
			{
				if (!this.atDestination.Contains((fleet)))
					this.atDestination.Add((fleet));
			}
		}
		else
		{
			if ((militaryPower < (invasionRatio * militaryPowerInvasion)))
			{
				if (!this.invasionGathering.Contains((fleet)))
					this.invasionGathering.Add((fleet));

			}
			else
			{
				if (!this.gathering.Contains((fleet)))
					this.gathering.Add((fleet));
			}
		}
	}

    #endregion

	#region Public Methods

		#region Public methods
		/// <summary>
		/// Used as the XML element name by WriteOuterXml.
		/// </summary>
		public abstract string Name { get; }

		/// <summary>
		/// Regular fleets orbiting the rally point; UpdateGathering transfers arriving ships into
		/// these and OptimizeAtDestination merges them.
		/// </summary>
		protected List<Fleet> atDestination = new List<Fleet>();
		/// <summary>
		/// Regular fleets not yet absorbed at the rally point; their agents are ticked every Tick.
		/// </summary>
		protected List<Fleet> gathering = new List<Fleet>();
		/// <summary>
		/// Invasion counterpart of atDestination.
		/// </summary>
		protected List<Fleet> invasionAtDestination = new List<Fleet>();
		/// <summary>
		/// Invasion counterpart of gathering.
		/// </summary>
		protected List<Fleet> invasionGathering = new List<Fleet>();
		/// <summary>
		/// Factor used in AddFleet's invasion test and in UpdateGathering's per-ship filter; the
		/// constructor replaces this default when an owner is given.
		/// </summary>
		protected float invasionRatio = 0.2f;
		/// <summary>
		/// Holds the garnison tag plus the current rally point's index as a tag; fleets get a copy,
		/// and AssignFleet accepts only fleets whose tags contain it.
		/// </summary>
		private Tags tags;
		private StarSystem ralliementPoint;

		/// <summary>
		/// Pushed to every held fleet's agent, but only when the value changes.
		/// </summary>
		private bool useSafePath = false;



        /// <summary>
        /// Setting UseSafePath and the rally point through their properties runs their side effects
        /// on still-empty lists, and the rally point setter appends the point's index tag. A null
        /// point leaves it unset, so the setter and its Dispose branch are skipped. Four of the
        /// power values start at -1; the invasion totals keep their default of 0.
        /// </summary>
        public Garnison(Empire owner, string garnisonTag, StarSystem ralliementPoint, bool useSafePath = false)
        {
            this.Owner = owner;
            tags = new Tags(garnisonTag);
            this.UseSafePath = useSafePath;
            if ((null != ralliementPoint))
            {
                this.GarnisonRalliementPoint = ralliementPoint;
            }
            this.OverallMilitaryPower = -1.0f;
            this.OrbitingMilitaryPower = -1.0f;
            this.WantedMilitaryPower = -1.0f;
            this.GatheringMilitaryPower = -1.0f;

            if (null != this.Owner)
            {
                // The owner's registry value is read with 0.2 passed as the default.
                invasionRatio = this.Owner.PersonalityController.GetRegistryValue<float>("/Game/AI/Ministers/MilitaryMinister/InvasionRatio", 0.2f);
            }
        }

		/// <summary>
		/// Behavior given to agents of fleets orbiting the rally point; fleets elsewhere get Reach
		/// instead.
		/// </summary>
		public FleetAgent.FleetBehaviors AtRalliementPointBehavior { get; set; }
		/// <summary>
		/// Copied onto each agent loaded by ReadFleetsXml.
		/// </summary>
		public float EnnemyThreatFactor { get; set; }
		public virtual StarSystem GarnisonRalliementPoint
		{
			get { return ralliementPoint; }
			set
			{
				// The old point's index tag is swapped for the new one first, so the fleets
				// retagged below carry the new point.
				if ((null != this.ralliementPoint))
				{
					this.tags.RemoveTag(this.ralliementPoint.Index.ToString());
				}

				this.ralliementPoint = value;

				if ((null != this.ralliementPoint))
				{
					this.tags.AddTag(this.ralliementPoint.Index.ToString());
					// Every fleet gets a fresh copy of the tag string and its agent is pointed at
					// the new system. Orbiting fleets are switched to Reach and appended to the
					// matching gathering list, then both at-destination lists are cleared, so
					// after any assignment, even of the same system, all fleets are gathering
					// again.
					for (int i = 0; i < gathering.Count; i++)
					{
						gathering[i].Tags = new Tags(this.Tag.ToString());
						gathering[i].FleetAgent.Context = this.GarnisonRalliementPoint;
					}
					for (int i = 0; i < atDestination.Count; i++)
					{
						atDestination[i].Tags = new Tags(this.Tag.ToString());
						atDestination[i].FleetAgent.Context = this.GarnisonRalliementPoint;
						atDestination[i].FleetAgent.FleetBehavior = FleetAgent.FleetBehaviors.Reach;
						if (!this.gathering.Contains(atDestination[i]))
						{
							this.gathering.Add(atDestination[i]);
						}
					}

					for (int i = 0; i < invasionGathering.Count; i++)
					{
						invasionGathering[i].Tags = new Tags(this.Tag.ToString());
						invasionGathering[i].FleetAgent.Context = this.GarnisonRalliementPoint;
					}
					for (int i = 0; i < invasionAtDestination.Count; i++)
					{
						invasionAtDestination[i].Tags = new Tags(this.Tag.ToString());
						invasionAtDestination[i].FleetAgent.Context = this.GarnisonRalliementPoint;
						invasionAtDestination[i].FleetAgent.FleetBehavior = FleetAgent.FleetBehaviors.Reach;
						if (!this.invasionGathering.Contains(invasionAtDestination[i]))
						{
							this.invasionGathering.Add(invasionAtDestination[i]);
						}
					}
					this.atDestination.Clear();
					this.invasionAtDestination.Clear();
				}
				else
				{
					// A null point releases every fleet and empties all four lists.
					Dispose();
				}
			}
		}
		public float GatheringInvasionMilitaryPower { get; set; }
		public float GatheringMilitaryPower { get; set; }
		public bool IsEmpty
		{
			get { return atDestination.Count == 0 && gathering.Count == 0 && invasionAtDestination.Count == 0 && invasionGathering.Count == 0; }
		}
		public Empire Owner { get; private set; }
		public float OrbitingMilitaryPower { get; set; }
		public float OverallMilitaryPower { get; set; }

		public float OverallInvasionMilitaryPower { get; set; }
		public float OrbitingInvasionMilitaryPower { get; set; }
		public Tags Tag
		{
			get { return this.tags; }
		}

		public bool UseSafePath
		{
			get { return this.useSafePath; }
			set
			{
				// Unchanged values skip the loops; otherwise the agent in each of the four lists
				// gets the new value.
				if (value != this.useSafePath)
				{
					this.useSafePath = value;
					for (int i = 0; i < gathering.Count; i++)
					{
						gathering[i].FleetAgent.UseSafePath = this.useSafePath;
					}
					for (int i = 0; i < atDestination.Count; i++)
					{
						atDestination[i].FleetAgent.UseSafePath = this.useSafePath;
					}
					for (int i = 0; i < invasionGathering.Count; i++)
					{
						invasionGathering[i].FleetAgent.UseSafePath = this.useSafePath;
					}
					for (int i = 0; i < invasionAtDestination.Count; i++)
					{
						invasionAtDestination[i].FleetAgent.UseSafePath = this.useSafePath;
					}
				}
			}
		}

        #endregion

	#region Public Methods
	#region Virtual methods
	
	/// <summary>
    /// Assigns the fleet.
    /// </summary>
    /// <param name="fleet">The fleet.</param>
    /// <returns></returns>
    /// <remarks></remarks>
	public virtual bool AssignFleet(Fleet fleet)
	{
		// Only fleets already carrying this garnison's tags are taken; others return false
		// untouched. AddFleet picks the list, and the fleet gets a new FleetAgent aimed at the
		// rally point in place of any agent it had.
		if ((null != fleet.Tags) && fleet.Tags.Contains(this.Tag))
		{
			AddFleet(fleet);
			// A fleet already orbiting starts in the at-point behavior; otherwise it first has to
			// Reach the point.
			if (fleet.Orbit == this.GarnisonRalliementPoint)
			{
				fleet.FleetAgent = new FleetAgent(fleet, this.GarnisonRalliementPoint, this.AtRalliementPointBehavior);
			}
			else
			{
				fleet.FleetAgent = new FleetAgent(fleet, this.GarnisonRalliementPoint, FleetAgent.FleetBehaviors.Reach);
			}
			return true;
		}

		return false;
	}

    /// <summary>
    /// Disposes this instance.
    /// </summary>
    /// <remarks></remarks>
	public virtual void Dispose()
	{
		// Each fleet is stripped back to the Military tag and its agent is cleared before the
		// lists are emptied; the purge loops in RefreshFleets and Tick treat an agentless fleet as
		// gone.
		for (int i = 0; i < this.gathering.Count; i++)
		{
			ReleaseFleet(this.gathering[i]);
			this.gathering[i].FleetAgent = null;
		}
		this.gathering.Clear();
		for (int i = 0; i < this.atDestination.Count; i++)
		{
			ReleaseFleet(this.atDestination[i]);
			this.atDestination[i].FleetAgent = null;
		}
		this.atDestination.Clear();
		for (int i = 0; i < this.invasionGathering.Count; i++)
		{
			ReleaseFleet(this.invasionGathering[i]);
			this.invasionGathering[i].FleetAgent = null;
		}
		this.invasionGathering.Clear();
		for (int i = 0; i < this.invasionAtDestination.Count; i++)
		{
			ReleaseFleet(this.invasionAtDestination[i]);
			this.invasionAtDestination[i].FleetAgent = null;
		}
		this.invasionAtDestination.Clear();
	}

    /// <summary>
    /// Reads the XML.
    /// </summary>
    /// <param name="reader">The reader.</param>
    /// <remarks></remarks>
	public virtual void ReadXml(XmlReader reader)
	{
        // The rally point is looked up by index in the owner's galaxy and assigned before the
        // fleet lists are read, so the setter's retargeting only touches fleets already held.
        // OverallMilitaryPower restarts at zero because ReadInnerXml adds each section's power to
        // it.
        int index = int.Parse(reader.GetAttribute("GarnisonRalliementPoint"));
        this.GarnisonRalliementPoint = this.Owner.Galaxy.StarSystems[index];
		this.WantedMilitaryPower = float.Parse(reader.GetAttribute("WantedMilitaryPower"));
		this.OverallMilitaryPower = 0f;

        // A self-closing element has no fleet sections, and Skip moves past it.
        if (reader.IsEmptyElement)
        {
            reader.Skip();
            return;
        }

        reader.ReadStartElement();
        // Each child element is offered to ReadInnerXml, which subclasses can extend; any element
        // it does not claim is skipped whole.
        while (reader.NodeType == XmlNodeType.Element)
        {
            if (!this.ReadInnerXml(reader))
            {
                reader.Skip();
            }
        }
        reader.ReadEndElement();
	}
    /// <summary>
    /// Refresh fleets data.
    /// </summary>
    /// <remarks></remarks> 
    public virtual void RefreshFleets()
    {
        //For optim, just remove destroyed fleets.
        for (int i = 0; i < atDestination.Count; i++)
        {
            // Drops entries that are null, agentless or have Index -1; unlike Tick it does not
            // check ships and it leaves the cached power values as they were.
            if(atDestination[i] == null || atDestination[i].FleetAgent == null || atDestination[i].Index == -1)
            {
                atDestination.RemoveAt(i);
                i--;
            }
        }
        for (int i = 0; i < gathering.Count; i++)
        {
            if (gathering[i] == null || gathering[i].FleetAgent == null || gathering[i].Index == -1)
            {
                gathering.RemoveAt(i);
                i--;
            }
        }
        for (int i = 0; i < invasionAtDestination.Count; i++)
        {
            if (invasionAtDestination[i] == null || invasionAtDestination[i].FleetAgent == null || invasionAtDestination[i].Index == -1)
            {
                invasionAtDestination.RemoveAt(i);
                i--;
            }
        }
        for (int i = 0; i < invasionGathering.Count; i++)
        {
            if (invasionGathering[i] == null || invasionGathering[i].FleetAgent == null || invasionGathering[i].Index == -1)
            {
                invasionGathering.RemoveAt(i);
                i--;
            }
        }
    }
	/// <summary>
    /// Update the garnison's state machine.
    /// </summary>
    /// <remarks></remarks>
	public virtual void Tick()
	{
		// Gathering fleets that share an orbit are merged before their agents move them.
		this.OptimizeGathering();

		for (int i = 0; i < this.gathering.Count; i++)
		{
			// Null, unindexed, agentless or shipless fleets are purged instead of ticked, so a
			// fleet whose ships have all gone leaves the list here.
			if ((gathering[i] == null || gathering[i].Index == -1 || gathering[i].FleetAgent == null || gathering[i].Ships == null || gathering[i].Ships.Length == 0))
			{
				gathering.RemoveAt(i);
				i--;
				continue;
			}
			this.gathering[i].FleetAgent.Tick();
		}

		for (int i = 0; i < this.invasionGathering.Count; i++)
		{
			if ((invasionGathering[i] == null || invasionGathering[i].Index == -1 || invasionGathering[i].FleetAgent == null || invasionGathering[i].Ships == null || invasionGathering[i].Ships.Length == 0))
			{
				invasionGathering.RemoveAt(i);
				i--;
				continue;
			}
			this.invasionGathering[i].FleetAgent.Tick();
		}
		// Runs after the gathering agents have ticked, so fleets that reached the rally point this
		// tick are folded in now; OptimizeAtDestination then merges the enlarged orbiting lists
		// before their agents tick.
		UpdateGathering();
		this.OptimizeAtDestination();
		for (int i = 0; i < atDestination.Count; i++)
		{
			if ((atDestination[i] == null || atDestination[i].Index == -1 || atDestination[i].FleetAgent == null || atDestination[i].Ships == null || atDestination[i].Ships.Length == 0))
			{
				atDestination.RemoveAt(i);
				i--;
				continue;
			}
			this.atDestination[i].FleetAgent.Tick();
		}
		for (int i = 0; i < this.invasionAtDestination.Count; i++)
		{
			if ((invasionAtDestination[i] == null || invasionAtDestination[i].Index == -1 || invasionAtDestination[i].FleetAgent == null || invasionAtDestination[i].Ships == null || invasionAtDestination[i].Ships.Length == 0))
			{
				invasionAtDestination.RemoveAt(i);
				i--;
				continue;
			}
			this.invasionAtDestination[i].FleetAgent.Tick();
		}

        
	}

    	/// <summary>
	/// Retire la flotte du point de rallilement de la garnison ( si la flotte est à l'orbite de la garnison )
	/// Retire la flotte de la liste des flottes de la garnison.
	/// Retire les tags militaires de la flotte.
	/// </summary>
	/// <param name="fleet"></param>
	public virtual bool UnAssignFleet(Fleet fleet)
	{
		// On dé-référence la flotte
		ReleaseFleet(fleet);

		// Retire la flotte à la garnison
		return this.atDestination.Remove(fleet) || this.gathering.Remove(fleet) || invasionGathering.Remove(fleet) || invasionAtDestination.Remove(fleet);
	}

    /// <summary>
    /// Updates this instance. ( Update "cached values" (Military power)).
    /// </summary>
    /// <remarks></remarks>
	public virtual void Update()
	{
		// All six totals are rebuilt from scratch: Orbiting sums both at-destination lists and
		// Gathering sums both gathering lists, for military and invasion power. Example: military
		// power 30 in atDestination, 10 in invasionAtDestination and 5 in gathering gives Orbiting
		// 40, Gathering 5 and Overall 45.
		OverallMilitaryPower = 0f;
		OrbitingMilitaryPower = 0f;
		this.GatheringMilitaryPower = 0f;
		OverallInvasionMilitaryPower = 0f;
		OrbitingInvasionMilitaryPower = 0f;
		this.GatheringInvasionMilitaryPower = 0f;
		for (int i = 0; i < atDestination.Count; i++)
		{
			OrbitingMilitaryPower += atDestination[i].GetPropertyValue(SimulationObjectProperties.MilitaryPower);
			OrbitingInvasionMilitaryPower += atDestination[i].GetPropertyValue(SimulationObjectProperties.MilitaryPowerInvasion);
		}

		for (int i = 0; i < invasionAtDestination.Count; i++)
		{
			OrbitingMilitaryPower += invasionAtDestination[i].GetPropertyValue(SimulationObjectProperties.MilitaryPower);
			OrbitingInvasionMilitaryPower += invasionAtDestination[i].GetPropertyValue(SimulationObjectProperties.MilitaryPowerInvasion);
		}

		for (int i = 0; i < gathering.Count; i++)
		{
			GatheringMilitaryPower += gathering[i].GetPropertyValue(SimulationObjectProperties.MilitaryPower);
			GatheringInvasionMilitaryPower += gathering[i].GetPropertyValue(SimulationObjectProperties.MilitaryPowerInvasion);
		}

		for (int i = 0; i < invasionGathering.Count; i++)
		{
			GatheringMilitaryPower += invasionGathering[i].GetPropertyValue(SimulationObjectProperties.MilitaryPower);
			GatheringInvasionMilitaryPower += invasionGathering[i].GetPropertyValue(SimulationObjectProperties.MilitaryPowerInvasion);
		}

		OverallMilitaryPower = OrbitingMilitaryPower + GatheringMilitaryPower;
		OverallInvasionMilitaryPower = OrbitingInvasionMilitaryPower + GatheringInvasionMilitaryPower;
	}

		/// <summary>
		/// Not read or written by the XML methods, unlike WantedMilitaryPower.
		/// </summary>
		public float WantedInvasionPower { get; set; }
		public float WantedMilitaryPower { get; set; }

        /// <summary>
        /// Writes the outer XML.
        /// </summary>
        /// <param name="writer">The writer.</param>
        /// <remarks></remarks>
		public virtual void WriteOuterXml(XmlWriter writer, string elementName = null)
		{
			Diagnostics.Assert(!(null == writer));
			// Without a rally point nothing is written, not even an empty element, so the garnison
			// is absent from the saved data.
			if (null == this.GarnisonRalliementPoint)
			{
				Diagnostics.LogWarning("[Garnison] WriteOuterXml : this.GarnisonRalliementPoint is null.");
				return;
			}

            // The point's index is saved for ReadXml to look up, and the wanted power uses the
            // round-trip "R" format so float.Parse gets the same value back.
            writer.WriteStartElement(Name);
            writer.WriteAttributeString("GarnisonRalliementPoint", this.GarnisonRalliementPoint.Index.ToString());
			writer.WriteAttributeString("WantedMilitaryPower", this.WantedMilitaryPower.ToString("R"));
			this.WriteXml(writer);

			writer.WriteEndElement();
		}
		#endregion
	#endregion
	#region Protected methods
	#region Protected virtual methods

    /// <summary>
    /// Optimizes at destination.
    /// </summary>
    /// <remarks></remarks>
	protected virtual void OptimizeAtDestination()
	{
		// Merging is skipped while there is no rally point or the owner is in an encounter there.
		if (null == this.GarnisonRalliementPoint || this.GarnisonRalliementPoint.EncounterBits.AnyOn(this.Owner.Bit))
			return;
		this.OptimizeAtDestination(this.atDestination);
		this.OptimizeAtDestination(this.invasionAtDestination);
	}

    /// <summary>
    /// Optimizes the gathering.
    /// </summary>
    /// <remarks></remarks>
	protected virtual void OptimizeGathering()
	{
		// Each list is grouped and merged separately, so a regular fleet is never merged with an
		// invasion fleet here.
		this.OptimizeGathering(gathering);
		this.OptimizeGathering(invasionGathering);
	}

    /// <summary>
    /// Reads the fleets XML.
    /// </summary>
    /// <param name="reader">The reader.</param>
    /// <param name="elementName">Name of the element.</param>
    /// <param name="fleets">The fleets.</param>
    /// <param name="power">The power.</param>
    /// <remarks></remarks>
	protected void ReadFleetsXml(XmlReader reader, string  elementName, ref List<Fleet> fleets, ref float power)
	{
        // An empty wrapper, as WriteFleetsXml produces for an empty list, is skipped whole.
        // Otherwise elements other than FleetAgent are passed over by ReadToNextSibling, and the
        // loop ends at the closing tag.
        if (!reader.IsEmptyElement)
        {
            reader.ReadStartElement(elementName);
            reader.MoveToContent();
            while (reader.NodeType == XmlNodeType.Element && (reader.Name == "FleetAgent" || reader.ReadToNextSibling("FleetAgent")))
            {
                // An agent that fails to load yields null and its fleet is left out; a loaded one
                // is retagged with this garnison's tags and given its threat factor. Only
                // MilitaryPower is summed into power, for either kind of list.
                FleetAgent agent = FleetAgent.ReadFleetAgentXml(reader, this.Owner);

                if (agent != null)
                {                    
                    agent.Fleet.Tags = new Tags(Tag.ToString());
                    agent.EnnemyThreatFactor = this.EnnemyThreatFactor;
                    fleets.Add(agent.Fleet);
                    power += agent.Fleet.GetPropertyValue(SimulationObjectProperties.MilitaryPower);
                }
                reader.MoveToContent();
            }
            reader.ReadEndElement();
        }
        else
        {
            reader.Skip();
        }
	}
    /// <summary>
    /// Reads the inner XML.
    /// </summary>
    /// <param name="reader">The reader.</param>
    /// <returns></returns>
    /// <remarks></remarks>
	protected virtual bool ReadInnerXml(XmlReader reader)
	{
		// Gatherings assigns GatheringMilitaryPower and InvasionGatherings adds to it, and
		// likewise for OrbitingMilitaryPower, so the totals come out right when sections arrive in
		// the order WriteXml writes them. Invasion power totals are not restored here; Update
		// recomputes them. Unknown names return false so ReadXml skips them.
		if (reader.Name == "Gatherings")
		{
			float power = 0.0f;
			this.ReadFleetsXml(reader, "Gatherings", ref this.gathering, ref power);
			this.GatheringMilitaryPower = power;
			this.OverallMilitaryPower += power;
			return true;
		}
		if (reader.Name == "AtDestination")
		{
			float power = 0.0f;
			this.ReadFleetsXml(reader, "AtDestination", ref this.atDestination, ref power);
			this.OrbitingMilitaryPower = power;
			this.OverallMilitaryPower += power;
			return true;
		}
		if (reader.Name == "InvasionGatherings")
		{
			float power = 0.0f;
			this.ReadFleetsXml(reader, "InvasionGatherings", ref this.invasionGathering, ref power);
			this.GatheringMilitaryPower += power;
			this.OverallMilitaryPower += power;
			return true;
		}
		if (reader.Name == "InvasionAtDestination")
		{
			float power = 0.0f;
			this.ReadFleetsXml(reader, "InvasionAtDestination", ref this.invasionAtDestination, ref power);
			this.OrbitingMilitaryPower += power;
			this.OverallMilitaryPower += power;
			return true;
		}
		return false;
	}

    /// <summary>
    /// Releases the fleet.
    /// </summary>
    /// <param name="fleet">The fleet.</param>
    /// <remarks></remarks>
	protected void ReleaseFleet(Fleet fleet)
	{
		// Null fleets are ignored. Every ship's tags and the fleet's tags are cleared and the
		// fleet keeps only Military, so AssignFleet will not take it back until it is retagged.
		// The agent and list membership are not changed here.
		if (null == fleet)
			return;
		if ((null != fleet.Ships))
		{
			for (int i = 0; i < fleet.Ships.Length; i++)
			{
				if ((null != fleet.Ships[i]))
				{
					fleet.Ships[i].Tags.Clear();
				}
			}
		}

		fleet.Tags.Clear();
		fleet.Tags.AddTag("Military");
	}


    /// <summary>
    /// Updates the gathering.
    /// </summary>
    /// <remarks></remarks>
	protected virtual void UpdateGathering()
	{
		// Arrival is judged by orbiting the rally point, so nothing happens without one.
		if (null == this.GarnisonRalliementPoint)
			return;

		// For regular fleets a ship stays eligible when its military power is at least ratio times
		// its invasion power; the invasion call swaps the two properties.
		UpdateGathering(gathering, atDestination, SimulationObjectProperties.MilitaryPower, SimulationObjectProperties.MilitaryPowerInvasion, this.invasionRatio);

		UpdateGathering(invasionGathering, invasionAtDestination,SimulationObjectProperties.MilitaryPowerInvasion, SimulationObjectProperties.MilitaryPower, this.invasionRatio);
	}

    /// <summary>
    /// Writes the fleets XML.
    /// </summary>
    /// <param name="writer">The writer.</param>
    /// <param name="fleets">The fleets.</param>
    /// <param name="fleetsElements">The fleets elements.</param>
    /// <remarks></remarks>
	protected void WriteFleetsXml(System.Xml.XmlWriter writer, List<Fleet> fleets, string  fleetsElements)
	{
		// The wrapper is written even for an empty list; fleets without an agent are left out,
		// since each fleet is saved through its FleetAgent.
		writer.WriteStartElement(fleetsElements);
		for (int i = 0; i < fleets.Count; i++)
		{
			if (null != fleets[i])
			{
				if (fleets[i].FleetAgent != null)
				{
					FleetAgent.WriteFleetAgentXml(writer, fleets[i].FleetAgent);
				}
			}
		}
		writer.WriteEndElement();
	}
    /// <summary>
    /// Writes XML.
    /// </summary>
    /// <param name="writer">The writer.</param>
    /// <remarks></remarks>
	protected virtual void WriteXml(System.Xml.XmlWriter writer)
	{
		// Each list is written before its invasion counterpart, which ReadInnerXml's
		// assign-then-add power totals rely on.
		this.WriteFleetsXml(writer, this.gathering, "Gatherings");
		this.WriteFleetsXml(writer, this.atDestination, "AtDestination");
		this.WriteFleetsXml(writer, this.invasionGathering, "InvasionGatherings");
		this.WriteFleetsXml(writer, this.invasionAtDestination, "InvasionAtDestination");
	}

	/// <summary>
	/// Folds gathering fleets that have reached the rally point into orbiting fleets with spare
	/// command points by ordering ship transfers; a gathering fleet with eligible ships left over
	/// joins the orbiting side itself.
	/// </summary>
	private void UpdateGathering(List<Fleet> gathering, List<Fleet> atDestination, StaticString mainPower, StaticString otherPower, float ratio)
    {
        float maxCommandPoint = this.Owner.GetPropertyValue(SimulationObjectProperties.MaxCommandPoint);
		 
        // Targets orbit the rally point, are under the command point cap, have an agent and are
        // not flagged AIAlreadyUseIt.
        List<Fleet> myFleets = atDestination.FindAll(delegate(Fleet item)
        {
            return item.Orbit == GarnisonRalliementPoint && item.GetPropertyValue(SimulationObjectProperties.CommandPoint) < maxCommandPoint && item.FleetAgent != null && !item.FleetAgent.AIAlreadyUseIt ;
        });

        List<Fleet> gatherFleets = gathering.FindAll(delegate(Fleet item)
        {
            return  item.Orbit == GarnisonRalliementPoint && !item.FleetAgent.AIAlreadyUseIt;
        });
        
        
        // During an encounter at the rally point the orbiting fleets are dropped as targets, so
        // transfers can only go into gathering fleets that join during this call.
        if(this.GarnisonRalliementPoint.EncounterBits.AnyOn(this.Owner.Bit))
        {
            myFleets.Clear();
        }

        for (int i = 0; i < gatherFleets.Count; i++)
        {
            int index = 0;
            List<Ship> myShips = new List<Ship>(gatherFleets[i].Ships);
            // Only ships passing the main-versus-other power test are candidates for transfer and
            // for the leftover check.
            myShips.RemoveAll(delegate(Ship match)
            {
                return match == null || match.GetPropertyValue(mainPower) < ratio * match.GetPropertyValue(otherPower);

            });
            List<Ship> myShipsToTransfer = new List<Ship>();
            float currentCommandPoint = 0;
            // Each pass refills the current target from its present command points. A target
            // filled exactly is removed, so the next one slides into the same index; a target that
            // took nothing moves index on. The loop ends when eligible ships or targets run out.
            while (myShips.Count > 0 && myFleets.Count > 0 && index < myFleets.Count)
            {
                myShipsToTransfer.Clear();
                currentCommandPoint = myFleets[index].GetPropertyValue(SimulationObjectProperties.CommandPoint);
                this.GetAddableShips(myShips, myShipsToTransfer, maxCommandPoint, ref currentCommandPoint);
                if (myShipsToTransfer.Count > 0)
                {
                    // Both fleets are flagged AIAlreadyUseIt, which excludes them from the merge
                    // passes' filters and from later UpdateGathering filters while the flag stays
                    // set.
                    this.Owner.DepartmentOfDefense.OrderTransferFromFleetToFleet(myFleets[index], gatherFleets[i], myShipsToTransfer.ToArray());

					myFleets[index].FleetAgent.AIAlreadyUseIt = true ;
					gatherFleets[i].FleetAgent.AIAlreadyUseIt = true;
					if (currentCommandPoint == maxCommandPoint)
                    {
                        myFleets.RemoveAt(index);
                    }
                }

                if ((myShipsToTransfer.Count == 0) && (currentCommandPoint < maxCommandPoint))
                {
                    index++;
                }
            }

			// Eligible ships left after all targets means this fleet could not be absorbed. It
			// leaves the gathering list and is refiled by AddFleet, whose fleet-wide test may put
			// it in either at-destination list. It takes the at-point behavior, is renamed from
			// the tags joined by spaces, and if still under the cap becomes a target for the
			// following gathering fleets. A fleet whose eligible ships were all transferred stays
			// in gathering.
			if (myShips.Count > 0)
			{
				gathering.Remove(gatherFleets[i]);
				this.AddFleet(gatherFleets[i]);
				gatherFleets[i].FleetAgent.FleetBehavior = this.AtRalliementPointBehavior;
				gatherFleets[i].FleetAgent.Context = this.GarnisonRalliementPoint;

				gatherFleets[i].Name = Tag.ToString(" ");
				this.Owner.DepartmentOfDefense.OrderRenameFleet(gatherFleets[i], gatherFleets[i].Name);
				if ((gatherFleets[i].GetPropertyValue(SimulationObjectProperties.CommandPoint) < maxCommandPoint))
				{
					myFleets.Add(gatherFleets[i]);
				}
			}
        }
    }

		/// <summary>
		/// Greedy pairwise merge: each fleet is merged with the first later fleet whose command
		/// points fit with it, and that partner is dropped from the candidates. Example with cap 10
		/// and fleets of 4, 7 and 5: 4+7 exceeds 10, 4+5 fits, so the first and third merge and the
		/// 7 is left alone.
		/// </summary>
		private void OptimizeAtDestination(List<Fleet> atDestination)
		{
			float maxCommandPoint = this.Owner.GetPropertyValue(SimulationObjectProperties.MaxCommandPoint);

			List<Fleet> myFleets = atDestination.FindAll(delegate(Fleet item)
			{
				// Properties are refreshed inside the filter so the command point check sees
				// current values; this runs for every fleet in the list, matching or not.
				item.RefreshLocalProperties(true);
				return item.Orbit == GarnisonRalliementPoint && item.GetPropertyValue(SimulationObjectProperties.CommandPoint) < maxCommandPoint && item.FleetAgent != null && !item.FleetAgent.AIAlreadyUseIt;
			});

			for (int i = 0; i < myFleets.Count - 1; i++)
			{
				float currentCP = myFleets[i].GetPropertyValue(SimulationObjectProperties.CommandPoint);
				for (int j = i + 1; j < myFleets.Count; j++)
				{
					float futurCP = myFleets[j].GetPropertyValue(SimulationObjectProperties.CommandPoint);
					if ((currentCP + futurCP) <= maxCommandPoint && !myFleets[j].FleetAgent.AIAlreadyUseIt)
					{
						this.Owner.DepartmentOfDefense.OrderMergeFleets(myFleets[i], myFleets[j]);						 
						myFleets[i].FleetAgent.AIAlreadyUseIt = true ;
						myFleets[j].FleetAgent.AIAlreadyUseIt = true;
						myFleets.RemoveAt(j);
						break;
					}
				}
			}

		}
    /// <summary>
    /// Uses the same greedy pairing as OptimizeAtDestination, but gathering fleets are first
    /// grouped by the index of the system they orbit, and merges happen only within a group.
    /// </summary>
    private void OptimizeGathering(List<Fleet> gathering)
    {
        SortedList<int, List<Fleet>> fleetsByOrbit = new SortedList<int, List<Fleet>>();
        float maxCommandPoint =  this.Owner.GetPropertyValue(SimulationObjectProperties.MaxCommandPoint);
        for (int i = 0; i < gathering.Count; i++)
        {
            // Fleets with no orbit, fleets in an orbit where the owner is in an encounter, fleets
            // without an agent and fleets already used are not considered.
            if ((gathering[i].Orbit == null || gathering[i].Orbit.EncounterBits.AnyOn(this.Owner.Bit)) || (gathering[i].FleetAgent == null || gathering[i].FleetAgent.AIAlreadyUseIt))
            {
                continue;
            }

            // Refreshed before command points are read; fleets already at or above the cap are
            // left out of the groups.
            gathering[i].RefreshLocalProperties(true);

            float currentCP = gathering[i].GetPropertyValue(SimulationObjectProperties.CommandPoint);
            if (currentCP >= maxCommandPoint)
            {
                continue; ;
            }
            if (!fleetsByOrbit.ContainsKey(gathering[i].Orbit.Index))
            {
                fleetsByOrbit.Add(gathering[i].Orbit.Index, new List<Fleet>());
            }

            fleetsByOrbit[gathering[i].Orbit.Index].Add(gathering[i]);
        }
        // SortedList keeps groups in ascending orbit index; a group with a single fleet has
        // nothing to merge with.
        for (int k = 0; k < fleetsByOrbit.Count; k++)
        {
            if (fleetsByOrbit.Values[k].Count > 1)
            {
                List<Fleet> fleets = fleetsByOrbit.Values[k];
                for (int i = 0; i < fleets.Count; i++)
                {
                    if (fleets[i].FleetAgent != null && fleets[i].FleetAgent.AIAlreadyUseIt)
                    {
                        continue;
                    }
                    float currentCP = fleets[i].GetPropertyValue(SimulationObjectProperties.CommandPoint);
                    for (int j = i + 1; j < fleets.Count; j++)
                    {
                        float futurCP = fleets[j].GetPropertyValue(SimulationObjectProperties.CommandPoint);
                        // Only the first fitting later fleet is merged with each fleet, and it is
                        // removed from the group so it is not paired again.
                        if ((currentCP + futurCP) <= maxCommandPoint && !fleets[j].FleetAgent.AIAlreadyUseIt)
                        {
                            this.Owner.DepartmentOfDefense.OrderMergeFleets(fleets[i] , fleets[j]);
							fleets[i].FleetAgent.AIAlreadyUseIt = true;
							fleets[j].FleetAgent.AIAlreadyUseIt = true;
							fleets.RemoveAt(j);
                            break;
                        }
                    }
                }
            }
        }
    }

	#endregion

	#endregion
	#endregion
}
