using UnityEngine;
using System;
using System.Xml;
using XmlNode = Mapping.XmlNode;

/// <summary>
/// This class provides the addin for the game object Xml tag.
/// </summary>
public class GameObjectAddIn : SimulationObjectTraversal.AddIn
{
	/// <summary>
	/// Return true to stop later hooks. A hook that sets gameObject supplies the instance, and then
	/// Resources.Load is skipped.
	/// </summary>
	public delegate bool HookDelegate(string path, ref GameObject gameObject);

	public static event HookDelegate Hook;

	public GameObjectAddIn()
	{
	}

	/// <summary>
	/// Creates the node's object, trying the hooks first and then Resources.Load on the evaluated
	/// Prefab path. The new object is parented to the incoming object with an identity local
	/// transform. It becomes the current object for child nodes, or null when nothing was loaded.
	/// </summary>
	public override void OnEnter(XmlNode node, ref GameObject gameObject, ISimulationObjectTraversal traversal)
	{
		// 1. data
		root = gameObject;

		string name = string.IsNullOrEmpty(node.Name) ? "GameObject" : traversal.InterpreterContext.Evaluate(node.Name).ToString();

		this.gameObject = null;

		if (node is XmlGameObjectNode)
		{
			XmlGameObjectNode xmlNode = node as XmlGameObjectNode;
			if (!string.IsNullOrEmpty(xmlNode.Prefab))
			{
				string path = traversal.InterpreterContext.Evaluate(xmlNode.Prefab).ToString();

				// Hook for other logic.
				if (Hook != null)
				{
					foreach (HookDelegate method in Hook.GetInvocationList())
					{
						if (method(path, ref this.gameObject))
						{
							break;
						}
					}
				}

				// Then the original one.
				if (this.gameObject == null)
				{
					UnityEngine.Object resource = Resources.Load(path);
					if (null != resource)
					{
						this.gameObject = UnityEngine.Object.Instantiate(resource) as GameObject;
					}
				}

				// Renames only when node.Name is set; otherwise the object keeps its instantiated
				// name.
				if (this.gameObject != null && !string.IsNullOrEmpty(node.Name))
				{
					this.gameObject.name = name;
				}
			}
		}

		if (null != this.gameObject && null != root)
		{
			this.gameObject.transform.parent = root.transform;
			this.gameObject.transform.localPosition = Vector3.zero;
			this.gameObject.transform.localRotation = Quaternion.identity;
			this.gameObject.transform.localScale = Vector3.one;
		}

		gameObject = this.gameObject;
	}

	/// <summary>
	/// Restores the parent object for the nodes that follow. With no parent, the created object is
	/// handed up instead.
	/// </summary>
	public override void OnLeave(XmlNode node, ref GameObject gameObject, ISimulationObjectTraversal traversal)
	{
		// don't use the "gameobject" (ref) passed-in argument
		// because it was set to the gameobject of the current node.
		gameObject = root;

		// If nobody specified something...
		if (null == gameObject)
		{
			// just assume the GameObject that was just created is OK.
			gameObject = this.gameObject;
		}
	}

	private GameObject root;
	private GameObject gameObject;
}
