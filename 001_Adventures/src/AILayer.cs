using System.Collections;
using System.Xml;

/// <summary>
/// One part of an AI. The AI runs the begin, process and end steps of its enabled layers each
/// turn and ticks them in between; a layer talks to the others through the context and the
/// blackboard of its parent.
/// </summary>
public abstract class AILayer
{
	#region Constructors
	protected AILayer(AI parent)
	{
		Diagnostics.Assert(null != parent, "[AILayer] AILayer: invalid null parent.");
		this.Parent = parent;
	}
	#endregion

	#region Properties
	public AI Parent { get; private set; }

	public Empire Empire
	{
		get
		{
			return this.Parent.Empire;
		}
	}

	public bool Enable { get; set; }
	#endregion

	#region Methods
	public virtual void Bind()
	{
	}

	public virtual void Unbind()
	{
	}

	public virtual void RefreshRegistryValues()
	{
	}

	public virtual IEnumerator BeginProcess()
	{
		yield break;
	}

	public virtual IEnumerator Process()
	{
		yield break;
	}

	public virtual IEnumerator EndProcess()
	{
		yield break;
	}

	public virtual IEnumerator Tick()
	{
		yield break;
	}

	/// <summary>
	/// Reads the attributes of the layer's element; the reader is still on its start tag.
	/// </summary>
	public virtual void ReadXmlAttributes(XmlReader reader)
	{
		bool enable;
		if (bool.TryParse(reader.GetAttribute("Enable"), out enable))
		{
			this.Enable = enable;
		}
	}

	/// <summary>
	/// Reads the content of the layer's element; the reader is on its first child.
	/// </summary>
	public virtual void ReadXml(XmlReader reader)
	{
	}

	public virtual void WriteXml(XmlWriter writer)
	{
	}

	public virtual void WriteOuterXml(XmlWriter writer, string elementName = null)
	{
		Diagnostics.Assert(null != writer);
		writer.WriteStartElement(string.IsNullOrEmpty(elementName) ? "AI_Layer" : elementName);
		writer.WriteAttributeString("Class", this.GetType().ToString());
		writer.WriteAttributeString("Enable", this.Enable.ToString());
		this.WriteXml(writer);
		writer.WriteEndElement();
	}
	#endregion
}
