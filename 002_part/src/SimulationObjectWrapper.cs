/*
 * Wraps a SimulationObject, forwarding property and descriptor calls to it and raising change
 * events that listeners can use. PropertyChanged and DescriptorCollectionChanged fire only while
 * CanNotifyChange is true, but PropertiesRefreshed ignores that flag. WriteXml and ReadXml
 * round-trip a Simulation element holding the base values and the descriptor names. ReadXml
 * reapplies descriptors through SwapDescriptor, looking them up in the descriptor datatable.
 * Disposing also disposes the wrapped object, when called explicitly.
 */
using System;
using System.ComponentModel;
using System.Xml.Serialization;
using System.Xml;
using System.Xml.Schema;
using System.Collections.Generic;
using System.Globalization;

public class SimulationObjectWrapper : IDisposable, IXmlSerializable
{
	public delegate void SimulationObjectPropertyChangedEventHandler(object sender, SimulationObjectPropertyChangedEventArgs e);
	public delegate void PropertiesRefreshedEventHandler(object sender);
	
	public SimulationObjectWrapper()
	{
		// Notifications are on by default; set this to false to batch changes without firing
		// per-change events.
		CanNotifyChange = true;
	}
	
    public event SimulationObjectPropertyChangedEventHandler PropertyChanged;
    public event PropertiesRefreshedEventHandler PropertiesRefreshed;
    public event CollectionChangeEventHandler DescriptorCollectionChanged;
    
	/// <summary>
	/// The finalizer passes false, so it only drops the reference and does not dispose the wrapped
	/// SimulationObject.
	/// </summary>
	~SimulationObjectWrapper()
	{
		Dispose(false);
	}

	public SimulationObject SimulationObject
	{
		get;
		set;
	}
	
	public bool CanNotifyChange
	{
		get;
		set;
	}
	
	public void AddDescriptor(SimulationObjectDescriptor descriptor)
	{
		Diagnostics.Assert(null != this.SimulationObject, "[SimulationObjectWrapper] AddDescriptor: cannot add a descriptor when the simulation object is null.");
		this.SimulationObject.AddDescriptor(descriptor);
		// The event carries the added descriptor together with the Add action.
		OnDescriptorCollectionChanged(descriptor, CollectionChangeAction.Add);
	}
	
	public void Dispose()
	{
		Dispose(true);
	}
	
	public virtual float GetPropertyValue(StaticString propertyName)
	{
		Diagnostics.Assert(null != this.SimulationObject, "[SimulationObjectWrapper] GetPropertyValue: cannot get the property value for a simulation object that is null.");
		Diagnostics.Assert(!String.IsNullOrEmpty(propertyName), "[SimulationObjectWrapper] GetPropertyValue: cannot get the property value when the property name is not set.");
		// Names the object doesn't know fall back to 0.
		return this.SimulationObject.GetPropertyValue(propertyName, 0.0F);
	}
	
	public virtual float GetPropertyValue(StaticString propertyName, float defaultValue)
	{
		Diagnostics.Assert(null != this.SimulationObject, "[SimulationObjectWrapper] GetPropertyValue: cannot get the property value for a simulation object that is null.");
		Diagnostics.Assert(!String.IsNullOrEmpty(propertyName), "[SimulationObjectWrapper] GetPropertyValue: cannot get the property value when the property name is not set.");
		return this.SimulationObject.GetPropertyValue(propertyName, defaultValue);

	}
	
	public virtual float GetPropertyValue(String propertyName)
	{
		Diagnostics.Assert(null != this.SimulationObject, "[SimulationObjectWrapper] GetPropertyValue: cannot get the property value for a simulation object that is null.");
		Diagnostics.Assert(!String.IsNullOrEmpty(propertyName), "[SimulationObjectWrapper] GetPropertyValue: cannot get the property value when the property name is not set.");
		return this.SimulationObject.GetPropertyValue(propertyName, 0.0F);
	}

	/// <summary>
	/// Returns null, so no schema is offered for the IXmlSerializable contract.
	/// </summary>
	public virtual XmlSchema GetSchema()
	{
	    return null;
	}
	
	public void IncrementPropertyBaseValue(StaticString propertyName, int increment)
	{
		Diagnostics.Assert(null != this.SimulationObject, "[SimulationObjectWrapper] IncrementPropertyBaseValue: cannot increment a base property when the simulation object is null.");
		Diagnostics.Assert(!String.IsNullOrEmpty(propertyName), "[SimulationObjectWrapper] IncrementPropertyBaseValue: cannot increment a base property when the property name is not set.");
		SimulationObjectProperty property = this.SimulationObject.GetProperty(propertyName);
		// Adds the increment to the base value only. Computed values change only after
		// RefreshProperties or RefreshLocalProperties is called.
		property.BaseValue += increment;
		OnPropertyChanged(property);
	}
	
	public virtual void ReadXml(XmlReader reader)
	{
		// An empty element holds no data; it is consumed by the final Skip and the wrapped object
		// is left unchanged.
		reader.MoveToContent();
		if(!reader.IsEmptyElement)
		{
			// A name is read only when no SimulationObject exists yet, and the new object is
			// created from that name. An existing object keeps its own name.
			if(null == this.SimulationObject)
			{
				string simulationObjectName = reader.GetAttribute("Name");
				this.SimulationObject = new SimulationObject(simulationObjectName);
			}
			// ReadStartElement throws an XmlException unless the current element is named
			// Simulation, the element WriteXml writes.
			reader.ReadStartElement("Simulation");
			reader.MoveToContent();
			while(XmlNodeType.Element == reader.NodeType)
			{
				switch(reader.Name)
				{
				default:
					// Unknown child elements are skipped whole, so extra sections don't stop the
					// read.
					reader.Skip();
					break;
				case "Properties":
					if(!reader.IsEmptyElement)
					{
						reader.ReadStartElement("Properties");
						reader.MoveToContent();
						while(reader.NodeType == XmlNodeType.Element)				
						{
							if(reader.Name == "Property")
							{
								String propertyName = reader.GetAttribute("Name");
								reader.ReadStartElement("Property");
								// The "R" formatting in WriteXml uses no group separators, so a comma
								// is a decimal separator and the value is parsed invariantly.
								double propertyValue = Convert.ToDouble(reader.ReadString().Replace(',', '.'), CultureInfo.InvariantCulture);
								SetPropertyBaseValue(propertyName, (float)propertyValue);
							}
							// After ReadString the reader sits on the Property end tag, and Skip
							// moves past it. Any non-Property element is skipped whole here.
							reader.Skip();
							reader.MoveToContent();
						}
					}
					// Moves past the Properties end tag, or past an empty Properties element.
					reader.Skip();
					break;
				case "Descriptors":
					if(!reader.IsEmptyElement)
					{
						reader.ReadStartElement("Descriptors");
						reader.MoveToContent();
						SimulationObjectDescriptor descriptor;
						IDatatable<SimulationObjectDescriptor> datatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
						Diagnostics.Assert(null != datatable);
						while(XmlNodeType.Element == reader.NodeType)
						{
							if(reader.Name == "Descriptor")
							{
								string descriptorName = reader.GetAttribute("Name");
								// Names that are not in the datatable are ignored. Found
								// descriptors are applied quietly, so no collection event fires
								// for each one.
								if(datatable.TryGetValue(descriptorName, out descriptor))
								{
									SwapDescriptor(descriptor, true);
								}
							}
							reader.Skip();
							reader.MoveToContent();
						}
						// Consumes the Descriptors end tag; ReadEndElement throws if the reader
						// isn't on it.
						reader.ReadEndElement();
					}
					else
					{
						reader.Skip();
					}
					break;
				}
				reader.MoveToContent();
			}
		}
		// Consumes the Simulation end tag, or the whole empty element.
		reader.Skip();
	}
	
	/// <summary>
	/// Recomputes every property. Pass silent = true to skip the PropertiesRefreshed event.
	/// </summary>
	public void RefreshProperties(bool silent = false)
	{
		Diagnostics.Assert(null != this.SimulationObject, "[SimulationObjectWrapper] RefreshProperties: cannot refresh the properties of a simulation object that is null.");
		this.SimulationObject.RefreshProperties();
		if(!silent)
		{
			OnPropertiesRefreshed();
		}
	}
	
	public void RefreshLocalProperties(bool silent = false)
	{
		Diagnostics.Assert(null != this.SimulationObject, "[SimulationObjectWrapper] RefreshLocalProperties: cannot refresh the properties of a simulation object that is null.");
		this.SimulationObject.RefreshLocalProperties();
		if(!silent)
		{
			OnPropertiesRefreshed();
		}
	}
	
	public void RemoveDescriptor(SimulationObjectDescriptor descriptor)
	{
		Diagnostics.Assert(null != this.SimulationObject, "[SimulationObjectWrapper] RemoveDescriptor: cannot remove a descriptor from a simulation object that is null.");
		this.SimulationObject.RemoveDescriptor(descriptor);
		OnDescriptorCollectionChanged(descriptor, CollectionChangeAction.Remove);
	}
	
	public void RemoveDescriptorsByName(StaticString descriptorNames)
	{
		this.SimulationObject.RemoveDescriptorByName(descriptorNames);
		// The event has no single descriptor, so it is raised with null.
		OnDescriptorCollectionChanged(null, CollectionChangeAction.Remove);
	}
	
	public virtual void SetPropertyBaseValue(string propertyName, float value)
	{
		Diagnostics.Assert(null != this.SimulationObject, "[SimulationObjectWrapper] SetPropertyBaseValue: cannot set a base property when the simulation object is null.");
		Diagnostics.Assert(!String.IsNullOrEmpty(propertyName), "[SimulationObjectWrapper] SetPropertyBaseValue: cannot set a base property when the property name is not set.");
        SimulationObjectProperty property = this.SimulationObject.GetProperty(propertyName);
		// Unknown property names are skipped silently, with no event raised.
		if(null != property)
		{
			property.BaseValue = value;
			OnPropertyChanged(property);
		}
	}
	
	public void SwapDescriptor(SimulationObjectDescriptor descriptor, bool quiet = false)
	{
		if(null == descriptor)
		{
			return;
		}
		if (null == this.SimulationObject)
		{
			Diagnostics.LogError("[SimulationObjectWrapper] SwapDescriptor: cannot swap property descriptors on a simulation object that is null.");
			return;
		}
		// Gets the name of the descriptor of the same type that is already attached. An empty
		// result means none is attached.
		StaticString pattern = this.SimulationObject.GetDescriptorNameFromType(descriptor.Type);
		// Reapplying the descriptor that is already present changes nothing and raises no event.
		if(descriptor.Name == pattern)
		{
			return;
		}
		if(StaticString.Empty != pattern)
		{
			// Removes every descriptor of this type before adding the new one. For example,
			// swapping "B" over "A" of the same type leaves only "B".
			this.SimulationObject.RemoveDescriptorsByType(descriptor.Type);
		}	
		this.SimulationObject.AddDescriptor(descriptor);
		if(!quiet)
		{
			// Raised with the Refresh action, not Add, because the change can be a replacement.
			OnDescriptorCollectionChanged(descriptor, CollectionChangeAction.Refresh);
		}
	}
	
	public virtual void WriteOuterXml(XmlWriter writer, string elementName = null)
	{
		Diagnostics.Assert(null != (object)writer);
		writer.WriteStartElement(!string.IsNullOrEmpty(elementName) ? elementName : "SimulationObjectWrapper");
		// Writes the runtime type, so a subclass wrapper can be told apart from the base class
		// when read back.
		writer.WriteAttributeString("Class", this.GetType().ToString());
		this.WriteXml(writer);
		writer.WriteEndElement();
	}
	
	public virtual void WriteXml(XmlWriter writer)
	{
		Diagnostics.Assert(null != (object)writer);
		Diagnostics.Assert(null != this.SimulationObject);
		writer.WriteStartElement("Simulation");
		if(!String.IsNullOrEmpty(this.SimulationObject.Name))
		{
			writer.WriteAttributeString("Name", this.SimulationObject.Name);
		}

		writer.WriteStartElement("Properties");
		for(int propertyIndex = 0; propertyIndex < this.SimulationObject.Properties.Count; ++propertyIndex)
		{
			SimulationObjectProperty property = this.SimulationObject.Properties[propertyIndex];
			// Writes a property if it has either the Modified or the Serializable flag.
			if(property.HasAnyFlag(SimulationObjectPropertyDescriptor.SimulationObjectPropertyBitField.Modified | SimulationObjectPropertyDescriptor.SimulationObjectPropertyBitField.Serializable))
			{
				writer.WriteStartElement("Property");
				writer.WriteAttributeString("Name", property.Name);
				// "R" is the round-trip format, so the float parses back to the same value.
				writer.WriteString(property.BaseValue.ToString("R"));
				writer.WriteEndElement();
			}
		}
		writer.WriteEndElement();

		writer.WriteStartElement("Descriptors");
		for(int i = 0; i < this.SimulationObject.Descriptors.Count; ++i)
		{
			SimulationObjectDescriptor descriptor = this.SimulationObject.Descriptors[i];
			// Only descriptors marked Serializable are written, and only by name. ReadXml resolves
			// them again through the datatable.
			if(descriptor.Serializable)
			{
				writer.WriteStartElement("Descriptor");
				writer.WriteAttributeString("Name", descriptor.Name);
				writer.WriteEndElement();
			}
		}
		writer.WriteEndElement();
		
		writer.WriteEndElement();
	}
	
	protected virtual void Dispose(bool disposing)
	{
		// The disposed flag makes any later call a no-op.
		if (!disposed)
		{
			if (disposing)
			{
				if (this.SimulationObject != null)
				{
					this.SimulationObject.Dispose();
				}
			}

			// Cleared in both the explicit and the finalizer path, so the wrapper no longer refers
			// to the object.
			this.SimulationObject = null;
			disposed = true;
		}
	}
	
	protected virtual void OnDescriptorCollectionChanged(SimulationObjectDescriptor descriptor, CollectionChangeAction action)
	{
		if(CanNotifyChange && null != DescriptorCollectionChanged)
		{
			DescriptorCollectionChanged(this, new CollectionChangeEventArgs(action, descriptor));
		}
	}
	
	protected virtual void OnPropertyChanged(SimulationObjectProperty property)
    {
		if(CanNotifyChange && null != PropertyChanged)
		{
			PropertyChanged(this, new SimulationObjectPropertyChangedEventArgs(property));
		}
	}
	
	protected virtual void OnPropertiesRefreshed()
	{
		if(null != PropertiesRefreshed)
		{
			PropertiesRefreshed(this);
		}
	}
	
	/// <summary>
	/// Protected so that subclasses overriding Dispose(bool) can check it.
	/// </summary>
	protected bool disposed = false;
    private static Dictionary<string, int> formattingKeywords;
}
