/*
 * Multiplies the current game object's local scale by a Transform node's UniformScale. For
 * example, scale (2,2,2) with 0.5 gives (1,1,1), and the default of 1 leaves it unchanged.
 */
using UnityEngine;
using System.Xml;
using XmlNode = Mapping.XmlNode;

/// <summary>
/// This class proposes the addin for Transform node.
/// </summary>
public class GameObjectTransformAddIn : SimulationObjectTraversal.AddIn
{
	public GameObjectTransformAddIn()
	{
	}

	public override void OnEnter(XmlNode node, ref GameObject gameObject, ISimulationObjectTraversal traversal)
	{
		if (node is XmlGameObjectTransformNode)
		{
			XmlGameObjectTransformNode xmlNode = node as XmlGameObjectTransformNode;
			gameObject.transform.localScale *= xmlNode.UniformScale;
		}
	}
}
