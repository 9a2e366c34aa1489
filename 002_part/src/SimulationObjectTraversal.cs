using UnityEngine;
using System;
using System.Collections.Generic;
using XmlNode = Mapping.XmlNode;

/// <summary>
/// This class is the interpretation part. It handles the nodes (tags) of a mapping.
/// It will call the different add-ins when coming in a node and when going out of the node.
/// </summary>
public class SimulationObjectTraversal : XmlNodeTraversal, ISimulationObjectTraversal
{
	/// <summary>
	/// Node types with no add-in here are dispatched by reflection to "OnEnter" or "OnLeave" plus
	/// the type name.
	/// </summary>
	public SimulationObjectTraversal()
	{
		this.addins.Add("GameObject", new GameObjectAddIn());
		this.addins.Add("Material", new GameObjectMaterialAddIn());
		this.addins.Add("Transform", new GameObjectTransformAddIn());
		this.addins.Add("Variation", new VariationAddIn());
	}

	public SimulationObject SimulationObject
	{
		get;
		set;
	}

	public InterpreterContext InterpreterContext
	{
		get
		{
			return this.context;
		}
	}

	public GameObject GameObject
	{
		get
		{
			return this.gameObject;
		}
	}
	
	/// <summary>
	/// Builds a new context bound to the current SimulationObject, so set SimulationObject before
	/// calling Reset.
	/// </summary>
	public override void Reset()
	{
		base.Reset();

		this.gameObject = null;
		this.context = new InterpreterContext(this.SimulationObject);
	}

	/// <summary>
	/// A null context keeps the fresh one built by Reset.
	/// </summary>
	public void Reset(InterpreterContext context)
	{
		this.Reset();

		if (null != context)
		{
			this.context = context;
		}
	}

	/// <summary>
	/// The current object is cleared once per call, not once per top-level node.
	/// </summary>
	public void Traverse(XmlNode[] nodes, InterpreterContext context)
	{
		this.Reset(context);

		if (null == nodes)
		{
			return;
		}

		for (int index = 0; index < nodes.Length; ++index)
		{
			if (null != nodes[index])
			{
				this.Traverse(ref nodes[index]);
			}
		}
	}

	/// <summary>
	/// A node without a transformed condition evaluates to false and is skipped. Convert.ChangeType
	/// throws if the result cannot become a bool.
	/// </summary>
	protected override bool Evaluate(XmlNode node)
	{
		String[] InfixTransformedCondition = node.InfixTransformedCondition;
		if (null != InfixTransformedCondition)
		{
			object result = Interpreter.Execute(InfixTransformedCondition, this.context);
			return (bool)Convert.ChangeType(result, typeof(bool));
		}
		return false;
	}

	protected override void Traverse(ref XmlNode node)
	{
		if (null == node)
		{
			throw new ArgumentNullException();
		}

		// We assume here we found the node, we ignore the rest of the tags.
		// This means there cannot have several "GameObject" nodes defined in the same fallback.
		if (node is XmlFallbackNode && null != this.gameObject)
		{
			return;
		}

		if (!String.IsNullOrEmpty(node.Condition) && !this.Evaluate(node))
		{
			return;
		}

		if (!String.IsNullOrEmpty(node.Type))
		{
			AddIn addin;
			this.addins.TryGetValue(node.Type, out addin);

			if (null != addin)
			{
				addin.OnEnter(node, ref this.gameObject, this);
			}
			else
			{
				this.Reflect("OnEnter" + node.Type, new object[] { node });
			}

			// Children are visited only while there is a current object, except that a Fallback
			// always visits its children.
			if (null != this.gameObject || node is XmlFallbackNode)
			{
				if (null != node.Nodes)
				{
					for (int index = 0; index < node.Nodes.Length; index++)
					{
						this.Traverse(ref node.Nodes[index]);
					}
				}
			}

			// OnLeave runs even when the children were skipped, so an add-in can restore the
			// object it replaced.
			if (null != addin)
			{
				addin.OnLeave(node, ref this.gameObject, this);
			}
			else
			{
				this.Reflect("OnLeave" + node.Type, new object[] { node });
			}
		}
		else
		{
			// Nodes without a Type only group children, which are traversed with the current
			// object unchanged.
			if (null != node.Nodes)
			{
				for (int index = 0; index < node.Nodes.Length; index++)
				{
					this.Traverse(ref node.Nodes[index]);
				}
			}
		}
	}

	private GameObject gameObject = null;
	private InterpreterContext context = null;
	private Dictionary<string, AddIn> addins = new Dictionary<string, AddIn>();

	/// <summary>
	/// This class is the base class for the "addins" concept in the xml loading sequence.
	/// </summary>
	public abstract class AddIn
	{
		protected AddIn()
		{
		}

		/// <summary>
		/// The current object is passed by ref. What OnEnter leaves there is what the children see,
		/// and what OnLeave leaves there is what later siblings see.
		/// </summary>
		public virtual void OnEnter(XmlNode node, ref GameObject gameObject, ISimulationObjectTraversal traversal)
		{
		}

		public virtual void OnLeave(XmlNode node, ref GameObject gameObject, ISimulationObjectTraversal traversal)
		{
		}
	}
}
