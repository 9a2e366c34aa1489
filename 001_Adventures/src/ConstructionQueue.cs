using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using UnityEngine;


/// <summary>
/// The construction queue of an empire.
/// Store all the element of production.
/// </summary>
public class ConstructionQueue : IXmlSerializable
{
	#region Constants

	/// <summary>
	/// Maximum number of turns before a ctnstruction can be completed on this system
	/// </summary>
	public const int ConstructionMaxTurn = 999;

	#endregion

	#region Variables

	/// <summary>
	/// Priority list of the building using this construction queue.
	/// </summary>
	private List<Construction> queue = new List<Construction>();

	#endregion

	#region Events
	public event CollectionChangeEventHandler CollectionChanged;
	#endregion

	#region Constructors

	/// <summary>
	/// Constructor using a department of industry.
	/// </summary>
	public ConstructionQueue(DepartmentOfIndustry departmentOfIndustry, StarSystem system)
	{
		Diagnostics.Assert(!(null == departmentOfIndustry));
		
		this.DepartmentOfIndustry = departmentOfIndustry;
		this.StarSystem = system;
	}
	#endregion

	#region Properties
	
	/// <summary>
	/// Gets the linked department of industry.
	/// </summary>
	public DepartmentOfIndustry DepartmentOfIndustry
	{
		get;
		private set;
	}

	/// <summary>
	/// Gets the legnth of the queue.
	/// </summary>
	public int Length
	{
		get
		{
			return this.queue.Count;
		}
	}

	/// <summary>
	/// Gets or sets the over production value.
	/// </summary>
	public float OverProduction
	{
		get ;
		set ;
	}

	public StarSystem StarSystem
	{
		get;
		private set;
	}
	#endregion

	#region Methods
	/// <summary>
	/// Returns the remaining turn of a construction thanks to its id in queue.
	/// </summary>
	public int GetConstructionRemainingTurn(int constructionId)
	{
		Diagnostics.Assert(this.queue.Count > constructionId && !(0 > constructionId), "[ConstructionQueue] GetConstructionRemainingTurn: invalid construction id.");
		Diagnostics.Assert(!(null == this.queue[constructionId]), "[ConstructionQueue] GetConstructionRemainingTurn: invalid null construction at construction id (" + constructionId + ").");

		Construction construction = 	this.queue[constructionId];

		int remainingTurn	= ConstructionMaxTurn;

		float constructionCost	= construction.ConstructibleElement.GetCost(this.StarSystem.Empire, construction.Context);
		float overProduction	= this.StarSystem.GetPropertyValue(SimulationObjectProperties.StackedOverProduction);
		float overProductionMax	= this.StarSystem.GetPropertyValue(SimulationObjectProperties.StackedOverProductionMaxValue);
		// Stacked surplus counts only up to its cap, on top of this queue's own OverProduction.
		// With 30 stacked, a cap of 20 and OverProduction 5, the starting surplus is 25.
		float currentOverProduction		= this.OverProduction + Mathf.Min(overProduction, overProductionMax);

		//If the construction cost is lower than zero, it never ends.
		if (constructionCost < 0) {
			// A negative cost means the item never completes, so callers get -1 rather than a turn
			// count.
			return -1;
		}

		if (!construction.ConstructibleElement.ConsiderSystemIndustry) {
			// Items that ignore system industry return their remaining cost, rounded, directly as
			// the turn count; no production or surplus is applied.
			return Mathf.RoundToInt(constructionCost - construction.Progress);
		}
		
		// If the current over production is enough to finish the construction, 0 turn remaining.
		if (construction.Progress + currentOverProduction >= constructionCost)
		{
			return 0;
		}

		// Check if the construction element prerequisites are verified.
		if (!construction.ConstructibleElement.CheckPrerequisites(this.StarSystem.Empire, construction.Context.SimulationObject))
		{
			// Items whose prerequisites fail report the maximum turn count instead of an estimate.
			return ConstructionQueue.ConstructionMaxTurn;
		}

		float currentProduction = this.StarSystem.GetPropertyValue(SimulationObjectProperties.Production);

		// Production at or below 0.01 would make the subtraction loops below run for a very long
		// time or never end, so such systems report the maximum.
		if (0.01f >= currentProduction)
		{
			return ConstructionQueue.ConstructionMaxTurn;
		}

		float remainingCost = 0.0f;

		// Going throught the queue form the first to the construction.
		if (constructionId != 0) {
			Diagnostics.Assert(0.0f < currentProduction, "[ConstructionQueue] GetConstructionRemainingTurn : The production must be over 0.");

			// This simulates every item ahead of the target in order, so the surplus left after
			// each one carries into the next. Items whose prerequisites fail are skipped and
			// consume nothing.
			for (int element = 0; element < constructionId; ++element) {
				// Check the prerequisites of the construction element at index item
				if (!this.queue[element].ConstructibleElement.CheckPrerequisites(this.StarSystem.Empire, this.queue[element].Context.SimulationObject)) {
					continue;
				}

				// The construction is progressing and can be counted in the remaining cost.
				remainingCost = this.DepartmentOfIndustry.GetConstructionRemainingCost(this.queue[element]);
				
				// First we remove the over production
				remainingCost -= currentOverProduction;
				
				// Production is subtracted until the cost is paid. Whatever goes below zero is the
				// surplus of that item's last turn.
				while (0.0f < remainingCost){
					remainingCost -= currentProduction;
				}
				
				// Only items that use system industry pass their leftover on. Any other item
				// resets the carried surplus to zero.
				if (this.queue[element].ConstructibleElement.ConsiderSystemIndustry) {
					currentOverProduction = - remainingCost;
				} else {
					currentOverProduction = 0;
				}
			}
		}
		
		// The turn count is rebuilt from zero for the target item alone, using the surplus carried
		// from the items before it.
		remainingTurn = 0;
		remainingCost = this.DepartmentOfIndustry.GetConstructionRemainingCost(construction);
		
		// First we remove the over production
		remainingCost -= currentOverProduction;

		Diagnostics.Assert(0.0f < currentProduction, "[ConstructionQueue] GetConstructionRemainingTurn : The production must be over 0.");

		// With cost 50, progress 0, surplus 10 and production 15, the remaining 40 becomes 25, 10
		// and then -5, which gives 3 turns.
		while (remainingCost > 0) {
			remainingTurn++;
			remainingCost -= currentProduction;
		}

		return remainingTurn;
	}

	/// <summary>
	/// Returns the remaing turn of the construction building
	/// </summary>
	/// <returns>The construction remaining turn.</returns>
	/// <param name="construction">Construction.</param>
	public int GetConstructionRemainingTurn(Construction construction)
	{
		// A null construction yields 0 turns, and so does one that is not in the queue, after
		// logging an error.
		if (null == construction) return 0;
		
		int index = queue.IndexOf(construction);
		if (0 <= index) {
			return GetConstructionRemainingTurn(index);
		}
		else
		{
			Diagnostics.LogError("Construction not queued");
		}

		return 0;
	}

	/// <summary>
	/// Determines whether construction exists inside the queue.
	/// </summary>
	/// <returns><c>true</c> if this instance contains the specified constructibleElement; otherwise, <c>false</c>.</returns>
	/// <param name="constructibleElement">Constructible element.</param>
	/// <param name="context">Simulation object.</param>
	public bool Contains(ConstructibleElement constructibleElement, SimulationObject context)
	{
		for (int i = 0; i < queue.Count; ++i)
		{
			// Matching uses the element's Equals and the identity of the context object. Entries
			// with a null context never match.
			if (queue[i].ConstructibleElement.Equals(constructibleElement) && queue[i].Context != null && queue[i].Context.SimulationObject == context)
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Determines whether construction exists inside the queue.
	/// </summary>
	/// <returns><c>true</c> if this instance contains the specified construction; otherwise, <c>false</c>.</returns>
	/// <param name="construction">Construction.</param>
	public bool Contains(Construction construction)
	{
		foreach (Construction myConstruction in queue)
		{
			if (myConstruction == construction)
			{
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// Dequeue this instance.
	/// </summary>
	public Construction Dequeue()
	{
		if (queue.Count > 0)
		{
			Construction construction = queue[0];
			queue.RemoveAt(0);
			this.OnCollectionChanged(CollectionChangeAction.Remove, construction);
			return construction;
		}

		return null;
	}

	/// <summary>
	/// Enqueue the specified construction.
	/// </summary>
	/// <param name="construction">Construction.</param>
	public void Enqueue(Construction construction)
	{
		if (construction != null)
		{
			this.queue.Add(construction);
			this.OnCollectionChanged(CollectionChangeAction.Add, construction);
		}
	}

	/// <summary>
	/// Insert the specified construction to a given position.
	/// </summary>
	/// <param name="position">Position.</param>
	/// <param name="construction">Construction.</param>
	public void Insert(int position, Construction construction)
	{
		if (construction != null)
		{
			this.queue.Insert(position, construction);
			this.OnCollectionChanged(CollectionChangeAction.Add, construction);
		}
	}

	/// <summary>
	/// Move a construction from one index to another.
	/// </summary>
	/// <param name="from">From.</param>
	/// <param name="to">To.</param>
	public void Move(int from, int to)
	{
		if (from >= 0 && from < this.queue.Count && to >= 0 && to < this.queue.Count && to != from)
		{
			Construction construction = this.queue[from];
			this.queue.RemoveAt(from);
			// The item is removed before it is inserted, so "to" is an index in the shortened
			// list. Out of range or equal indices change nothing and raise no event.
			this.queue.Insert(to, construction);
			this.OnCollectionChanged(CollectionChangeAction.Refresh, construction);
		}
	}

	/// <summary>
	/// Finds the first available construction.
	/// </summary>
	public Construction FindFirstAvailable(int startAt, Empire owner)
	{
		// The scan begins at startAt and returns null if no item from there onward passes its
		// prerequisites.
		int index = startAt;
		Construction firstAvailable = null;

		// Enumerating the queue starting at index.
		while (index < queue.Count && null == firstAvailable)
		{
			firstAvailable = this.queue[index];
			Diagnostics.Assert((null != firstAvailable.Context), "[ConstructionQueue] FindFirstAvailable: invalid null construction context.");
			
			SimulationObjectWrapper context = firstAvailable.Context;
			
			Diagnostics.Assert((null != context), "[ConstructionQueue] FindFirstAvailable: invalid null simulation object wrapper parameter.");
			
			// We check the prerequisites of the construction element at index "index".
			if (this.queue[index].ConstructibleElement.CheckPrerequisites(owner, context.SimulationObject))
			{
				// A ready item found past startAt is moved to the front of the whole queue, index
				// 0, not to startAt. An item ready exactly at startAt stays where it is and raises
				// no event.
				if (index > startAt) {
					// The construction is available and index is over the starting index => storing the value.
					queue.RemoveAt(index);
					queue.Insert(0, firstAvailable);
					this.OnCollectionChanged(CollectionChangeAction.Refresh, firstAvailable);
				}
			}
			else
			{				
				firstAvailable = null;
				// Going to next construction element.
				++index;
			}
		}

		return firstAvailable;
	}

	/// <summary>
	/// Returns an XMLSchema to apply on read and write on this instance.
	/// </summary>
	public XmlSchema GetSchema()
	{
		return null;
	}

	/// <summary>
	/// Peek the first construction of the queue.
	/// </summary>
	public Construction Peek()
	{
		if (queue.Count > 0)
		{
			return queue[0];
		}

		return null;
	}

	/// <summary>
	/// Peek a construction of the queue to a index.
	/// </summary>
	/// <returns>The construction at the index.</returns>
	/// <param name="index">Index.</param>
	public Construction PeekAt(int index)
	{
		if (index >= 0 && index < queue.Count)
		{
			return queue[index];
		}

		// Out-of-range indices throw, unlike Peek and Dequeue, which return null on an empty
		// queue.
		throw new IndexOutOfRangeException();
	}

	/// <summary>
	/// Read the data on a XMLSerialization.
	/// </summary>
	public void ReadXml(XmlReader reader)
	{
		// A missing or empty attribute leaves the current OverProduction unchanged.
		string overProductionString = reader.GetAttribute("OverProduction");
		if (false == string.IsNullOrEmpty(overProductionString)) {
			this.OverProduction = float.Parse(overProductionString);
		}

		reader.MoveToContent();
		if (false == reader.IsEmptyElement)
		{
			reader.ReadStartElement();
			reader.MoveToContent();
			// Non-Construction siblings are skipped until a Construction element is found. The
			// loop ends when no further element is found.
			while (XmlNodeType.Element == reader.NodeType && ("Construction" == reader.Name || reader.ReadToNextSibling("Construction")))
			{
				Diagnostics.Assert(null != this.DepartmentOfIndustry);

				string constructibleName = reader.GetAttribute("Constructible");
				ConstructibleElement constructible = this.DepartmentOfIndustry.ResolveConstructibleElementByName(constructibleName);

				if (null != constructible)
				{
					string contextGUID = reader.GetAttribute("Context");
					string constructionTags = reader.GetAttribute("Tags");
					// Progress is required on every resolved entry, because float.Parse throws on
					// a missing attribute.
					float progress = float.Parse (reader.GetAttribute ("Progress"));

					string uidStr = reader.GetAttribute ("UID");
					// A missing UID stays -1. A present but unparsable UID becomes 0, because
					// TryParse writes 0 when it fails.
					int uid = -1;
					if (!string.IsNullOrEmpty (uidStr)) {
						int.TryParse (uidStr, out uid);
					}


					// Create the construction and add it to the queue.
					Construction construction = new Construction(constructible, new Tags(constructionTags), contextGUID, uid);

					construction.Progress = progress;


					// Enqueue raises an Add event for each loaded item, so listeners are notified
					// during loading.
					this.Enqueue(construction);
				}
				else
				{
					// Entries whose constructible name no longer resolves are dropped, so the
					// loaded queue can be shorter than the saved one.
					Diagnostics.LogError("[ConstructionQueue] ReadXml: unable to resolve the constructible element (" + constructibleName + "), construction is lost...");
				}

				// Skip moves past the whole current Construction element, including any children,
				// so the loop condition sees the next sibling.
				reader.Skip();
			}

			reader.MoveToContent();
        }

		// This consumes the end tag, or the single empty element, so the reader is left after the
		// queue element.
		reader.Skip();
	}

	public void RemoveAt(int index)
	{
		if (index >= 0 && index < queue.Count)
		{
			Construction construction = queue[index];
			queue.RemoveAt(index);
			this.OnCollectionChanged(CollectionChangeAction.Remove, construction);
		}
		else
		{
			throw new IndexOutOfRangeException();
		}
	}

	public void WriteOuterXml(XmlWriter writer, string elementName = null)
	{
		Diagnostics.Assert(null != writer);

		// Send the XmlWriter to an empty ConstructionQueue element, or overwrite element with attribute.
		writer.WriteStartElement(string.IsNullOrEmpty(elementName) ? "ConstructionQueue" : elementName);

		// WriteXml will write the inner part in between outer element.
		this.WriteXml(writer);

		// Write inside </ConstructionQueue>.
		writer.WriteEndElement();
	}

	/// <summary>
	/// Writes the XML of this instance.
	/// </summary>
	public void WriteXml(XmlWriter writer)
	{
		Diagnostics.Assert(null != writer);

		// The "R" round-trip format lets float.Parse in ReadXml restore the same value.
		writer.WriteAttributeString("OverProduction", this.OverProduction.ToString("R"));

		if (this.queue.Count > 0)
		{
			// Count is written only for a non-empty queue, and ReadXml does not read it back.
			writer.WriteAttributeString("Count", this.queue.Count.ToString());
			foreach (Construction construction in this.queue)
			{
				writer.WriteStartElement("Construction");

				writer.WriteAttributeString("Constructible", construction.ConstructibleElement.Name);
				writer.WriteAttributeString("Context", construction.ContextString);
				writer.WriteAttributeString("Tags", construction.ConstructionTags.ToString());
				writer.WriteAttributeString("Progress", construction.Progress.ToString("R"));
				writer.WriteAttributeString("UID", construction.UID.ToString());
				writer.WriteEndElement();
			}
		}
	}

	internal void OnCollectionChanged(CollectionChangeAction action, object element) {
		if(CollectionChanged != null) {
			CollectionChanged(this, new CollectionChangeEventArgs(action, element));
		}
	}


	public int GetIndexFromUID(int uid) {
		Diagnostics.Assert (0 <= uid);

		// Returns -1 when no queued construction has this UID.
		return queue.FindIndex ( n => n.UID == uid);
	}
	#endregion
}
