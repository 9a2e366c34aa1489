/*
 * Builds the rows of a tooltip effect list inside a GUI table from simulation data: property
 * values and their modifiers, modifier descriptors, attitude scores, or plain text. Each public
 * GenerateEffect overload works out the numbers, operation signs and scope labels, then hands
 * every row to a CreateEffect overload. CreateEffect takes a pooled row from AddEffectBase and
 * fills in its EffectItem. Rows are child controls of the table and are reused across refreshes.
 * The expected order is Init once, then for each refresh ResetEffects, any number of
 * GenerateEffect calls, and SortEffects. Labels come from the GUI info datatable through
 * ComputeTitle, falling back to a "%<name>Title" key, or from the AGEmanager symbol registry.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class EffectMapper : MonoBehaviour
{
	/// <summary>
	/// These suffixes are appended to a source or scope name before the title lookup. A source "X"
	/// therefore resolves through a separate GUI entry "XCompound" or "XFleet" rather than its own.
	/// </summary>
	private const string CompoundLocalizer = "Compound";
	private const string FleetLocalizer = "Fleet";
	private const string ClassFleetDescriptor = "ClassFleet";
	private const string ClassPlanetDescriptor = "ClassPlanet";
	
	/// <summary>
	/// These are .NET custom numeric format strings. With the value format, 12.34 formats as
	/// "12.3". With the percent format, 0.25 formats as "25%" because the % specifier multiplies by
	/// 100.
	/// </summary>
	private const string ValueFormat = "#####0.#";
	private const string PercentFormat = "#####0%";
	
	private AGEcontrol effectsTable;
	private Transform effectPrefab;
	/// <summary>
	/// Rows in use during the current refresh. Its Count is also the index of the next pooled child
	/// control that AddEffectBase will reuse.
	/// </summary>
	private List<EffectItem> effectsList;
	private IGuiInfoDatatable guiInfoDatatable;
	
	/// <summary>
	/// Names of the planet class descriptor's output properties, filled by Init. GetScope uses them
	/// to add a per-population label to effects aimed at a planet.
	/// </summary>
	private List<string> planetOutputProperties = new List<string>();
	
	/// <summary>
	/// Row width chosen once in Init and applied to every row that AddEffectBase instantiates
	/// later.
	/// </summary>
	private float itemWidth;
	
	/// <summary>
	/// Numeric prefix of each row's sort key. Init sets it to 0 and CreateEffect(string[]) raises
	/// it, but ResetEffects leaves it unchanged.
	/// </summary>
	public float SortingPriority
	{
		get; set;
	}
	
	/// <summary>
	/// Must run before any other member, because it creates the row list and loads the GUI info
	/// datatable that every ComputeTitle call reads. When the simulation descriptor datatable is
	/// missing, guiInfoDatatable and itemWidth stay unset.
	/// </summary>
	public void Init(AGEcontrol effectTable, Transform effectPrefab, string clientName, bool forceOneColumn = false)
	{
		this.effectsTable = effectTable;
		this.effectPrefab = effectPrefab;
		this.effectsList = new List<EffectItem>();
		this.SortingPriority = 0;
		
		IDatatable<SimulationObjectDescriptor> simulationDescriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
		
		if (simulationDescriptorDatatable != null)
		{
			SimulationObjectDescriptor planetDescriptor = simulationDescriptorDatatable.GetValue(ClassPlanetDescriptor);
			
			// Clearing first keeps a second Init call from adding the same property names twice.
			planetOutputProperties.Clear();
			for (int i = 0; i < planetDescriptor.PropertyDescriptors.Count; i++)
			{
				if (planetDescriptor.PropertyDescriptors[i].IsOutput)
				{
					planetOutputProperties.Add(planetDescriptor.PropertyDescriptors[i].Name);
				}
			}
			
			guiInfoDatatable = _Datatables.GetDatatable<IGuiInfoDatatable>();
			
			// One row is instantiated here only to read its default width. It stays under the
			// table as a hidden child, so the first AddEffectBase call reuses it instead of
			// creating a new one.
			Transform effectTransform = Instantiate(this.effectPrefab) as Transform;
			effectTransform.parent = null;
			effectTransform.parent = effectsTable.transform;
			effectTransform.name = "Effect" + effectsList.Count;
			
			AGEcontrol effectElement = effectTransform.GetComponent<AGEcontrol>();
			effectElement.Visible = false;
			effectElement.Init();
			
			AGEformTable table = effectsTable.GetComponent<AGEformTable>();
			// SortEffects relies on this comparer being installed on the table.
			table.ChildrenComparer = new EffectItem.EffectItemComparer();
			
			// Fits three columns if possible, then two, otherwise one. Example with rows 200 wide
			// and spacing 10: a table 650 wide fits 3×200+2×10=620, so rows stay 200. A table 500
			// wide fails that test but fits 2×200+10=410, so rows become 0.5×(500−10)=245. A table
			// 300 wide gives one full-width column.
			if (forceOneColumn)
			{
				itemWidth = effectsTable.Position.width;
			}
			else
			{
				if (effectElement.Position.width*3 + table.HorizontalSpacing * 2 <= effectsTable.Position.width)
				{
					itemWidth = effectElement.Position.width;
				}
				else if (effectElement.Position.width*2 + table.HorizontalSpacing <= effectsTable.Position.width)
				{
					itemWidth = 0.5f * (effectsTable.Position.width - table.HorizontalSpacing);
				}
				else
				{
					itemWidth = effectsTable.Position.width;
				}
			}
			
			effectElement.Position.width = itemWidth;
		}
	}
	
	/// <summary>
	/// Hides every child row without destroying it and empties the in-use list. The next
	/// AddEffectBase calls then reuse children from index 0 upward.
	/// </summary>
	public void ResetEffects()
	{
		effectsList.Clear();
		
		for (int i = 0; i < effectsTable.GetChildrenControls().Count; i++)
		{
			effectsTable.GetChildrenControls()[i].Visible = false;
		}
	}
	
	/// <summary>
	/// Orders the visible rows with the EffectItem comparer installed by Init, using the
	/// SortingElement and SortingPriority values set in CreateEffect.
	/// </summary>
	public void SortEffects()
	{
		AGEformTable table = effectsTable.GetComponent<AGEformTable>();
		table.Sort();
	}
	
	public int GetEffectsCount()
	{
		return effectsList.Count;
	}
	
	
	public void GenerateEffect(string description)
	{
		CreateEffect(description);
	}
	
	/// <summary>
	/// Shows a single provider's modifier, with its origin forced to the provider's descriptor
	/// source. Providers whose descriptor is hidden from tooltips produce nothing. The context
	/// argument is not read.
	/// </summary>
	public void GenerateEffect(SimulationObject context, SimulationObjectPropertyModifierProvider provider)
	{
		if (provider.PropertyModifierDescriptor.TooltipVisibility)
		{
			if (provider.PropertyModifierDescriptor is SimulationObjectPropertyBinaryModifierDescriptor)
			{
				DisplayBinaryModifierDescriptorEffects(provider.DescriptorSource, provider.PropertyModifierDescriptor as SimulationObjectPropertyBinaryModifierDescriptor, provider.Source, true, false);
			}
			else
			{
				DisplayModifierDescriptorEffects(provider.DescriptorSource, provider.PropertyModifierDescriptor, provider.Source, true, false);
			}
		}
	}
	
	/// <summary>
	/// Lists a whole object's properties. A registry entry keyed by the object's class descriptor
	/// name, under the tooltip filter path, can restrict and order the list.
	/// </summary>
	public void GenerateEffect(SimulationObject context, bool displayModifier = false)
	{
		if (context == null)
		{
			return;
		}
		
		StaticString contextDescriptor = context.GetDescriptorNameFromType("Class");
		
		// Fill with Servives
		IGameService gameService = _Services.GetService<IGameService>();
		
		if (gameService != null)
		{
			Registry registry = gameService.GameInfo.Registry;
			
			string tokensString;
			
			// The registry value is a semicolon-separated list of property names, for example
			// "A;B" shows A then B. When an entry exists, the unfiltered listing below is skipped.
			if (registry.TryGetValue("/View/Gui/ToolTips/Filters/" + contextDescriptor.ToString(), out tokensString))
			{
				DisplayFilteredProperties(context, tokensString.Split(';'), displayModifier);
				return;
			}
		}
		
		string scopeTo = string.Empty;
		string scopePer = string.Empty;
		string operation = string.Empty;
		string valueFormat = string.Empty;
		bool roundValue = false;
		
		// Without a filter, every property is listed in collection order. In this path, properties
		// whose value is 0 still produce a row.
		for (int i = 0; i < context.Properties.Count; ++i)
		{
			if (displayModifier)
			{
				GenerateEffect(context, context.Properties[i].Name, false, false, true);
			}
			else
			{
				// Only multiplicative properties force the operation sign to be shown.
				bool forceOperation = context.Properties[i].TooltipOperationType == SimulationObjectPropertyModifierDescriptor.OperationTypes.Multiply;
				
				ComputeOperationTypeToken(context.Properties[i].TooltipOperationType, out operation, out valueFormat, out roundValue);
				CreateEffect(operation, context.Properties[i].Value, context.Properties[i].Name, scopeTo, scopePer, string.Empty, forceOperation, roundValue, valueFormat);
			}
		}
	}
	
	/// <summary>
	///   nominalOnly : only modifier considered as base
	///   additionOnly : do not consider X and / operation
	/// </summary>
	public void GenerateEffect(SimulationObject context, string propertyName, bool nominalOnly = false, bool additionOnly = false, bool diplayModifiers = true, string[] blackList = null, bool max = true)
	{
		// Explains one property's value. It adds an optional base-value row and rows from
		// context-wide or min/max objects, then walks the modifiers in order. Consecutive
		// modifiers with the same operation type are merged per source and flushed as one group
		// when the type changes. Example: two Addition modifiers of 2 and 3 from the same source,
		// followed by a Multiply, yield a single "+5" row for that source before the multiply
		// group starts.
		if (context == null)
		{
			return;
		}
		
		SimulationObjectProperty property = context.GetProperty(propertyName);
		
		if (property == null)
		{
			return;
		}
		
		string scopeTo = string.Empty;
		string scopePer = string.Empty;
		string baseOperation = string.Empty;
		string baseValueFormat = string.Empty;
		bool baseRoundValue = false;
		
		// With modifiers turned off, the result is one row showing the property's final value and
		// nothing else.
		if (!diplayModifiers)
		{
			bool forceOperation = property.TooltipOperationType == SimulationObjectPropertyModifierDescriptor.OperationTypes.Multiply;
			
			ComputeOperationTypeToken(property.TooltipOperationType, out baseOperation, out baseValueFormat, out baseRoundValue);
			CreateEffect(baseOperation, property.Value, property.Name, string.Empty, scopeTo, scopePer, forceOperation, baseRoundValue, baseValueFormat);
			return;
		}
		
		// A base value of 0 adds no row. The max flag also suppresses this row.
		if (property.BaseValue != 0.0f && max)
		{
			CreateEffect(baseOperation, property.BaseValue, string.Empty, propertyName, scopeTo, scopePer, false, true);
		}
		
		DisplayCompound(context, property, propertyName);
		
		List<string> classes = new List<string>();;
		
		Dictionary<string, float> valueByClasses = new Dictionary<string, float>();
		// Starting as Addition means that, if the first visible modifier has another type, the
		// first flush below runs on an empty dictionary and creates nothing.
		SimulationObjectPropertyModifierDescriptor.OperationTypes previousOperationType = SimulationObjectPropertyModifierDescriptor.OperationTypes.Addition;
		
		for (int i= 0; i < property.PropertyModifiers.Count; ++i)
		{
			if (!property.PropertyModifiers[i].TooltipVisibility)
			{
				continue;
			}
			
			// Filter is only Base value are expected
			if (nominalOnly && !property.PropertyModifiers[i].PropertyModifierDescriptor.IsBase)
			{
				continue;
			}
			
			
			// A change of operation type closes the current run. The run is shown under its own
			// sign before the accumulators are reset for the new type.
			if (previousOperationType != property.PropertyModifiers[i].PropertyModifierDescriptor.OperationType)
			{
				DisplayModifiersEffects(previousOperationType, valueByClasses, propertyName, true, additionOnly);
				
				previousOperationType = property.PropertyModifiers[i].PropertyModifierDescriptor.OperationType;
				
				valueByClasses.Clear();
				classes.Clear();
			}
			
			float tempLastComputedValue = 0;
			
			// additionOnly reads IntermediateResult instead of LastComputedValue.
			// DisplayModifiersEffects then labels the whole run as an addition.
			if (additionOnly)
			{
				tempLastComputedValue = property.PropertyModifiers[i].IntermediateResult;
			}
			else
			{
				tempLastComputedValue = property.PropertyModifiers[i].LastComputedValue;
			}
			
			// Modifiers that contributed exactly 0 are left out entirely, so they can neither
			// create a row nor be black-listed.
			if (tempLastComputedValue != 0)
			{
				string currentSource = string.Empty;
				
				// Picks the label the value is grouped under. A binding defined on the context
				// itself is named by its bound property. A class descriptor is named by its name.
				// Any other descriptor is named by its type, so all modifiers of one type share a
				// single row.
				if (context == property.PropertyModifiers[i].Source
				    && property.PropertyModifiers[i].PropertyModifierDescriptor.Value != null
				    && property.PropertyModifiers[i].PropertyModifierDescriptor.Value.StartsWith("$(") )
				{
					currentSource = ComputeBindingGUI(property.PropertyModifiers[i].PropertyModifierDescriptor.Value, null, false);
				}
				else if (property.PropertyModifiers[i].DescriptorSource.Type == "Class")
				{
					currentSource = property.PropertyModifiers[i].DescriptorSource.Name;
				}
				else
				{
					currentSource = property.PropertyModifiers[i].DescriptorSource.Type;
				}
				
				// Black-list entries must match the computed source label exactly, with case
				// counted. Any match drops the modifier.
				if (blackList != null)
				{
					bool found = false;
					
					for (int j = 0; j < blackList.Length; j++)
					{
						if (blackList[j] == currentSource)
						{
							found = true;
						}
					}
					
					if (found)
					{
						continue;
					}
				}
				
				// Extract Compounds.
				if (classes.Contains(currentSource))
				{
					if(valueByClasses.ContainsKey(currentSource))
					{
						tempLastComputedValue += valueByClasses[currentSource];
						valueByClasses.Remove(currentSource);
					}
					
					currentSource += CompoundLocalizer;
				}
				
				
				// Values sharing a source label within one run are summed into one entry.
				if (valueByClasses.ContainsKey(currentSource))
				{
					valueByClasses[currentSource] += tempLastComputedValue;
				}
				else
				{
					valueByClasses.Add(currentSource, tempLastComputedValue);
				}
			}
		}
		
		// Flushes the last run, which no type change has closed.
		DisplayModifiersEffects(previousOperationType, valueByClasses, propertyName, true, additionOnly);
	}
	
	/// <summary>
	/// Describes a descriptor on its own, with no object to resolve bindings against. Bound values
	/// therefore appear as property names rather than numbers.
	/// </summary>
	public void GenerateEffect(SimulationObjectDescriptor descriptor)
	{
		if (descriptor == null)
		{
			return;
		}
		
		for (int i = 0; i < descriptor.PropertyModifierDescriptors.Count; i++)
		{
			if (descriptor.PropertyModifierDescriptors[i].TooltipVisibility)
			{
				if (descriptor.PropertyModifierDescriptors[i] is SimulationObjectPropertyBinaryModifierDescriptor)
				{
					DisplayBinaryModifierDescriptorEffects(descriptor, descriptor.PropertyModifierDescriptors[i] as SimulationObjectPropertyBinaryModifierDescriptor, null, false, false);
				}
				else
				{
					DisplayModifierDescriptorEffects(descriptor, descriptor.PropertyModifierDescriptors[i], null, false, false);
				}
			}
		}
		
		string tTitle;
		string[] tDescriptions;
		
		// The descriptor's extra tooltip description lines, if any, are appended after its
		// modifier rows.
		ComputeTitle(descriptor.Name, out tTitle, out tDescriptions);
		
		if (tDescriptions != null)
		{
			CreateEffect(tDescriptions);
		}
	}
	
	/// <summary>
	/// Same as the descriptor-only overload, but passes a duration and an application scope to
	/// every modifier row. displayScope=false suppresses the from/to labels.
	/// </summary>
	public void GenerateEffect(SimulationObjectDescriptor descriptor, int duration, string applicationScope = "", bool displayScope = true)
	{
		if (descriptor == null)
		{
			return;
		}
		
		for (int i = 0; i < descriptor.PropertyModifierDescriptors.Count; i++)
		{
			if (descriptor.PropertyModifierDescriptors[i].TooltipVisibility)
			{
				if (descriptor.PropertyModifierDescriptors[i] is SimulationObjectPropertyBinaryModifierDescriptor)
				{
					DisplayBinaryModifierDescriptorEffects(descriptor, descriptor.PropertyModifierDescriptors[i] as SimulationObjectPropertyBinaryModifierDescriptor, null, false, false, duration, applicationScope, displayScope);
				}
				else
				{
					DisplayModifierDescriptorEffects(descriptor, descriptor.PropertyModifierDescriptors[i], null, false, false, duration, applicationScope, displayScope);
				}
			}
		}
		
		string tTitle;
		string[] tDescriptions;
		
		ComputeTitle(descriptor.Name, out tTitle, out tDescriptions);
		
		if (tDescriptions != null)
		{
			CreateEffect(tDescriptions);
		}
	}
	
	/// <summary>
	/// Describes a descriptor as applied to a parent object, so bindings resolve to the parent's
	/// property values. A null parent falls back to the descriptor-only overload.
	/// </summary>
	public void GenerateEffect(SimulationObjectDescriptor descriptor, SimulationObject parent, bool forceOrigin = false, bool displayParentModifier = false, bool isNominalOnly = false, bool checkPathValidity = false)
	{
		if (descriptor == null)
		{
			return;
		}
		
		if (parent == null)
		{
			GenerateEffect(descriptor);
			return;
		}
		
		StaticString contextDescriptor = parent.GetDescriptorNameFromType("Class");
		
		for (int i = 0; i < descriptor.PropertyModifierDescriptors.Count; i++)
		{
			if (!descriptor.PropertyModifierDescriptors[i].TooltipVisibility)
			{
				continue;
			}
			
			// Unless displayParentModifier is set, modifiers whose path ends at the parent's own
			// class are skipped. When checkPathValidity is set, the path must also be valid for
			// the parent.
			if (displayParentModifier || !descriptor.PropertyModifierDescriptors[i].Path.ContainsAt(contextDescriptor, descriptor.PropertyModifierDescriptors[i].Path.Length - 1))
			{
				if (!checkPathValidity || descriptor.PropertyModifierDescriptors[i].Path.CheckValidity(parent))
				{
					if (descriptor.PropertyModifierDescriptors[i] is SimulationObjectPropertyBinaryModifierDescriptor)
					{
						DisplayBinaryModifierDescriptorEffects(descriptor, descriptor.PropertyModifierDescriptors[i] as SimulationObjectPropertyBinaryModifierDescriptor, parent, forceOrigin, isNominalOnly);
					}
					else
					{
						DisplayModifierDescriptorEffects(descriptor, descriptor.PropertyModifierDescriptors[i], parent, forceOrigin, isNominalOnly);
					}
				}
			}
		}
	}
	
	/// <summary>
	/// Shows only the modifiers whose binding reads usedPropertyName. For binary modifiers, a match
	/// on either side is enough. The descriptions are appended at the end whether or not any
	/// modifier matched.
	/// </summary>
	public void GenerateEffect(SimulationObjectDescriptor descriptor, SimulationObject parent, string usedPropertyName)
	{
		if (descriptor == null)
		{
			return;
		}
		
		for (int i = 0; i < descriptor.PropertyModifierDescriptors.Count; i++)
		{
			if (!descriptor.PropertyModifierDescriptors[i].TooltipVisibility)
			{
				continue;
			}
			
			if (descriptor.PropertyModifierDescriptors[i] is SimulationObjectPropertyBinaryModifierDescriptor)
			{
				SimulationObjectPropertyBinaryModifierDescriptor binaryDescriptor = (descriptor.PropertyModifierDescriptors[i] as SimulationObjectPropertyBinaryModifierDescriptor);
				string left = GetPropertyNameFromBinding(binaryDescriptor.Left);
				string right = GetPropertyNameFromBinding(binaryDescriptor.Right);
				
				if (left.Equals(usedPropertyName) || right.Equals(usedPropertyName))
				{
					DisplayBinaryModifierDescriptorEffects(descriptor, descriptor.PropertyModifierDescriptors[i] as SimulationObjectPropertyBinaryModifierDescriptor, parent, false, false);
				}
			}
			else
			{
				// A modifier without a value maps to an empty name. A literal number maps to its
				// own trimmed text, so only a binding such as "$(Name)" matches a real property
				// name.
				string propertyUsedName = descriptor.PropertyModifierDescriptors[i].Value != null ? GetPropertyNameFromBinding(descriptor.PropertyModifierDescriptors[i].Value) : string.Empty;
				
				if (propertyUsedName.Equals(usedPropertyName))
				{
					DisplayModifierDescriptorEffects(descriptor, descriptor.PropertyModifierDescriptors[i], parent, false, false);
				}
			}
		}
		
		string tTitle;
		string[] tDescriptions;
		
		ComputeTitle(descriptor.Name, out tTitle, out tDescriptions);
		
		if (tDescriptions != null)
		{
			CreateEffect(tDescriptions);
		}
	}
	
	/// <summary>
	/// One row per score type. Scores with magnitude below 1 are skipped, so 0.6 and −0.9 are
	/// dropped while −2 is listed. Every listed row gets the "+" token with the operation forced
	/// and the value rounded.
	/// </summary>
	public void GenerateEffect(Attitude attitude)
	{
		foreach(KeyValuePair<StaticString, float> item in attitude.ScoreByType)
		{
			if (Mathf.Abs(item.Value) < 1)
			{
				continue;
			}
			
			CreateEffect("+", item.Value, item.Key, string.Empty, string.Empty, string.Empty, true, true);
		}
	}
	
	#region Private methods
	
	private void DisplayFilteredProperties(SimulationObject context, string[] filters, bool displayModifier)
	{
		string scopeTo = string.Empty;
		string scopePer = string.Empty;
		string operation = string.Empty;
		string valueFormat = string.Empty;
		bool roundValue = false;
		
		for (int i = 0; i < filters.Length; ++i)
		{
			SimulationObjectProperty property = context.GetProperty(filters[i]);
				
			if (property != null)
			{
				// Each filtered property either expands into its modifier breakdown or, when its
				// value is non-zero, gives one row with its final value. Names not found on the
				// context are ignored.
				if (displayModifier)
				{
					GenerateEffect(context, property.Name, false, false, true);
				}
				else if (property.Value != 0)
				{
					bool forceOperation = property.TooltipOperationType == SimulationObjectPropertyModifierDescriptor.OperationTypes.Multiply;
					
					ComputeOperationTypeToken(property.TooltipOperationType, out operation, out valueFormat, out roundValue);
					CreateEffect(operation, property.Value, property.Name, string.Empty, scopeTo, scopePer, forceOperation, roundValue, valueFormat);
				}
			}
		}
	}

	/// <summary>
	/// Dispatches on the form of the modifier value. A number is shown directly. A "$(" binding is
	/// resolved or named. Anything else, or an empty value, only logs a warning and adds no row.
	/// </summary>
	private void DisplayModifierDescriptorEffects(SimulationObjectDescriptor source, SimulationObjectPropertyModifierDescriptor modifierDescriptor, SimulationObject parent, bool forceOrigin, bool isNominalOnly, int duration = 0, string applicationScope = "", bool displayScope = true)
	{
		string value = modifierDescriptor.Value;
		
		// Null 
		if (string.IsNullOrEmpty(value))
		{
			Diagnostics.LogWarning("Null value for modifier descriptor with target property " + modifierDescriptor.TargetProperty);
			return;
		}
		
		float floatValue;
		
		// Float
		if (float.TryParse(value, out floatValue))
		{
			// float.TryParse runs before the binding test, so any value that parses as a number is
			// treated as a literal.
			DisplayFloatEffect(source, modifierDescriptor, floatValue, forceOrigin, duration, applicationScope, displayScope);
		}
		else if (value.StartsWith("$("))
		{
			// Binding
			DisplayBindingEffect(source, modifierDescriptor, value, parent, forceOrigin, isNominalOnly, duration, applicationScope, displayScope);
		}
		else
		{
			Diagnostics.LogWarning("[GameElementToolTip] GenerateEffect(Descriptor) : unknown value in the descriptor.");
		}
	}
	
	/// <summary>
	/// Shows a two-operand modifier. The outer OperationType gives the sign and format, and
	/// BinaryOperationType combines Left and Right. When both operands resolve to numbers, a single
	/// combined value is shown. Otherwise the row shows the left value, or the text "Left op
	/// Right".
	/// </summary>
	private void DisplayBinaryModifierDescriptorEffects(SimulationObjectDescriptor source, SimulationObjectPropertyBinaryModifierDescriptor binaryModifierDescriptor, SimulationObject parent, bool forceOrigin, bool isNominalOnly, int duration = 0, string applicationScope = "", bool displayScope = true)
	{
		string left = binaryModifierDescriptor.Left;
		string right = binaryModifierDescriptor.Right;
		
		// Null 
		if (string.IsNullOrEmpty(left))
		{
			Diagnostics.LogWarning("Null Left value for modifier descriptor with target property " + binaryModifierDescriptor.TargetProperty);
			return;
		}
		// Null 
		if (string.IsNullOrEmpty(right))
		{
			Diagnostics.LogWarning("Null right value for modifier descriptor with target property " + binaryModifierDescriptor.TargetProperty);
			return;
		}
		
		string tooltipTargetProperty;
		string tooltipCondition;
		ComputeTitle(binaryModifierDescriptor.TargetProperty, out tooltipTargetProperty, out tooltipCondition);
		
		// initial operation.
		string operation = string.Empty;
		string valueFormat = string.Empty;
		bool roundValue = true;
		// The returned identity (0 for additive types, 1 for multiply and divide) lets a combined
		// value that changes nothing be skipped.
		float value = ComputeOperationTypeToken(binaryModifierDescriptor.OperationType, out operation, out valueFormat, out roundValue);
		
		// total operation
		string binaryOperation = string.Empty;
		string binaryValueFormat = string.Empty;
		bool binaryRoundValue = true;
		ComputeOperationTypeToken(binaryModifierDescriptor.BinaryOperationType, out binaryOperation, out binaryValueFormat, out binaryRoundValue);
		
		string scopeTo = string.Empty;
		string scopePer = string.Empty;
		string from = string.Empty;
		
		// Get scope.
		if (displayScope)
		{
			if (forceOrigin)
			{
				from = source.Type;
				
				if (from == "Class")
				{
					from = source.Name;
				}
				
				ComputeTitle(from, out from);
			}
			else
			{
				GetScope(binaryModifierDescriptor.Path, binaryModifierDescriptor.TargetProperty, out scopeTo, out scopePer);
			}
		}
		
		// Each operand resolves to NaN when it is neither a number nor a binding readable from the
		// parent, for example any binding when parent is null.
		float fLeft = GetFloatFromValue(left, parent, isNominalOnly);
		float fRight = GetFloatFromValue(right, parent, isNominalOnly);
		if (!float.IsNaN(fLeft) && !float.IsNaN(fRight))
		{
			float effectValue = ComputeValue(binaryModifierDescriptor.BinaryOperationType, fLeft, fRight);
			// Example: Left "2" and Right "3" under Multiply give 6. Under an outer Multiply, a
			// combined value of 1 would be skipped as a no-op.
			if (value != effectValue)
			{
				CreateEffect(operation, effectValue, binaryModifierDescriptor.TargetProperty, scopePer, from, scopeTo, true, roundValue, valueFormat, string.Empty, string.Empty, tooltipCondition, duration, applicationScope);
			}
		}
		else
		{
			left = GetPropertyNameFromBinding(left);
			right = GetPropertyNameFromBinding(right);
			
			// Example with no parent: Left "2", Right "$(Population)", multiply. Right resolves to
			// NaN, so the row shows 2 with the Population symbol as its "per" label. The per label
			// is skipped when the right side is the effective count.
			if (binaryModifierDescriptor.BinaryOperationType == SimulationObjectPropertyModifierDescriptor.OperationTypes.Multiply && string.IsNullOrEmpty(scopePer) && (StaticString)right != SimulationObjectProperties.EffectiveCount)
			{
				scopePer = ComputePropertySymbol(right);
			}
			
			if (!float.IsNaN(fLeft))
			{
				CreateEffect(operation, fLeft, binaryModifierDescriptor.TargetProperty, scopePer, from, scopeTo, true, roundValue, valueFormat, string.Empty, string.Empty, string.Empty, duration, applicationScope);
			}
			else
			{
				// Neither side is numeric, so the row is text built from the localized operand
				// names joined by the binary sign.
				string effectValue = AGEcontrol.Localiser.LocalizeString(left) + " " + binaryOperation + " " + AGEcontrol.Localiser.LocalizeString(right);
				CreateEffect(operation, effectValue, binaryModifierDescriptor.TargetProperty, scopePer, from, scopeTo, true, string.Empty, string.Empty, tooltipCondition, duration, applicationScope);
			}
		}
	}
	
	/// <summary>
	/// Turns an operand into a number. A numeric string parses directly. A binding reads the named
	/// property from the context, using its base or current value and 0 when the property is
	/// absent. Anything else, including a binding with no context, gives NaN.
	/// </summary>
	private float GetFloatFromValue(string value, SimulationObject context, bool isNominalOnly)
	{
		float floatValue = float.NaN;
		if (!float.TryParse(value, out floatValue))
		{
			if (value.StartsWith("$(") && context != null)
			{
				value = GetPropertyNameFromBinding(value);
				
				if (isNominalOnly)
				{
					floatValue = context.GetPropertyBaseValue(value, 0.0f);
				}
				else
				{
					floatValue = context.GetPropertyValue(value, 0.0f);
				}
			}
			else 
			{
				// This reset is needed because a failed float.TryParse has already overwritten
				// floatValue with 0. NaN is what tells callers that the operand could not be
				// resolved.
				floatValue = float.NaN;
			}
		}
		
		return floatValue;
	}
	
	/// <summary>
	/// Applies the binary operation to the two operands. Any type not listed leaves the result at
	/// 0. Float division by zero follows IEEE rules, giving infinity or NaN rather than throwing.
	/// </summary>
	private float ComputeValue(SimulationObjectPropertyModifierDescriptor.OperationTypes operationType, float left, float right)
	{
		float value = 0.0f;
		
		switch (operationType)
		{
			case SimulationObjectPropertyModifierDescriptor.OperationTypes.Addition:
				value = left + right;
				break;
			
			case SimulationObjectPropertyModifierDescriptor.OperationTypes.Substraction:
				value = left - right;
				break;
			
			case SimulationObjectPropertyModifierDescriptor.OperationTypes.Multiply:
				value = left * right;
				break;
			
			case SimulationObjectPropertyModifierDescriptor.OperationTypes.Divide:
				value = left / right;
				break;
					
			case SimulationObjectPropertyModifierDescriptor.OperationTypes.Percent:
				value = left + right;
				value *= 100;
				break;
		}
		
		return value;
	}
	
	/// <summary>
	/// Shows a literal numeric modifier. A value equal to the operation's identity (adding 0,
	/// multiplying by 1) creates no row.
	/// </summary>
	private void DisplayFloatEffect(SimulationObjectDescriptor source, SimulationObjectPropertyModifierDescriptor modifierDescriptor, float value, bool forceOrigin, int duration = 0, string applicationScope = "", bool displayScope = true)
	{
		// Data
		string tooltipTitle;
		string tooltipCondition;
		ComputeTitle(modifierDescriptor.TargetProperty, out tooltipTitle, out tooltipCondition);
		
		string operation = string.Empty;
		string valueFormat = string.Empty;
		bool roundValue = true;
		float initialValue = ComputeOperationTypeToken(modifierDescriptor.OperationType, out operation, out valueFormat, out roundValue);
		
		string scopeTo = string.Empty;
		string from = string.Empty;
		string scopePer = string.Empty;
		
		// Get scope.
		if (displayScope)
		{
			if (forceOrigin)
			{
				from = source.Type;
				
				if (from == "Class")
				{
					from = source.Name;
				}
				
				ComputeTitle(from, out from);
			}
			else
			{
				GetScope(modifierDescriptor.Path, modifierDescriptor.TargetProperty, out scopeTo, out scopePer);
			}
		}
		
		// Exact float comparison: only the identity value itself is suppressed, so 1.0001 under
		// Multiply still shows.
		if (initialValue != value)
		{
			CreateEffect(operation, value, modifierDescriptor.TargetProperty, scopePer, from, scopeTo, true, roundValue, valueFormat, string.Empty, string.Empty, tooltipCondition, duration, applicationScope);
		}
	}
	
	/// <summary>
	/// Shows a bound modifier. With a parent, the binding becomes a number and no-op values are
	/// skipped. Without one, the row shows the bound property's name as text.
	/// </summary>
	private void DisplayBindingEffect(SimulationObjectDescriptor source, SimulationObjectPropertyModifierDescriptor modifierDescriptor, string binding, SimulationObject parent, bool forceOrigin, bool isNominalOnly, int duration = 0, string applicationScope = "", bool displayScope = true)
	{
		// Data
		string tooltipTitle;
		string tooltipCondition;		ComputeTitle(modifierDescriptor.TargetProperty, out tooltipTitle, out tooltipCondition);
		
		string propertyValue = string.Empty;
		
		string scopeTo = string.Empty;
		string from = string.Empty;
		string scopePer = string.Empty;
		
		string operation = string.Empty;
		string valueFormat= string.Empty;
		bool roundValue = true;
		
		float initialValue = ComputeOperationTypeToken (modifierDescriptor.OperationType, out operation, out valueFormat, out roundValue);
		
		// Get scope.
		if (displayScope)
		{
			if (forceOrigin)
			{
				from = source.Type;
				
				if (from == "Class")
				{
					from = source.Name;
				}
				
				ComputeTitle(from, out from);
			}
			else
			{
				GetScope(modifierDescriptor.Path, modifierDescriptor.TargetProperty, out scopeTo, out scopePer);
			}
		}
		
		// An unreadable binding becomes NaN here. NaN never equals the identity value, so such a
		// binding still produces a row.
		if (parent != null)
		{
			float floatValue = GetFloatFromValue(binding, parent, isNominalOnly);
			
			if (initialValue == floatValue)
			{
				return;
			}
			
			CreateEffect(operation, floatValue, modifierDescriptor.TargetProperty, scopePer, from, scopeTo, true, roundValue, valueFormat, string.Empty, string.Empty, string.Empty, duration, applicationScope);
		}
		else
		{
			propertyValue = ComputeBindingGUI(binding, parent, isNominalOnly);
			CreateEffect(operation, propertyValue, modifierDescriptor.TargetProperty, scopePer, from, scopeTo, true, string.Empty, string.Empty, string.Empty, duration, applicationScope);
		}
	}
	
	/// <summary>
	/// Derives the "to" and "per" labels from a modifier path. "to" comes from the last segment. A
	/// "Fleet" or "Compound" suffix marks paths that go beyond the first real step. "per" names
	/// population for planet output properties.
	/// </summary>
	private void GetScope(SimulationObjectPropertyPath path, string targetProperty, out string to, out string per)
	{
		to = string.Empty;
		per = string.Empty;
		
		if (0 < path.Length)
		{
			// The last segment may list several names separated by commas, and the last of them is
			// used. For example, "A,B" gives "B".
			string pathTo = path[path.Length - 1];
			string[] sources = pathTo.Split(',');
			
			if (sources.Length > 0)
			{
				to = sources[sources.Length - 1];
			}
			
			// A leading Parent, ParentRecursive or Root step is not counted as a real step.
			// Example: a two-segment path that does not start with one of these gets the suffix,
			// while a path starting with Parent needs three segments to get it.
			int start = 1;
			if (path.ContainsAt(SimulationObjectPropertyPath.Parent, 0)
				|| path.ContainsAt(SimulationObjectPropertyPath.ParentRecursive, 0)
				|| path.ContainsAt(SimulationObjectPropertyPath.Root, 0))
			{
				start++;
			}
			
			if (start < path.Length)
			{
				if (path.Contains(ClassFleetDescriptor))
				{
					to = to + FleetLocalizer;
				}
				else
				{
					to = to + CompoundLocalizer;
				}
			}
			
			ComputeTitle(to, out to);
			
			// Applies only when the target segment mentions the planet class and the target
			// property is one of the planet outputs collected in Init.
			if (pathTo.Contains(ClassPlanetDescriptor) && planetOutputProperties.Contains(targetProperty))
			{
				per = ComputePropertySymbol(SimulationObjectProperties.Population);
			}
		}
		else
		{
			// An empty path yields this localization key as its "to" label.
			to = "%PathEmpty";
		}
	}
	
	/// <summary>
	/// Maps an operation type to its display sign and value format, and returns its identity value.
	/// Multiply and Divide return 1, while Addition, Substraction and Percent return 0. Unknown
	/// types give an empty sign. Rounding is always reported as off.
	/// </summary>
	private float ComputeOperationTypeToken(SimulationObjectPropertyModifierDescriptor.OperationTypes operationType, out string operation, out string valueFormat, out bool round)
	{
		float value = 0f;
		round = false;
		valueFormat = ValueFormat;
		
		switch (operationType)
		{
			case SimulationObjectPropertyModifierDescriptor.OperationTypes.Percent:
				operation = "+";
				valueFormat = PercentFormat;
				break;
			
			case SimulationObjectPropertyModifierDescriptor.OperationTypes.Addition:
				operation = "+";
				break;
			
			case SimulationObjectPropertyModifierDescriptor.OperationTypes.Substraction:
				operation = "-";
				break;
			
			case SimulationObjectPropertyModifierDescriptor.OperationTypes.Multiply:
				operation = "x";
				value = 1.0f;
				break;
			
			case SimulationObjectPropertyModifierDescriptor.OperationTypes.Divide:
				operation = "/";
				value = 1.0f;
				break;
				
			default:
				operation = string.Empty;
				break;
		}
		
		return value;
	}
	
	/// <summary>
	/// With a parent, the binding becomes its resolved value formatted with valueFormat; the empty
	/// default uses the standard ToString. Without a parent, only the bare property name is
	/// returned.
	/// </summary>
	private string ComputeBindingGUI(string binding, SimulationObject parent, bool isNominalOnly, string valueFormat = "")
	{
		if (parent != null)
		{
			binding = GetFloatFromValue(binding, parent, isNominalOnly).ToString(valueFormat);
		}
		else 
		{
			binding = GetPropertyNameFromBinding(binding);
		}
		
		return binding;
	}
	
	/// <summary>
	/// Extracts the property name from a binding. For example, " $(Food) " trims to "$(Food)", the
	/// first ")" after index 2 is at 6, and Substring(2, 4) gives "Food". Text not starting with
	/// "$" is returned trimmed but otherwise unchanged.
	/// </summary>
	private string GetPropertyNameFromBinding(string binding)
	{
		string tempValue = binding.Trim();
		if (tempValue.StartsWith("$"))
		{
			int valueEnd = tempValue.IndexOf(")", 2);
			
			if (valueEnd == -1)
				valueEnd = tempValue.Length - 1;
			
			tempValue = tempValue.Substring(2, valueEnd - 2);
		}
		return tempValue;
	}
	
	/// <summary>
	/// Emits one row per source in a merged run, using the run's sign and format. isFrom decides
	/// whether the translated source label fills the "from" slot or the "to" slot of the row.
	/// </summary>
	private void DisplayModifiersEffects(SimulationObjectPropertyModifierDescriptor.OperationTypes operationType, Dictionary<string, float> valueByClasses, string element, bool isFrom, bool additionOnly)
	{
		
		string operation = string.Empty;
		string valueFormat = string.Empty;
		bool round = true;
		
		string scopeTo = string.Empty;
		string scopePer = string.Empty;
		
		// Try to find initial value (Without that loop.)
		if (additionOnly
		    && operationType != SimulationObjectPropertyModifierDescriptor.OperationTypes.Addition
		    && operationType != SimulationObjectPropertyModifierDescriptor.OperationTypes.Substraction)
		{
			// IntermediateResult values are additive contributions, so in additionOnly mode the
			// run is shown under the Addition sign whatever its real type.
			operationType = SimulationObjectPropertyModifierDescriptor.OperationTypes.Addition;
		}
		
		float initial = ComputeOperationTypeToken(operationType, out operation, out valueFormat, out round);
		
		string from = string.Empty;
		
		foreach (KeyValuePair<string, float> valueByClass in valueByClasses)
		{
			// Sources whose summed value equals the identity (0 for additions, 1 for
			// multiplications) add nothing and get no row.
			if (valueByClass.Value == initial)
			{
				continue;
			}
			
			ComputeTitle(valueByClass.Key, out from);
			
			if (isFrom)
			{
				CreateEffect(operation, valueByClass.Value, element, scopeTo, from, scopePer, true, round, valueFormat);
			}
			else
			{
				CreateEffect(operation, valueByClass.Value, element, scopeTo, scopePer, from, true, round, valueFormat);
			}
		}
	}
	
	/// <summary>
	/// Adds rows for properties computed over the context's child objects. A context-wide property
	/// gets one summed row per child class. A max property gets one row for the highest child and
	/// its class, and a min property one row for the lowest. A property with none of these flags
	/// adds nothing.
	/// </summary>
	private void DisplayCompound(SimulationObject context, SimulationObjectProperty property, string element)
	{
		string scopeTo = string.Empty;
		string scopePer = string.Empty;
		string valueFormat = "+";
		
		// Contextual property.
		Dictionary<StaticString, float> valueByClasses = new Dictionary<StaticString, float>();
		
		// Child values of exactly 0 are left out. Each class label gets the compound suffix, so
		// its title comes from the compound GUI entry.
		if (property.HasAnyFlag(SimulationObjectPropertyDescriptor.SimulationObjectPropertyBitField.ContextWideProperty))
		{
			for (int i = 0; i < context.Objects.Count; ++i)
			{
				float currentSum = context.Objects[i].GetPropertyValue(property.Name, 0.0f);
				
				if (currentSum  != 0)
				{
					string objectSource = context.Objects[i].GetDescriptorNameFromType("Class");
					objectSource += CompoundLocalizer;
					
					if (valueByClasses.ContainsKey(objectSource))
					{
						valueByClasses[objectSource] += currentSum ;
					}
					else
					{
						valueByClasses.Add(objectSource, currentSum );
					}
				}
			}
			
			string from;
			
			foreach(KeyValuePair<StaticString, float> valueByClass in valueByClasses)
			{
				ComputeTitle(valueByClass.Key, out from);
				CreateEffect(valueFormat, valueByClass.Value, element, scopeTo, from, scopePer, true, true);
			}
			
		}
		// Supremum for ContextMaxProperty in relation to their name.
		else if (property.HasAnyFlag(SimulationObjectPropertyDescriptor.SimulationObjectPropertyBitField.ContextMaxProperty))
		{
			// Ties keep the first child found, because the comparison is strict. With no children,
			// the row shows float.MinValue and an empty source name.
			float currentMax = float.MinValue;
			string currentSourceName = string.Empty;
			
			for (int i = 0; i < context.Objects.Count; ++i)
			{
				float gcpValue = context.Objects[i].GetPropertyValue(property.Name, 0.0f);
				
				if (currentMax < gcpValue)
				{
					currentMax = gcpValue;
					currentSourceName = context.Objects[i].GetDescriptorNameFromType("Class");
				}
			}
			
			string from;
			ComputeTitle(currentSourceName, out from);
			
			
			CreateEffect(valueFormat, currentMax, element, scopeTo, from, scopePer, true, true);
		}
		// Infimum for Context

		else if (property.HasAnyFlag(SimulationObjectPropertyDescriptor.SimulationObjectPropertyBitField.ContextMinProperty))
		{
			// Mirrors the max case: ties keep the first child, and with no children the row shows
			// float.MaxValue.
			float currentMin = float.MaxValue;
			string currentSourceName = string.Empty;
			
			for (int i = 0; i < context.Objects.Count; ++i)
			{
				float gcpValue = context.Objects[i].GetPropertyValue(property.Name, 0.0f);
				
				if (currentMin > gcpValue)
				{
					currentMin = gcpValue;
					currentSourceName = context.Objects[i].GetDescriptorNameFromType("Class");
				}
			}
			
			string from;
			ComputeTitle(currentSourceName, out from);
			
			CreateEffect(valueFormat, currentMin, element, scopeTo, from, scopePer, true, true);
		}
	}
	
	/// <summary>
	/// Creates a numeric row. The sort key joins SortingPriority and the raw element name, and the
	/// value is the secondary sort priority. The element name is only translated into a symbol or
	/// title after the key is taken.
	/// </summary>
	private void CreateEffect(string operation, float value, string element, string per, string from, string to, bool forceOperation, bool roundValue, string valueFormat = "", string baseOperation = "", string baseValue = "", string condition = "", int duration = 0, string applicationScope = "")
	{
		EffectItem effectItem = AddEffectBase();
		// The float converts to text before concatenation, so with SortingPriority 0 and element
		// "Food" the key is "0Food".
		effectItem.SortingElement = SortingPriority + element;
		effectItem.SortingPriority = value;
		element =  ComputePropertySymbol(element);
		
		effectItem.SetEffect(operation, value, element, per, from, to, baseOperation, baseValue, condition, forceOperation, roundValue, valueFormat, duration, applicationScope);
	}
	
	/// <summary>
	/// Creates a row whose value is text, such as a property name or "A x B". Its numeric sort
	/// priority is fixed at 0.
	/// </summary>
	private void CreateEffect(string operation, string value, string element, string per, string from, string to, bool forceOperation, string baseOperation = "", string baseValue = "", string condition = "", int duration = 0, string applicationScope = "")
	{
		EffectItem effectItem = AddEffectBase();
		effectItem.SortingElement = SortingPriority + element;
		effectItem.SortingPriority = 0;
		element = ComputePropertySymbol(element);
		
		effectItem.SetEffect(operation, value, element, per, from, to, baseOperation, baseValue, condition, forceOperation, duration, applicationScope);
	}
	
	/// <summary>
	/// Each description line raises SortingPriority by 0.001, so consecutive lines get increasing
	/// keys "0", "0.001", "0.002" and so on. The raised value also carries into later rows' keys.
	/// </summary>
	private void CreateEffect(string[] descriptions)
	{
		for (int i = 0; i < descriptions.Length; i++)
		{
			CreateEffect(descriptions[i]);
			SortingPriority += 0.001f;
		}
	}
	
	/// <summary>
	/// A plain text row whose sort key is just the current SortingPriority.
	/// </summary>
	private void CreateEffect(string description)
	{
		EffectItem effectItem = AddEffectBase();
		effectItem.SortingElement = SortingPriority.ToString();
		
		effectItem.SetEffect(description);
	}
	
	/// <summary>
	/// Returns the next row from the table's child pool and marks it visible and in use. When every
	/// existing child is already in use, a new one is instantiated under the table, named by its
	/// index and given the width chosen in Init.
	/// </summary>
	private EffectItem AddEffectBase()
	{
		AGEcontrol textElement;
		EffectItem effectItem;
		
		// Index effectsList.Count is the first unused child, because rows are always taken from
		// the front and ResetEffects empties the list without removing children.
		if (effectsTable.GetChildrenControls().Count <= effectsList.Count)
		{
			Transform effectTransform = Instantiate(effectPrefab) as Transform;
			effectTransform.parent = null;
			effectTransform.parent = effectsTable.transform;
			effectTransform.name = "Effect" + effectsList.Count;
			
			textElement = effectTransform.GetComponent<AGEcontrol>();
			textElement.Position.width = itemWidth;
			textElement.Init();
			
			effectItem = effectTransform.GetComponent<EffectItem>();
		}
		else
		{
			textElement = effectsTable.GetChildrenControls()[effectsList.Count];
			effectItem = textElement.GetComponent<EffectItem>();
		}
		
		// Reused rows are initialised again too, so nothing from a previous refresh is relied on
		// before SetEffect runs.
		effectItem.Init(effectsTable.Z);
		
		textElement.Visible = true;
		effectsList.Add(effectItem);
		return effectItem;
	}
	
	/// <summary>
	/// A symbol registered with AGEmanager takes priority over the GUI title lookup.
	/// </summary>
	private string ComputePropertySymbol(string propertyName)
	{
		string symbol = null;
		
		if (AGEmanager.Instance.HasSymbol(propertyName))
		{
			symbol = AGEmanager.Instance.FetchSymbol(propertyName);
		}
		else
		{
			ComputeTitle(propertyName, out symbol);
		}
		
		return symbol;
	}
	#endregion
	#region Private method
	
	/// <summary>
	/// Resolves a display title and optional description lines. The title comes from the tooltip
	/// title, then the element title, then the key "%" + guiName + "Title"; for example, an unknown
	/// "Food" gives "%FoodTitle". Descriptions stay null unless the tooltip has at least one, and
	/// callers use that null to add no rows.
	/// </summary>
	private void ComputeTitle(string guiName, out string tooltipTitle, out string[] tooltipDescription)
	{
		tooltipTitle = string.Empty;
		tooltipDescription = null;
		
		_GuiDatatableElement guiDatatableElement = guiInfoDatatable.GetValue(guiName);
		
		if (guiDatatableElement != null)
		{
			if (guiDatatableElement.Tooltip != null)
			{
				if (!string.IsNullOrEmpty(guiDatatableElement.Tooltip.Title))
				{
					tooltipTitle = guiDatatableElement.Tooltip.Title;
				}
				
				if (guiDatatableElement.Tooltip.Descriptions != null && guiDatatableElement.Tooltip.Descriptions.Length > 0)
				{
					tooltipDescription = guiDatatableElement.Tooltip.Descriptions;
				}
			}
			
			if (string.IsNullOrEmpty(tooltipTitle))
			{
				tooltipTitle = guiDatatableElement.Title;
			}
		}
		
		if (string.IsNullOrEmpty(tooltipTitle))
		{
			// This fallback also covers an entry that exists but has empty titles.
			tooltipTitle = "%" + guiName + "Title";
		}
	}
	
	/// <summary>
	/// Same title order as above. The tooltip's condition text is returned as well, and is empty
	/// when the tooltip has none.
	/// </summary>
	private void ComputeTitle(string guiName, out string tooltipTitle, out string tooltipCondition)
	{
		tooltipTitle = string.Empty;
		tooltipCondition =  string.Empty;
		
		_GuiDatatableElement guiDatatableElement = guiInfoDatatable.GetValue(guiName);
		
		if (guiDatatableElement != null)
		{
			if (guiDatatableElement.Tooltip != null)
			{
				if (!string.IsNullOrEmpty(guiDatatableElement.Tooltip.Title))
				{
					tooltipTitle = guiDatatableElement.Tooltip.Title;
				}
				
				if (!string.IsNullOrEmpty(guiDatatableElement.Tooltip.Condition))
				{
					tooltipCondition = guiDatatableElement.Tooltip.Condition;
				}
			}
			
			if (string.IsNullOrEmpty(tooltipTitle))
			{
				tooltipTitle = guiDatatableElement.Title;
			}
		}
		
		if (string.IsNullOrEmpty(tooltipTitle))
		{
			tooltipTitle = "%" + guiName + "Title";
		}
	}
	
	
	/// <summary>
	/// Title-only variant with the same order: tooltip title, element title, then the
	/// "%&lt;name&gt;Title" key.
	/// </summary>
	private void ComputeTitle(string guiName, out string tooltipTitle)
	{
		tooltipTitle = string.Empty;
		
		_GuiDatatableElement guiDatatableElement = guiInfoDatatable.GetValue(guiName);
		
		if (guiDatatableElement != null)
		{
			if (guiDatatableElement.Tooltip != null && !string.IsNullOrEmpty(guiDatatableElement.Tooltip.Title))
			{
				tooltipTitle = guiDatatableElement.Tooltip.Title;
			}
			
			if (string.IsNullOrEmpty(tooltipTitle))
			{
				tooltipTitle = guiDatatableElement.Title;
			}
		}
		
		if (string.IsNullOrEmpty(tooltipTitle))
		{
			tooltipTitle = "%" + guiName + "Title";
		}
	}
	#endregion
}
