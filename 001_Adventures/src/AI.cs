using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;

/// <summary>
/// Base of the computer opponents: a list of layers run in order over a shared context and a
/// blackboard of messages, then the orders the layers posted are executed.
/// </summary>
public abstract class AI
{
	#region Fields
	protected List<AILayer> layers = new List<AILayer>();
	#endregion

	#region Constructors
	protected AI(Empire empire)
	{
		Diagnostics.Assert(null != empire, "[AI] AI: invalid null empire.");
		this.Empire = empire;
		this.AIContext = new Dictionary<StaticString, object>();
		this.AIBlackboard = new Blackboard();
	}
	#endregion

	#region Properties
	public Empire Empire { get; private set; }

	public Dictionary<StaticString, object> AIContext { get; private set; }

	public Blackboard AIBlackboard { get; private set; }

	public bool Enable { get; set; }
	#endregion

	#region Methods
	/// <summary>
	/// Registry values are read before the layers bind, so a layer binds with its tuned values.
	/// </summary>
	public virtual void Bind()
	{
		this.RefreshRegistryValues();
		for (int index = 0; index < this.layers.Count; index++)
		{
			this.layers[index].Bind();
		}
	}

	public virtual void Unbind()
	{
		for (int index = 0; index < this.layers.Count; index++)
		{
			this.layers[index].Unbind();
		}
	}

	public virtual void RefreshRegistryValues()
	{
		for (int index = 0; index < this.layers.Count; index++)
		{
			this.layers[index].RefreshRegistryValues();
		}
	}

	/// <summary>
	/// Ages the messages of the blackboard, once per turn before the AI runs.
	/// </summary>
	public void TurnUpdate()
	{
		this.AIBlackboard.TurnUpdate();
	}

	/// <summary>
	/// Fills the context, runs the layers, then executes the orders they left on the blackboard.
	/// </summary>
	public IEnumerator ProcessAsync()
	{
		this.FillContext();
		yield return this.BeginAIProcess();
		this.ProcessOrders();
	}

	/// <summary>
	/// Runs the whole process at once, for a change that must take effect right away.
	/// </summary>
	public void Process()
	{
		Coroutine.StartCoroutine(this.ProcessAsync()).Finish();
	}

	public IEnumerator Tick()
	{
		for (int index = 0; index < this.layers.Count; index++)
		{
			if (this.layers[index].Enable)
			{
				yield return this.layers[index].Tick();
			}
		}
	}

	public virtual void ReadXml(XmlReader reader)
	{
		bool enable;
		if (bool.TryParse(reader.GetAttribute("Enable"), out enable))
		{
			this.Enable = enable;
		}

		if (reader.IsEmptyElement)
		{
			reader.Skip();
			return;
		}

		reader.ReadStartElement();
		reader.MoveToContent();
		while (reader.NodeType == XmlNodeType.Element)
		{
			AILayer layer = (reader.Name == "AI_Layer") ? this.FindLayer(reader.GetAttribute("Class")) : null;
			if (layer != null)
			{
				this.ReadLayerXml(layer, reader);
			}
			else
			{
				reader.Skip();
			}
			reader.MoveToContent();
		}
		reader.ReadEndElement();
	}

	public virtual void WriteXml(XmlWriter writer)
	{
		writer.WriteAttributeString("Enable", this.Enable.ToString());
		for (int index = 0; index < this.layers.Count; index++)
		{
			this.layers[index].WriteOuterXml(writer);
		}
	}

	public void WriteOuterXml(XmlWriter writer, string elementName = null)
	{
		Diagnostics.Assert(null != writer);
		writer.WriteStartElement(string.IsNullOrEmpty(elementName) ? this.GetType().ToString() : elementName);
		this.WriteXml(writer);
		writer.WriteEndElement();
	}

	protected abstract void FillContext();

	protected abstract void ProcessOrders();

	/// <summary>
	/// Each step runs for every enabled layer, in the order of the layers, before the next step
	/// starts.
	/// </summary>
	protected virtual IEnumerator BeginAIProcess()
	{
		for (int index = 0; index < this.layers.Count; index++)
		{
			if (this.layers[index].Enable)
			{
				yield return this.layers[index].BeginProcess();
			}
		}

		for (int index = 0; index < this.layers.Count; index++)
		{
			if (this.layers[index].Enable)
			{
				yield return this.layers[index].Process();
			}
		}

		for (int index = 0; index < this.layers.Count; index++)
		{
			if (this.layers[index].Enable)
			{
				yield return this.layers[index].EndProcess();
			}
		}
	}

	protected void SetContextFromRegistry(string key, string registryPath, float defaultValue)
	{
		this.AIContext[key] = this.Empire.PersonalityController.GetRegistryValue<float>(registryPath + key, defaultValue);
	}

	/// <summary>
	/// A saved layer names its class; it is read into the layer of that class or of a class
	/// derived from it.
	/// </summary>
	private AILayer FindLayer(string className)
	{
		Type type = string.IsNullOrEmpty(className) ? null : Type.GetType(className);
		if (type == null)
		{
			Diagnostics.LogWarning("[AI] ReadXml: unknown layer class '" + className + "'.");
			return null;
		}

		return this.layers.Find(layer => type.IsInstanceOfType(layer));
	}

	private void ReadLayerXml(AILayer layer, XmlReader reader)
	{
		layer.ReadXmlAttributes(reader);
		if (reader.IsEmptyElement)
		{
			reader.Skip();
			return;
		}

		reader.ReadStartElement();
		reader.MoveToContent();
		layer.ReadXml(reader);
		reader.MoveToContent();
		while (reader.NodeType == XmlNodeType.Element)
		{
			reader.Skip();
			reader.MoveToContent();
		}
		reader.ReadEndElement();
	}
	#endregion
}
