/*
 * Maintains a tree of simulation objects, each holding named float properties that descriptors
 * supply and that modifiers adjust. Each modifier descriptor carries a path of tag tokens and
 * navigation tokens. BubbleUp and BubbleDown walk that path through parents and children, and they
 * record providers still on their way in each object's ascending and descending lists. AddObject,
 * RemoveObject, AddDescriptor and RemoveDescriptor replay or undo those recorded providers when
 * the tree or the tags change. When a path ends on an object whose tags match, a modifier is
 * attached to the descriptor's target property. UpdateProperties and its variants recompute values
 * children first, with SimulationObjectContext running each property's modifiers in priority
 * groups.
 */
using System;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using static SimulationObjectPropertyModifierDescriptor;

/// <summary>
/// Children are kept sorted by CompareTo, that is by name. Parent is assigned only inside this
/// class: by AddObject, RemoveObject and Dispose.
/// </summary>
[Serializable]
public class SimulationObject : IDisposable, IComparable<SimulationObject>
{
    #region Public Properties

    /// <summary>
    /// There is one context per object, and every property computation on this object reuses it.
    /// Its CurrentValue therefore reflects only the most recent Process or ProcessBaseValue call.
    /// </summary>
    public SimulationObjectContext context;

    /// <summary>
    /// Returns the live list, not a copy. Adding to it directly skips the property, tag and
    /// modifier work that AddDescriptor does.
    /// </summary>
    public List<SimulationObjectDescriptor> Descriptors { get => descriptors; }

    /// <summary>
    /// The same list instance as the internal AscendingPropertyModifierProviders.
    /// </summary>
    public List<SimulationObjectPropertyModifierProvider> AscendingProviders { get => ascendingPropertyModifierProviders; }

    /// <summary>
    /// The same list instance as the internal DescendingPropertyModifierProviders.
    /// </summary>
    public List<SimulationObjectPropertyModifierProvider> DescendingProviders { get => descendingPropertyModifierProviders; }

    public StaticString Name { get => name; set => name = value; }

    /// <summary>
    /// The live, name-sorted child list. Use AddObject and RemoveObject instead of editing it, so
    /// that providers move along with the children.
    /// </summary>
    public List<SimulationObject> Objects { get => objects; }

    public SimulationObject Parent { get; private set; }

    /// <summary>
    /// CompareTags matches path tokens against these tags. AddDescriptor adds the descriptor's name
    /// here, and RemoveDescriptor removes it.
    /// </summary>
    public Tags Tags { get => tags; }

    /// <summary>
    /// List order is evaluation order. Bound properties are moved so that they come after the
    /// properties they read.
    /// </summary>
    public List<SimulationObjectProperty> Properties { get => properties; }

    #endregion

    #region Public Constructors

    /// <summary>
    /// Creates an object with no descriptors, properties or children.
    /// </summary>
    public SimulationObject(string name)
    {
        this.Name = name;

        this.context = new SimulationObjectContext(this);
    }

    /// <summary>
    /// The descriptor name is tagged both here and again inside AddDescriptor. The context is
    /// assigned only after AddDescriptor has run.
    /// </summary>
    public SimulationObject(string name, SimulationObjectDescriptor descriptor)
    {
        this.Name = name;

        // A null descriptor gives the same empty object as the other constructor.
        if (descriptor != null)
        {
            this.Tags.AddTag(descriptor.Name);

            this.AddDescriptor(descriptor);
        }

        this.context = new SimulationObjectContext(this);
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Attaches a child. It then links providers both ways: this object's descending providers flow
    /// into the child, and the child's ascending providers flow into this object.
    /// </summary>
    public void AddObject(SimulationObject other)
    {
        // A null child, or a child that is already held, is ignored. Calling twice therefore adds
        // no duplicate provider entries.
        if (other == null)
        {
            return;
        }

        if (objects.Contains(other))
        {
            return;
        }


        // Detaching first makes the old ancestors drop the child's upward entries, and makes the
        // child drop the entries that came down from them.
        if (other.Parent != null)
        {
            other.Parent.RemoveObject(other);
        }


        // Providers parked on a Root token point at the child's current top. They are pulled out
        // now and re-sent once the child has its new parent, so they climb to the new root.
        List<SimulationObjectPropertyModifierProvider> rootProviders = new List<SimulationObjectPropertyModifierProvider>();
        // Iterates a snapshot, because removing a provider edits this same list.
        foreach (SimulationObjectPropertyModifierProvider simulationObjectPropertyModifierProvider in other.AscendingPropertyModifierProviders.ToList())
        {
            if (simulationObjectPropertyModifierProvider.Path[simulationObjectPropertyModifierProvider.Index] == SimulationObjectPropertyPath.Root)
            {
                rootProviders.Add(simulationObjectPropertyModifierProvider);
                other.RemoveModifierDescriptorWithPath(simulationObjectPropertyModifierProvider);
            }
        }


        // Sorted insert using CompareTo. For children A and C, searching for B returns -2; ~(-2)
        // is 1, so B lands between them.
        int index = objects.BinarySearch(other);

        if (index < 0)
        {
            objects.Insert(~index, other);
        }
        else
        {
            // A child whose name equals an existing one is inserted at the matching slot, so
            // duplicate names are allowed.
            objects.Insert(index, other);
        }

        // Parent must be set before forwarding. Otherwise climbs that start from the child could
        // not reach this object.
        other.Parent = this;
        // Each path this object is sending downward continues into the new child.
        foreach (SimulationObjectPropertyModifierProvider simulationObjectPropertyModifierProvider in DescendingPropertyModifierProviders)
        {
            other.AddModifierDescriptorWithPath(simulationObjectPropertyModifierProvider);
        }

        // Each path the child is sending upward continues from this object.
        foreach (SimulationObjectPropertyModifierProvider simulationObjectPropertyModifierProvider in other.AscendingPropertyModifierProviders)
        {
            AddModifierDescriptorWithPath(simulationObjectPropertyModifierProvider);
        }

        // Re-sending from the child makes each Root provider climb through the new ancestors and
        // spread down again from the new top.
        foreach (SimulationObjectPropertyModifierProvider simulationObjectPropertyModifierProvider in rootProviders)
        {
            other.AddModifierDescriptorWithPath(simulationObjectPropertyModifierProvider);
        }
    }

    /// <summary>
    /// Each object passes through AddObject, with its guards, in enumeration order.
    /// </summary>
    public void AddObjects(IEnumerable<SimulationObject> objects)
    {
        foreach (SimulationObject simulationObject in objects)
        {
            AddObject(simulationObject);
        }
    }

    /// <summary>
    /// Attaches a descriptor. It installs the descriptor's properties, tags the object, and spreads
    /// its modifiers. It also re-applies any already-known provider whose path can now match the
    /// new tag. A null descriptor is ignored.
    /// </summary>
    public void AddDescriptor(SimulationObjectDescriptor descriptor)
    {
        if (descriptor == null)
        {
            return;
        }

        // For every property the descriptor defines, an existing property with the same name is
        // replaced.
        foreach (SimulationObjectPropertyDescriptor propertyDescriptor in descriptor.PropertyDescriptors)
        {
            SimulationObjectProperty simulationObjectProperty = null;

            foreach (SimulationObjectProperty property in Properties)
            {
                if (property.Name == propertyDescriptor.Name)
                {
                    simulationObjectProperty = property;
                    break;
                }
            }

            if (simulationObjectProperty != null)
            {
                properties.Remove(simulationObjectProperty);
            }

            // The new property goes to the front. The old instance, together with whatever
            // modifiers it carried, is gone from the list.
            simulationObjectProperty = new SimulationObjectProperty(propertyDescriptor);
            properties.Insert(0, simulationObjectProperty);
        }

        // The tag is added before modifiers spread, so paths naming this descriptor already match
        // on this object.
        this.Tags.AddTag(descriptor.Name);

        // Each of the descriptor's own modifiers starts at path index 0, with this object as
        // Source and the descriptor as DescriptorSource.
        foreach (SimulationObjectPropertyModifierDescriptor simulationObjectPropertyModifier in descriptor.PropertyModifierDescriptors)
        {
            SimulationObjectPropertyModifierProvider simulationObjectPropertyModifierProvider = new SimulationObjectPropertyModifierProvider(0, this, simulationObjectPropertyModifier, descriptor);

            AddModifierDescriptorWithPath(simulationObjectPropertyModifierProvider);
        }


        // Children's upward providers whose current path element passes ContainsAt against the new
        // name are sent on again from here.
        for (int i = 0; i < Objects.Count; i++)
        {
            foreach (SimulationObjectPropertyModifierProvider simulationObjectPropertyModifier in Objects[i].AscendingPropertyModifierProviders)
            {
                if (simulationObjectPropertyModifier.Path.ContainsAt(descriptor.Name, simulationObjectPropertyModifier.Index))
                {
                    AddModifierDescriptorWithPath(simulationObjectPropertyModifier);
                }
            }
        }

        // Likewise, the parent's downward providers are checked against the new name and sent on
        // again here.
        if (Parent != null)
        {
            foreach (SimulationObjectPropertyModifierProvider simulationObjectPropertyModifier in Parent.descendingPropertyModifierProviders)
            {
                if (simulationObjectPropertyModifier.Path.ContainsAt(descriptor.Name, simulationObjectPropertyModifier.Index))
                {
                    AddModifierDescriptorWithPath(simulationObjectPropertyModifier);
                }
            }
        }

        // Modifiers of descriptors held earlier are re-added when their first path element passes
        // ContainsAt against the new name, with the new descriptor as DescriptorSource. The new
        // descriptor is not yet in the list, so its own modifiers are not added twice.
        foreach (SimulationObjectDescriptor simulationObjectDescriptor in Descriptors)
        {
            foreach (SimulationObjectPropertyModifierDescriptor simulationObjectPropertyModifier in simulationObjectDescriptor.PropertyModifierDescriptors)
            {
                if (simulationObjectPropertyModifier.Path.ContainsAt(descriptor.Name, 0))
                {
                    AddModifierDescriptorWithPath(new SimulationObjectPropertyModifierProvider(0, this, simulationObjectPropertyModifier, descriptor));
                }
            }
        }

        descriptors.Add(descriptor);
    }

    public void AddDescriptors(IEnumerable<SimulationObjectDescriptor> descriptors)
    {
        foreach(SimulationObjectDescriptor descriptor in descriptors)
        {
            AddDescriptor(descriptor);
        }

    }

    /// <summary>
    /// Orders objects by name text. A null object sorts first. AddObject's BinarySearch relies on
    /// this ordering.
    /// </summary>
    public int CompareTo(SimulationObject other)
    {
        if (other == null)
        {
            return 1;
        }

        return Name.ToString().CompareTo(other.Name.ToString());
    }

    public bool DescriptorExists(Predicate<SimulationObjectDescriptor> predicat)
    {
        return descriptors.Exists(predicat);
    }

    /// <summary>
    /// Tears the object down. It detaches from its parent, disposes the whole subtree, removes
    /// every descriptor, and disposes the properties. Afterwards the provider lists, properties,
    /// context and tags are null, so methods that read them, such as UpdateProperties or
    /// GetProperty, throw NullReferenceException.
    /// </summary>
    public void Dispose()
    {
        if (Parent != null)
        {
            Parent.RemoveObject(this);
            Parent = null;
        }

        if (objects != null)
        {
            // Takes index 0 each time, because RemoveObject shrinks the list. The child is
            // detached before its own Dispose runs, so it has no parent to remove itself from.
            while (0 < objects.Count)
            {
                SimulationObject child = objects[0];

                RemoveObject(child);
                child.Dispose();
            }
        }


        if (descriptors != null)
        {
            // RemoveDescriptor drops the entry from the list, so the loop always reads index 0
            // until the list is empty.
            while (0 < descriptors.Count)
            {
                RemoveDescriptor(descriptors[0]);
            }

            descriptors = null;
        }

        if (properties != null)
        {
            foreach (SimulationObjectProperty simulationObjectProperty in Properties)
            {
                simulationObjectProperty.Dispose();
            }

            properties = null;
        }

        ascendingPropertyModifierProviders = null;
        context = null;
        descendingPropertyModifierProviders = null;
        tags = null;
    }

    /// <summary>
    /// Children are updated first. Compound properties read the children's current Value while they
    /// reset, so the children must already be fresh.
    /// </summary>
    public void UpdateProperties()
    {
        int objectCount = objects.Count;

        for (int I = 0; I < objectCount; I++)
        {
            SimulationObject simulationObject = objects[I];
            simulationObject.UpdateProperties();
        }

        // Properties run in list order. Binding moves keep dependent properties after the
        // properties they read.
        int count = properties.Count;

        for (int i = 0; i < count; i++)
        {
            SimulationObjectProperty simulationObjectProperty = properties[i];

            context.Process(simulationObjectProperty);

            // A Permanent property starts from its own Value in Reset. Each call therefore applies
            // the modifiers again on top of the previous result.
            simulationObjectProperty.Value = context.CurrentValue;
        }
    }

    /// <summary>
    /// Same as UpdateProperties, except that Permanent properties are left at their current value,
    /// so their modifiers are not stacked again.
    /// </summary>
    public void RefreshProperties()
    {
        int objectCount = objects.Count;

        for (int I = 0; I < objectCount; I++)
        {
            SimulationObject simulationObject = objects[I];
            simulationObject.RefreshProperties();
        }

        int count = properties.Count;

        for (int i = 0; i < count; i++)
        {
            SimulationObjectProperty simulationObjectProperty = properties[i];

            if (!simulationObjectProperty.HasAllFlags(SimulationObjectPropertyDescriptor.SimulationObjectPropertyBitField.Permanent))
            {
                context.Process(simulationObjectProperty);

                simulationObjectProperty.Value = context.CurrentValue;
            }
        }
    }

    /// <summary>
    /// The non-recursive form of RefreshProperties. Children's values are used as they are, even by
    /// Compound properties.
    /// </summary>
    public void RefreshLocalProperties()
    {
        int count = properties.Count;

        for (int i = 0; i < count; i++)
        {
            SimulationObjectProperty simulationObjectProperty = properties[i];

            if (!simulationObjectProperty.HasAllFlags(SimulationObjectPropertyDescriptor.SimulationObjectPropertyBitField.Permanent))
            {
                context.Process(simulationObjectProperty);

                simulationObjectProperty.Value = context.CurrentValue;
            }
        }
    }

    /// <summary>
    /// Detaches a child and undoes the provider links that AddObject made. A null child, or one
    /// that is not held, is ignored.
    /// </summary>
    public void RemoveObject(SimulationObject other)
    {
        if (other == null)
        {
            return;
        }

        if (!objects.Contains(other))
        {
            return;
        }


        // Removing from this object undoes whatever the child's upward providers did here and
        // above.
        foreach (SimulationObjectPropertyModifierProvider simulationObjectPropertyModifierProvider in other.AscendingPropertyModifierProviders)
        {
            RemoveModifierDescriptorWithPath(simulationObjectPropertyModifierProvider);
        }

        // The child drops everything this object had pushed down into it.
        foreach (SimulationObjectPropertyModifierProvider simulationObjectPropertyModifierProvider in DescendingPropertyModifierProviders)
        {
            other.RemoveModifierDescriptorWithPath(simulationObjectPropertyModifierProvider);
        }


        objects.Remove(other);
        other.Parent = null;

        // After Parent is cleared, each matching provider is removed from the child and added
        // again. The climb now stops at the child, which is its own top. The loop reads a snapshot
        // because both calls edit the list.
        foreach (SimulationObjectPropertyModifierProvider simulationObjectPropertyModifierProvider in other.AscendingPropertyModifierProviders.ToList())
        {
            if (simulationObjectPropertyModifierProvider.Path[simulationObjectPropertyModifierProvider.Index] == "...")
            {
                other.RemoveModifierDescriptorWithPath(simulationObjectPropertyModifierProvider);
                other.AddModifierDescriptorWithPath(simulationObjectPropertyModifierProvider);
            }
        }
    }

    /// <summary>
    /// Reverses AddDescriptor: modifiers, properties, recorded providers, tag, and modifiers whose
    /// path ends on this descriptor's name. A null descriptor is ignored.
    /// </summary>
    public void RemoveDescriptor(SimulationObjectDescriptor descriptor)
    {
        if (descriptor == null)
        {
            return;
        }


        // A fresh provider is enough here. AddOrRemoveProvider and RemovePropertyModifier match
        // entries only by Source and modifier descriptor reference.
        foreach (SimulationObjectPropertyModifierDescriptor simulationObjectPropertyModifierDescriptor in descriptor.PropertyModifierDescriptors)
        {
            RemoveModifierDescriptorWithPath(new SimulationObjectPropertyModifierProvider(0, this, simulationObjectPropertyModifierDescriptor, descriptor));
        }

        // Properties with the names this descriptor defines are removed by name, even if a later
        // descriptor replaced them.
        foreach (SimulationObjectPropertyDescriptor propertyDescriptor in descriptor.PropertyDescriptors)
        {
            SimulationObjectProperty simulationObjectProperty = null;

            foreach (SimulationObjectProperty simulationObject in Properties)
            {
                if (simulationObject.Name == propertyDescriptor.Name)
                {
                    simulationObjectProperty = simulationObject;
                    break;
                }
            }

            if (simulationObjectProperty != null)
            {
                properties.Remove(simulationObjectProperty);
            }
        }

        descriptors.Remove(descriptor);

        // Stored downward providers point one past the element they matched, so Index - 1 checks
        // the element that led here. Matching entries are also pulled out of every child.
        for (int i = 0; i < descendingPropertyModifierProviders.Count; i++)
        {
            if (descendingPropertyModifierProviders[i].Path.ContainsAt(descriptor.Name, descendingPropertyModifierProviders[i].Index - 1))
            {
                SimulationObjectPropertyModifierProvider simulationObjectPropertyModifier = descendingPropertyModifierProviders[i];

                for (int j = 0; j < objects.Count; j++)
                {
                    objects[j].RemoveModifierDescriptorWithPath(simulationObjectPropertyModifier);
                }

                descendingPropertyModifierProviders.RemoveAt(i);
                // Steps back after RemoveAt, so the element that shifted into slot i is not
                // skipped.
                i--;
            }
        }

        // Upward entries that went past this descriptor's name are withdrawn from the parent chain
        // and from this list.
        for (int i = 0; i < AscendingPropertyModifierProviders.Count; i++)
        {
            if (AscendingPropertyModifierProviders[i].Path.ContainsAt(descriptor.Name, AscendingPropertyModifierProviders[i].Index - 1))
            {
                if (Parent != null)
                {
                    Parent.RemoveModifierDescriptorWithPath(AscendingPropertyModifierProviders[i]);
                }

                AscendingPropertyModifierProviders.RemoveAt(i);
                i--;
            }
        }

        tags.RemoveTag(descriptor.Name);

        // Any remaining modifier whose path's last element passes ContainsAt against the name is
        // dropped. The k-- step re-reads the slot after each removal.
        foreach (SimulationObjectProperty simulationObjectProperty in Properties)
        {
            for (int k = 0; k < simulationObjectProperty.PropertyModifiers.Count; k++)
            {
                if (simulationObjectProperty.PropertyModifiers[k].PropertyModifierDescriptor.Path.ContainsAt(descriptor.Name, simulationObjectProperty.PropertyModifiers[k].PropertyModifierDescriptor.Path.Length - 1))
                {
                    RemovePropertyModifier(simulationObjectProperty, simulationObjectProperty.PropertyModifiers[k]);
                    k--;
                }
            }
        }
    }

    public void RemoveDescriptors(IEnumerable<SimulationObjectDescriptor> descriptors)
    {
        foreach (SimulationObjectDescriptor descriptor in descriptors)
        {
            RemoveDescriptor(descriptor);
        }
    }

    /// <summary>
    /// Linear search. It returns the first property with the name, or null.
    /// </summary>
    public SimulationObjectProperty GetProperty(StaticString name)
    {
        for (int i = 0; i < properties.Count; i++)
        {
            if (properties[i].Name == name)
            {
                return properties[i];
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the stored Value without recomputing it. defaultValue is returned when no property
    /// has the name.
    /// </summary>
    public float GetPropertyValue(StaticString name, float defaultValue = 0f)
    {
        for (int i = 0; i < properties.Count; i++)
        {
            if (properties[i].Name == name)
            {
                return properties[i].Value;
            }
        }

        return defaultValue;
    }

    /// <summary>
    /// Recomputes using only IsBase modifiers, then clamps to the property's range. For example,
    /// with MinValue 0, MaxValue 10 and a computed 12, it returns 10. This overwrites the shared
    /// context values.
    /// </summary>
    public float GetPropertyBaseValue(StaticString name, float defaultValue = 0f)
    {
        for (int i = 0; i < properties.Count; i++)
        {
            if (properties[i].Name == name)
            {
                context.ProcessBaseValue(properties[i]);

                return UnityEngine.Mathf.Min(properties[i].MaxValue, UnityEngine.Mathf.Max(properties[i].MinValue, context.CurrentValue));
            }
        }

        return defaultValue;

    }

    /// <summary>
    /// Properties with the Output flag, in evaluation order.
    /// </summary>
    public SimulationObjectProperty[] GetOutputProperties()
    {
        List<SimulationObjectProperty> outputProperties = new List<SimulationObjectProperty>();

        for (int i = 0; i < Properties.Count; i++)
        {
            if (Properties[i].HasAllFlags(SimulationObjectPropertyDescriptor.SimulationObjectPropertyBitField.Output))
            {
                outputProperties.Add(Properties[i]);
            }
        }

        return outputProperties.ToArray();
    }

    /// <summary>
    /// Changes only the first property with the name. A missing name does nothing. Values stay the
    /// same until the next Update or Refresh.
    /// </summary>
    public void SetPropertyBaseValue(string name, float baseValue)
    {
        for (int i = 0; i < properties.Count; i++)
        {
            if (properties[i].Name == name)
            {
                properties[i].BaseValue = baseValue;

                break;
            }
        }
    }

    /// <summary>
    /// A non-Permanent value is overwritten by the next Update or Refresh. A Permanent one becomes
    /// the starting point of the next UpdateProperties.
    /// </summary>
    public void SetPropertyValue(string name, float value)
    {
        for (int i = 0; i < properties.Count; i++)
        {
            if (properties[i].Name == name)
            {
                properties[i].Value = value;

                break;
            }
        }
    }


    /// <summary>
    /// The first descriptor of that type in the order they were added, or null.
    /// </summary>
    public SimulationObjectDescriptor GetDescriptorFromType(StaticString type)
    {
        for (int i = 0; i < descriptors.Count; i++)
        {
            if (descriptors[i].Type == type)
            {
                return descriptors[i];
            }
        }

        return null;
    }

    public List<SimulationObjectDescriptor> GetDescriptors(Predicate<SimulationObjectDescriptor> predicat)
    {
        return descriptors.FindAll(predicat);
    }

    /// <summary>
    /// StaticString.Empty when no descriptor has that type.
    /// </summary>
    public StaticString GetDescriptorNameFromType(StaticString type)
    {
        for (int i = 0; i < descriptors.Count; i++)
        {
            if (descriptors[i].Type == type)
            {
                return descriptors[i].Name;
            }
        }

        return StaticString.Empty;
    }

    /// <summary>
    /// Names of all descriptors of that type, in the order they were added.
    /// </summary>
    public StaticString[] GetDescriptorNamesFromType(StaticString type)
    {
        List<StaticString> descriptorsName = new List<StaticString>();

        for (int i = 0; i < descriptors.Count; i++)
        {
            if (descriptors[i].Type == type)
            {
                descriptorsName.Add(descriptors[i].Name);
            }
        }

        return descriptorsName.ToArray();
    }


    /// <summary>
    /// Strips the type text from the front of the first matching name. For type Class, the name
    /// ClassWarrior gives Warrior. A name without that prefix is returned whole. If none matches,
    /// string.Empty is returned.
    /// </summary>
    public string GetDescriptorShortNameFromType(StaticString type)
    {
        for (int i = 0; i < descriptors.Count; i++)
        {
            if (descriptors[i].Type == type)
            {
                if (descriptors[i].Name.ToString().StartsWith(type))
                {
                    return descriptors[i].Name.ToString().Substring(type.ToString().Length);
                }
                else
                {
                    return descriptors[i].Name;
                }
            }
        }

        return string.Empty;
    }

    public string[] GetDescriptorShortNamesFromType(StaticString type)
    {
        List<string> descriptorsName = new List<string>();

        for (int i = 0; i < descriptors.Count; i++)
        {
            if (descriptors[i].Type == type)
            {
                // Removes the type prefix from the name. A name without the prefix is kept whole.
                descriptorsName.Add(descriptors[i].Name.ToString().StartsWith(type) ? descriptors[i].Name.ToString().Substring(type.ToString().Length) : descriptors[i].Name.ToString());
            }
        }

        return descriptorsName.ToArray();
    }

    /// <summary>
    /// Only the first descriptor with the name is removed.
    /// </summary>
    public void RemoveDescriptorByName(StaticString name)
    {
        for (int i = 0; i < descriptors.Count; i++)
        {
            if (descriptors[i].Name == name)
            {
                RemoveDescriptor(descriptors[i]);
                return;
            }
        }
    }

    /// <summary>
    /// Removes every descriptor with the name. The i-- step compensates for RemoveDescriptor
    /// shrinking the list.
    /// </summary>
    public void RemoveDescriptorsByName(StaticString name)
    {
        for (int i = 0; i < descriptors.Count; i++)
        {
            if (descriptors[i].Name == name)
            {
                RemoveDescriptor(descriptors[i]);
                i--;
            }
        }
    }

    /// <summary>
    /// Matches are gathered first, so the list is not edited while it is being scanned.
    /// </summary>
    public void RemoveDescriptorsByType(StaticString type)
    {
        List<SimulationObjectDescriptor> descriptorsToRemove = new List<SimulationObjectDescriptor>();

        for (int i = 0; i < descriptors.Count; i++)
        {
            if (descriptors[i].Type == type)
            {
                descriptorsToRemove.Add(descriptors[i]);
            }
        }

        RemoveDescriptors(descriptorsToRemove);
    }

    /// <summary>
    /// Builds a new, unparented object from the same descriptor instances. It copies each
    /// property's BaseValue and clones the children recursively. Computed values are not copied, so
    /// the clone needs an update before its values are read.
    /// </summary>
    public SimulationObject Clone()
    {
        SimulationObject clone = new SimulationObject(Name);


        // clone descriptors
        for (int i = 0; i < descriptors.Count; i++)
        {
            clone.AddDescriptor(descriptors[i]);
        }

        // clone Properties

        for (int i = 0; i < properties.Count; i++)
        {
            // Base values are applied after all descriptors, because AddDescriptor replaces
            // properties that share a name.
            string propertyName = properties[i].Name;
            SimulationObjectProperty simulationObject = GetProperty(propertyName);
            clone.SetPropertyBaseValue(propertyName, simulationObject.BaseValue);
        }

        // clone objects
        for (int i = 0; i < objects.Count; i++)
        {
            // Cloned children go through AddObject, so they are sorted and linked into the clone's
            // providers.
            clone.AddObject(objects[i].Clone());
        }

        return clone;
    }

    /// <summary>
    /// Providers currently climbing through this object. Each is stored at the path element still
    /// to be handled above. AddObject and RemoveObject replay them toward a new or old parent.
    /// </summary>
    private System.Collections.Generic.List<SimulationObjectPropertyModifierProvider> ascendingPropertyModifierProviders = new System.Collections.Generic.List<SimulationObjectPropertyModifierProvider>();

    /// <summary>
    /// Providers this object forwards to its children. AddObject re-sends them into each new child.
    /// </summary>
    private System.Collections.Generic.List<SimulationObjectPropertyModifierProvider> descendingPropertyModifierProviders = new System.Collections.Generic.List<SimulationObjectPropertyModifierProvider>();

    /// <summary>
    /// Child objects, kept sorted by name.
    /// </summary>
    private System.Collections.Generic.List<SimulationObject> objects = new System.Collections.Generic.List<SimulationObject>();

    /// <summary>
    /// Properties in evaluation order. AddDescriptor inserts at the front, and bindings move
    /// dependent properties later.
    /// </summary>
    private System.Collections.Generic.List<SimulationObjectProperty> properties = new System.Collections.Generic.List<SimulationObjectProperty>();

    private System.Collections.Generic.List<SimulationObjectDescriptor> descriptors = new System.Collections.Generic.List<SimulationObjectDescriptor>();

    private Tags tags = new Tags();

    private StaticString name;

    #endregion

    #region Internal Properties

    internal List<SimulationObjectPropertyModifierProvider> AscendingPropertyModifierProviders { get => ascendingPropertyModifierProviders; }

    internal List<SimulationObjectPropertyModifierProvider> DescendingPropertyModifierProviders { get => descendingPropertyModifierProviders; }

    #endregion

    #region Protected Methods

    /// <summary>
    /// Removal follows the same climb-then-descend route as addition, so it reaches every place the
    /// addition touched.
    /// </summary>
    protected void RemoveModifierDescriptorWithPath(SimulationObjectPropertyModifierProvider provider)
    {
        BubbleUp(provider, true);
    }

    /// <summary>
    /// Every route starts by climbing. BubbleUp hands tokens that do not lead upward over to
    /// BubbleDown.
    /// </summary>
    protected void AddModifierDescriptorWithPath(SimulationObjectPropertyModifierProvider provider)
    {
        BubbleUp(provider, false);
    }

    /// <summary>
    /// Checks a single tag, or a comma list in which every tag must be present. With tags A only,
    /// the token A,B gives false. The result is true only if at least one listed tag was checked
    /// and all were found.
    /// </summary>
    protected bool CompareTags(string token)
    {
        if (token.IndexOf(',') == -1)
        {
            return Tags.Contains(token);
        }


        IEnumerable<string> tokens = token.SplitFast(',');

        bool matches = false;

        foreach (string t in tokens)
        {
            if (Tags.Contains(t))
            {
                matches = true;
            }
            else
            {
                return false;
            }
        }

        return matches;
    }

    /// <summary>
    /// Handles the current path element when it moves upward: Parent, ParentRecursive or Root. Any
    /// other element is passed to BubbleDown on this object. A null path, or an index past the end,
    /// does nothing.
    /// </summary>
    protected void BubbleUp(SimulationObjectPropertyModifierProvider provider, bool isRemoving)
    {
        if (provider.Path == null)
        {
            return;
        }

        if (provider.Index < provider.Path.Length)
        {
            #region Parent

            // Example: a path of Parent then X, started on a child. The child stores the provider
            // at index 1 and the parent receives it. X is not a navigation token, so the parent
            // runs BubbleDown, matches X, and attaches the modifier to itself.
            if (provider.Path[provider.Index] == SimulationObjectPropertyPath.Parent)
            {
                SimulationObjectPropertyModifierProvider prover = new SimulationObjectPropertyModifierProvider(provider.Index + 1, provider.Source, provider.PropertyModifierDescriptor, provider.DescriptorSource);
                // The entry is stored even when there is no parent. AddObject can then forward it
                // once a parent appears.
                AddOrRemoveProvider(prover, isRemoving, AscendingPropertyModifierProviders);

                if (Parent != null)
                {
                    Parent.BubbleUp(prover, isRemoving);
                }
            }

            #endregion

            #region ParentRecursive

            else if (provider.Path[provider.Index] == SimulationObjectPropertyPath.ParentRecursive)
            {
                // The element after ParentRecursive is first checked against this object's own
                // tags. A match turns the path downward from here. Otherwise the unchanged
                // provider is stored and tried on the parent.
                if (CompareTags(provider.Path[provider.Index + 1]))
                {
                    SimulationObjectPropertyModifierProvider prover = new SimulationObjectPropertyModifierProvider(provider.Index + 1, provider.Source, provider.PropertyModifierDescriptor, provider.DescriptorSource);
                    BubbleDown(prover, isRemoving);
                }
                else
                {
                    AddOrRemoveProvider(provider, isRemoving, AscendingPropertyModifierProviders);

                    if (Parent != null)
                    {
                        Parent.BubbleUp(provider, isRemoving);
                    }
                }
            }

            #endregion

            #region Root

            else if (provider.Path[provider.Index] == SimulationObjectPropertyPath.Root)
            {
                // The provider is recorded on this object and on every ancestor, so any later
                // attach or detach along the chain can find it. It then spreads down from the
                // topmost object.
                SimulationObject root = this;
                root.AddOrRemoveProvider(provider, isRemoving, root.AscendingPropertyModifierProviders);

                while (root.Parent != null)
                {
                    root = root.Parent;
                    root.AddOrRemoveProvider(provider, isRemoving, root.AscendingPropertyModifierProviders);
                }

                SimulationObjectPropertyModifierProvider prover = new SimulationObjectPropertyModifierProvider(provider.Index + 1, provider.Source, provider.PropertyModifierDescriptor, provider.DescriptorSource);
                root.BubbleDown(prover, isRemoving);
            }

            #endregion

            #region Opposite direction

            // bubble down if this path doesnt lead to an ascending movement
            else
            {
                BubbleDown(provider, isRemoving);
            }

            #endregion
        }
    }

    /// <summary>
    /// Handles the current path element when it leads downward. The path must be non-null, since
    /// only BubbleUp checks it. An element that matches nothing here stops the route.
    /// </summary>
    protected void BubbleDown(SimulationObjectPropertyModifierProvider provider, bool isRemoving)
    {
        if (provider.Index < provider.Path.Length)
        {

            // Wrong direction
            if (provider.Path[provider.Index] == SimulationObjectPropertyPath.Parent ||
                provider.Path[provider.Index] == SimulationObjectPropertyPath.ParentRecursive ||
                provider.Path[provider.Index] == SimulationObjectPropertyPath.Root)
            {
                // Upward tokens met on the way down are handed back to BubbleUp on this object.
                BubbleUp(provider, isRemoving);
            }

            #region Any Object

            // Empty path element: apply on all children
            else if (provider.Path[provider.Index] == string.Empty)
            {

                // An empty element matches this object and every descendant. The same provider, at
                // the same index, is sent to each child, and this object also moves on to the next
                // element. For the path empty then X, X is tried on this object and on all objects
                // below it.
                AddOrRemoveProvider(provider, isRemoving, DescendingPropertyModifierProviders);

                for (int i = 0; i < objects.Count; i++)
                {
                    objects[i].BubbleDown(provider, isRemoving);
                }


                // On the last element, the modifier is attached to or detached from this object's
                // target property.
                if (provider.Index == provider.Path.Length - 1)
                {
                    if (isRemoving)
                    {
                        RemovePropertyModifier(provider.PropertyModifierDescriptor, provider.Source);
                    }
                    else
                    {
                        AddPropertyModifier(provider);
                    }
                }
                else
                {
                    SimulationObjectPropertyModifierProvider prover = new SimulationObjectPropertyModifierProvider(provider.Index + 1, provider.Source, provider.PropertyModifierDescriptor, provider.DescriptorSource);
                    BubbleDown(prover, isRemoving);
                }
            }

            #endregion

            #region Multiple CompareTags check token in container

            else if (CompareTags(provider.Path[provider.Index]))
            {
                // A tag match on the last element applies the modifier here. On an earlier
                // element, the next element is recorded and tried on the children or, if it leads
                // upward, from this object.
                if (provider.Index == provider.Path.Length - 1)
                {
                    if (isRemoving)
                    {
                        RemovePropertyModifier(provider.PropertyModifierDescriptor, provider.Source);
                    }
                    else
                    {
                        AddPropertyModifier(provider);
                    }
                }
                else
                {
                    SimulationObjectPropertyModifierProvider prover = new SimulationObjectPropertyModifierProvider(provider.Index + 1, provider.Source, provider.PropertyModifierDescriptor, provider.DescriptorSource);

                    AddOrRemoveProvider(prover, isRemoving, DescendingPropertyModifierProviders);

                    // Wrong direction
                    if (prover.Path[prover.Index] == SimulationObjectPropertyPath.Parent || prover.Path[prover.Index] == SimulationObjectPropertyPath.ParentRecursive || prover.Path[prover.Index] == SimulationObjectPropertyPath.Root)
                    {
                        BubbleUp(prover, isRemoving);
                    }
                    else
                    {
                        for (int i = 0; i < objects.Count; i++)
                        {
                            objects[i].BubbleDown(prover, isRemoving);
                        }
                    }
                }
            }

            #endregion
        }
    }

    /// <summary>
    /// Adding always appends, so duplicates are possible. Removing deletes only the first entry
    /// whose Source and modifier descriptor are the same references. Path index is not compared.
    /// </summary>
    private void AddOrRemoveProvider(SimulationObjectPropertyModifierProvider provider, bool isRemoving, System.Collections.Generic.List<SimulationObjectPropertyModifierProvider> propertyModifierProviders)
    {
        if (isRemoving)
        {
            for (int i = 0; i < propertyModifierProviders.Count; i++)
            {
                if ((object)propertyModifierProviders[i].Source == (object)provider.Source && (object)propertyModifierProviders[i].PropertyModifierDescriptor == (object)provider.PropertyModifierDescriptor)
                {
                    propertyModifierProviders.Remove(propertyModifierProviders[i]);
                    break;
                }
            }
        }
        else
        {
            propertyModifierProviders.Add(provider);
        }
    }

    /// <summary>
    /// If this object has no property with the target name, nothing happens.
    /// </summary>
    private void AddPropertyModifier(SimulationObjectPropertyModifierProvider provider)
    {
        SimulationObjectProperty simulationObjectProperty = GetProperty(provider.PropertyModifierDescriptor.TargetProperty);

        if (simulationObjectProperty != null)
        {
            AddPropertyModifier(simulationObjectProperty, provider.PropertyModifierDescriptor.CreatePropertyModifier(this, provider));
        }
    }

    /// <summary>
    /// Bound properties must be computed before the property that depends on them. The property is
    /// moved just after the latest bound property in the list when it stands before it. A binding
    /// that would close a cycle is reported to stderr, and then the modifier is not added at all.
    /// </summary>
    private void AddPropertyModifier(SimulationObjectProperty property, SimulationObjectPropertyModifier propertyModifier)
    {
        // Bindings are only tracked when the modifier's Source is this object, or when
        // BindOnSource is false.
        if (propertyModifier.BindedProperties != null && ((object)propertyModifier.Source == (object)this || !propertyModifier.BindOnSource))
        {
            List<SimulationObjectProperty> dependsOf = new List<SimulationObjectProperty>();

            // dependsOf collects every property that depends on this one, directly or
            // transitively. If a bound property is among them, the binding would close a loop.
            FillBindingDependance(dependsOf, property);

            // Starts at -1; it rises to the highest index among the bound properties. A bound
            // property not found in the list gives -1.
            int index = -1;

            for (int i = 0; i < propertyModifier.BindedProperties.Count; i++)
            {
                if (dependsOf.Contains(propertyModifier.BindedProperties[i]))
                {
                    Console.Error.WriteLine("SimulationObject : Add the simulationModifierDescriptor with binding on simulationProperty " + property.Name + " lead to a cyclic reference");
                    return;
                }

                // The bound property's Bindings list the properties that read it. MoveDependance
                // and the cycle check walk these lists.
                propertyModifier.BindedProperties[i].Bindings.Add(property);

                int j = properties.IndexOf(propertyModifier.BindedProperties[i]);
                if (index < j)
                {
                    index = j;
                }
            }

            // Example: properties P, Q, R, where P binds on R at index 2. P is at index 0, so it
            // is removed, giving Q, R, and then inserted at index 2, giving Q, R, P.
            int c = properties.IndexOf(property);
            if (c < index)
            {
                MoveDependance(index, property);
            }
        }

        // Modifiers are kept in the order set by their type's default comparison. Process walks
        // them in that sequence. An equal entry is inserted at the matching slot.
        int objectPropertModifierIndex = property.PropertyModifiers.BinarySearch(propertyModifier);
        if (objectPropertModifierIndex < 0)
        {
            property.PropertyModifiers.Insert(~objectPropertModifierIndex, propertyModifier);
        }
        else
        {
            property.PropertyModifiers.Insert(objectPropertModifierIndex, propertyModifier);
        }
    }

    /// <summary>
    /// Reinserts the property at index after removing it, then does the same for each property that
    /// depends on it.
    /// </summary>
    private void MoveDependance(int index, SimulationObjectProperty property)
    {
        properties.Remove(property);
        properties.Insert(index, property);

        for (int i = 0; i < property.Bindings.Count; i++)
        {
            MoveDependance(index, property.Bindings[i]);
        }

    }

    /// <summary>
    /// Depth-first walk over Bindings. The Contains check stops a property from being visited
    /// twice.
    /// </summary>
    private void FillBindingDependance(List<SimulationObjectProperty> dependsOf, SimulationObjectProperty source)
    {
        for (int i = 0; i < source.Bindings.Count; i++)
        {
            if (dependsOf.Contains(source.Bindings[i]) == false)
            {
                dependsOf.Add(source.Bindings[i]);
                FillBindingDependance(dependsOf, source.Bindings[i]);
            }
        }
    }

    /// <summary>
    /// Removes every modifier on the target property that has this Source and this descriptor
    /// reference. Matches are gathered first, because removing during the foreach would break the
    /// enumeration.
    /// </summary>
    private void RemovePropertyModifier(SimulationObjectPropertyModifierDescriptor propertyModifierDescriptor, SimulationObject source)
    {
        SimulationObjectProperty simulationObjectProperty = GetProperty(propertyModifierDescriptor.TargetProperty);

        if (simulationObjectProperty != null)
        {
            List<SimulationObjectPropertyModifier> modifiersToRemove = new List<SimulationObjectPropertyModifier>();
            foreach (SimulationObjectPropertyModifier simulationObjectPropertyModifier in simulationObjectProperty.PropertyModifiers)
            {
                if ((object)simulationObjectPropertyModifier.Source == (object)source && (object)simulationObjectPropertyModifier.PropertyModifierDescriptor == (object)propertyModifierDescriptor)
                {
                    modifiersToRemove.Add(simulationObjectPropertyModifier);
                }
            }

            foreach (SimulationObjectPropertyModifier simulationObjectPropertyModifier in modifiersToRemove)
            {
                RemovePropertyModifier(simulationObjectProperty, simulationObjectPropertyModifier);
            }
        }
    }

    /// <summary>
    /// Unlinks the modifier. Bindings are undone under the same condition AddPropertyModifier used
    /// to create them.
    /// </summary>
    private void RemovePropertyModifier(SimulationObjectProperty property, SimulationObjectPropertyModifier propertyModifier)
    {
        property.PropertyModifiers.Remove(propertyModifier);

        if (propertyModifier.BindedProperties != null)
        {
            if ((object)propertyModifier.Source == (object)this || !propertyModifier.BindOnSource)
            {
                for (int i = 0; i < propertyModifier.BindedProperties.Count; i++)
                {
                    propertyModifier.BindedProperties[i].Bindings.Remove(property);
                }
            }
        }
    }

    #endregion

    #region Public Methods

    /// <summary>
    /// Writes a readable tree. Descriptors, properties and children are each sorted by name, so the
    /// output does not depend on list order. Each line ends with a carriage return followed by a
    /// line feed.
    /// </summary>
    public System.Text.StringBuilder Dump(string indent)
    {
        System.Text.StringBuilder builder = new System.Text.StringBuilder();

        builder.AppendFormat("{0}SimulationObject: {1}\r{2}", indent, Name, "\n");

        List<SimulationObjectDescriptor> descriptorSort = new List<SimulationObjectDescriptor>(Descriptors);
        descriptorSort.Sort((left, right) =>
        {
            return left.Name.ToString().CompareTo(right.Name.ToString());
        });

        builder.AppendFormat("{0}  Descriptors: {1}\r{2}", indent, descriptorSort.Count, "\n");

        for (int index = 0; index < descriptorSort.Count; index = index + 1)
        {
            builder.AppendFormat("{0}    Descriptor {1:D02} = {2}\r{3}", indent, index, descriptorSort[index].Name, "\n");
        }

        List<SimulationObjectProperty> propertySort = new List<SimulationObjectProperty>(Properties);

        propertySort.Sort((left, right) =>
        {
            return left.Name.ToString().CompareTo(right.Name.ToString());
        });

        builder.AppendFormat("{0}  Properties: {1}\r{2}", indent, propertySort.Count, "\n");

        for (int index = 0; index < propertySort.Count; index = index + 1)
        {
            // Shows each value rounded to three decimals, followed by its raw float bytes in hex,
            // so values that differ below the shown precision can still be told apart.
            builder.AppendFormat("{0}    Property {1:D03}, {2} = {3:F3} {4}\r{5}", indent, index, propertySort[index].Name, propertySort[index].Value, BitConverter.ToString(BitConverter.GetBytes(propertySort[index].Value)), "\n");
        }

        List<SimulationObject> objectsSort = new List<SimulationObject>(Objects);
        // Children with equal names are ordered by GetHashCode, which depends on their property
        // values.
        objectsSort.Sort((left, right) =>
        {
            int textComparison = left.Name.ToString().CompareTo(right.Name.ToString());

            if (textComparison == 0)
            {
                return left.GetHashCode().CompareTo(right.GetHashCode());
            }

            return textComparison;
        });

        builder.AppendFormat("{0}  Children: {1}\r{2}", indent, objectsSort.Count, "\n");

        // Each level of children is indented six more spaces.
        indent = indent + "      ";

        for (int index = 0; index < objectsSort.Count; index = index + 1)
        {
            builder.Append(objectsSort[index].Dump(indent));
        }

        return builder;

    }

    /// <summary>
    /// Hashes the property values, formatted to three decimals in name order. The result changes
    /// whenever a value changes, and objects with equal values get equal hashes.
    /// </summary>
    public override int GetHashCode()
    {
        List<SimulationObjectProperty> orderedProperties = new List<SimulationObjectProperty>(Properties);
        orderedProperties.Sort((left, right) =>
        {
            return left.Name.ToString().CompareTo(right.Name.ToString());
        });

        System.Text.StringBuilder builder = new System.Text.StringBuilder();

        for (int index = 0; index < orderedProperties.Count; index = index + 1)
        {
            builder.AppendFormat("{0:F3}", orderedProperties[index].Value);
        }

        return builder.ToString().GetHashCode();
    }

    #endregion
}

/// <summary>
/// Holds the running value while a property is computed. Modifiers read and write CurrentValue, and
/// PercentBaseValue holds the value each priority group started from.
/// </summary>
public class SimulationObjectContext
{
    public float CurrentValue { get; set; }

    public float PercentBaseValue { get; set; }

    public SimulationObject SimulationObject { get; set; }

    public SimulationObjectContext(SimulationObject simulationObject)
    {
        this.SimulationObject = simulationObject;
    }

    /// <summary>
    /// Sets the starting value: Value for a Permanent property, otherwise BaseValue. For a Compound
    /// property, this start is replaced by a combination of the children's values.
    /// </summary>
    private void Reset(SimulationObjectProperty property)
    {
        CurrentValue = 0f;

        if (property != null)
        {
            if (property.HasAllFlags(SimulationObjectPropertyDescriptor.SimulationObjectPropertyBitField.Permanent))
            {
                CurrentValue = property.Value;
            }
            else
            {
                CurrentValue = property.BaseValue;
            }

            // Children without the property are skipped. If no child has it, the starting value
            // stays. Child values 3, 5 and 2 give 10 by default, 2 with CompoundMinimum, and 5
            // with CompoundMaximum. CompoundMinimum wins when both flags are set.
            if (property.HasAllFlags(SimulationObjectPropertyDescriptor.SimulationObjectPropertyBitField.Compound) && SimulationObject != null)
            {
                int count = SimulationObject.Objects.Count;

                bool firstProperty = true;

                for (int i = 0; i < count; i++)
                {
                    SimulationObjectProperty collectionProperty = SimulationObject.Objects[i].GetProperty(property.Name);

                    if (collectionProperty == null)
                    {
                        continue;
                    }

                    if (firstProperty)
                    {
                        firstProperty = false;
                        CurrentValue = collectionProperty.Value;
                    }
                    else if (property.HasAllFlags(SimulationObjectPropertyDescriptor.SimulationObjectPropertyBitField.CompoundMinimum))
                    {
                        CurrentValue = Math.Min(CurrentValue, collectionProperty.Value);
                    }
                    else if (property.HasAllFlags(SimulationObjectPropertyDescriptor.SimulationObjectPropertyBitField.CompoundMaximum))
                    {
                        CurrentValue = Math.Max(CurrentValue, collectionProperty.Value);
                    }
                    else
                    {
                        CurrentValue += collectionProperty.Value;
                    }
                }
            }
        }

        // Before any modifier runs, the percent base equals the starting value.
        PercentBaseValue = CurrentValue;
    }

    /// <summary>
    /// Resets, then runs every modifier in list order, handing each one this context.
    /// </summary>
    public void Process(SimulationObjectProperty property)
    {
        Reset(property);

        // Modifiers at priority 0 that come first use the starting value. At each change of
        // priority, the value reached so far becomes the new base. If a priority 0 modifier takes
        // 100 to 120, the first priority 1 modifier sees a PercentBaseValue of 120.
        float currentPriority = 0f;

        for (int i = 0; i < property.PropertyModifiers.Count; i++)
        {
            if (currentPriority != property.PropertyModifiers[i].Priority)
            {
                currentPriority = property.PropertyModifiers[i].Priority;
                PercentBaseValue = CurrentValue;
            }

            property.PropertyModifiers[i].Process(this);
        }
    }

    /// <summary>
    /// Runs the same steps as Process, but only for modifiers flagged IsBase. Priority groups are
    /// formed from those modifiers alone.
    /// </summary>
    public void ProcessBaseValue(SimulationObjectProperty property)
    {
        Reset(property);

        float currentPriority = 0f;

        for (int i = 0; i < property.PropertyModifiers.Count; i++)
        {
            if (property.PropertyModifiers[i].HasFlag(SimulationObjectPropertyModifierDescriptorFlags.IsBase))
            {
                if (currentPriority != property.PropertyModifiers[i].Priority)
                {
                    currentPriority = property.PropertyModifiers[i].Priority;
                    PercentBaseValue = CurrentValue;
                }

                property.PropertyModifiers[i].Process(this);
            }
        }
    }
}
