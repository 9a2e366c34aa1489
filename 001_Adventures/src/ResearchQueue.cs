/*
 * Holds an empire's ordered research list, served front first, with at most one entry per
 * technology name. Entries added or removed through Enqueue, Dequeue, RemoveAt and Remove raise
 * CollectionChanged, but ReadXml fills the list without raising it. Each new Research takes the
 * queue's Empire, so SetEmpire should run before enqueueing; it also repoints existing entries,
 * whose costs depend on it. Serialization writes each entry as a Research element and reads it
 * back by looking up the technology name in the technology datatable.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;
using Cyrotor;

public class ResearchQueue : IXmlSerializable
{
    /// <summary>
    /// Raised after the list changes, with the affected Research as the element.
    /// </summary>
    public event CollectionChangeEventHandler CollectionChanged;


    /// <summary>
    /// Stored and serialized here, but not read by any method in this class.
    /// </summary>
    public float OverProduction
    {
        get;
        set;
    }


    public int Length
    {
        get { return queue.Count; }
    }


    List<Research> queue = new List<Research>();


    /// <summary>
    /// Private; it is set only through SetEmpire and handed to each Research that Enqueue creates.
    /// </summary>
    Empire Empire
    {
        get;
        set;
    }


    public ResearchQueue()
    {
    }


    #region Methods

    /// <summary>
    /// Matches on the name converted to StaticString, so two Technology objects with the same name
    /// count as the same entry.
    /// </summary>
    public bool Contains(string technoName)
    {
        for (int i = 0; i < queue.Count; i++)
        {
            if (queue[i].Technology.Name == (StaticString)technoName)
                return true;
        }
        return false;
    }


    public bool Contains(Technology techno)
    {
        return Contains((string)techno.Name);
    }


    public bool Contains(Research research)
    {
        return Contains(research.Technology);
    }


    /// <summary>
    /// Returns null instead of throwing when the queue is empty.
    /// </summary>
    public Research Dequeue()
    {
        if (queue.Count > 0)
        {
            Research research = queue[0];
            queue.RemoveAt(0);
            OnCollectionChanged(CollectionChangeAction.Remove, research);
            return research;
        }
        return null;
    }


    /// <summary>
    /// A null technology is ignored. The parameters become the Research's Parameters, and a string
    /// in the first slot becomes its Order.
    /// </summary>
    public void Enqueue(Technology techno, params object[] parameters)
    {
        if (techno != null)
        {
            Research research = new Research(techno, Empire, parameters);
            Enqueue(research);
        }
    }


    /// <summary>
    /// An entry whose technology name is already queued is dropped without an event.
    /// </summary>
    public void Enqueue(Research research)
    {
        if (research != null && (!Contains(research)))
        {
            queue.Add(research);
            OnCollectionChanged(CollectionChangeAction.Add, research);
        }
    }


    /// <summary>
    /// Compares Technology objects with ==, unlike Contains, which compares names; returns -1 when
    /// absent.
    /// </summary>
    public int GetIndex(Technology technology)
    {
        for (int i = 0; i < queue.Count; i++)
        {
            if (queue[i].Technology == technology)
                return i;
        }
        return -1;
    }


    public Research Peek()
    {
        if (queue.Count > 0)
            return queue[0];
        return null;
    }


    public Research Peek(Technology technology)
    {
        foreach (Research item in queue)
        {
            if (item.Technology == technology)
                return item;
        }
        return null;
    }


    /// <summary>
    /// Unlike Peek, an out-of-range index throws instead of returning null.
    /// </summary>
    public Research PeekAt(int index)
    {
        if ((0 <= index) && (index < queue.Count))
            return queue[index];
        else
            throw new IndexOutOfRangeException();
    }


    public void RemoveAt(int index)
    {
        if ((0 <= index) && (index < queue.Count))
        {
            Research research = queue[index];
            queue.RemoveAt(index);
            OnCollectionChanged(CollectionChangeAction.Remove, research);
        }
        else
            throw new IndexOutOfRangeException();
    }


    /// <summary>
    /// index stays -1 when no entry matches, and the range check turns that into false. On a match,
    /// RemoveAt raises the Remove event.
    /// </summary>
    public bool Remove(Technology technology)
    {
        int index = -1;
        for (int i = 0; i < queue.Count; i++)
        {
            if (queue[i].Technology == technology)
            {
                index = i;
                break;
            }
        }
        if (0 <= index && index < queue.Count)
        {
            RemoveAt(index);
            return true;
        }
        return false;
    }
    #endregion Methods


    #region IXmlSerializable

    public virtual System.Xml.Schema.XmlSchema GetSchema()
    {
        return (null);
    }


    /// <summary>
    /// TryParse leaves 0 when the attribute is missing or malformed. An empty element holds no
    /// entries and is skipped whole; otherwise the loop steps into the children and handles each
    /// Research element in turn.
    /// </summary>
    public void ReadXml(System.Xml.XmlReader reader)
    {
        float overProduction = 0f;
        float.TryParse(reader.GetAttribute("OverProduction"), out overProduction);
        OverProduction = overProduction;
        if (reader.IsEmptyElement == true)
        {
            reader.Skip();
            return;
        }
        reader.MoveToContent();
        if (reader.IsEmptyElement == false)
        {
            reader.ReadStartElement();
            reader.MoveToContent();
            // ReadToNextSibling moves past non-Research elements to the next Research sibling. The
            // loop ends at the closing tag, or when no such sibling remains.
            while ((reader.NodeType == System.Xml.XmlNodeType.Element) && (reader.Name == "Research" || reader.ReadToNextSibling("Research")))
            {
                // Get the technology.
                string technologyName = reader.GetAttribute("Technology");
                ITechnologyElementDatatable technologyElementDatatable = _Datatables.GetDatatable<ITechnologyElementDatatable>();
                Diagnostics.Assert(null != technologyElementDatatable);
                Technology technology = null;
                if (technologyElementDatatable.TryGetValue(technologyName, out technology) == true)
                {
                    string order = reader.GetAttribute("Order");
                    Research research = new Research(technology, this.Empire, order);
                    // Reads Boosted and Progress, then skips past the element, which advances the
                    // loop to the next sibling.
                    research.ReadXml(reader);
                    // Add the research.
                    queue.Add(research);
                }
                else
                {
                    // An unknown name drops the entry, and Skip still moves past it so the loop
                    // keeps going.
                    Diagnostics.LogError("[ResearchQueue] ReadXml: unable to resolve the technology element (" + technologyName + "), research is lost...");
                    reader.Skip();
                }
            }
            reader.MoveToContent();
        }
        // Consumes the closing tag of the queue element.
        reader.Skip();
    }


    /// <summary>
    /// Each entry keeps its own Empire reference for its cost, so every entry is updated along with
    /// the queue.
    /// </summary>
    public void SetEmpire(Empire empire)
    {
        this.Empire = empire;
        for (int i = 0; i < queue.Count; i++)
            queue[i].Empire = empire;
    }


    public void WriteOuterXml(System.Xml.XmlWriter writer, string elementName = null)
    {
        Diagnostics.Assert(null != writer);
        writer.WriteStartElement(!string.IsNullOrEmpty(elementName) ? elementName : "ResearchQueue");
        WriteXml(writer);
        writer.WriteEndElement();
    }


    /// <summary>
    /// Count is written only for a non-empty queue, and ReadXml does not rely on it because it
    /// counts the Research child elements itself.
    /// </summary>
    public void WriteXml(System.Xml.XmlWriter writer)
    {
        Diagnostics.Assert(null != writer);
        writer.WriteAttributeString("OverProduction", OverProduction.ToString("R"));
        if (queue.Count > 0)
        {
            writer.WriteAttributeString("Count", queue.Count.ToString());
            foreach (Research research in queue)
                research.WriteOuterXml(writer);
        }
    }
    #endregion IXmlSerializable


    /// <summary>
    /// The null check covers the case of no subscribers.
    /// </summary>
    private void OnCollectionChanged(CollectionChangeAction action, object element)
    {
        if (CollectionChanged != null)
            CollectionChanged.Invoke(this, new CollectionChangeEventArgs(action, element));
    }
}
