using System;
using System.Xml.Serialization;

namespace Mapping
{
	/// <summary>
	/// A node of a mapping (the "Node" tag), base of the tags a mapping is made of. A node with a
	/// Type is handed to the add-in of that type during a traversal; a node without one only groups
	/// its children. Its Condition, if any, must evaluate true for the node to be visited. Kept out
	/// of the global namespace so that System.Xml.XmlNode stays the XmlNode of every other file.
	/// </summary>
	[XmlRoot("Node")]
	[XmlType("Node")]
	[Serializable]
	public class XmlNode
	{
		#region Constructors

		public XmlNode()
		{
		}

		#endregion

		#region Properties

		[XmlAttribute("Type")]
		public string Type
		{
			get;
			set;
		}

		[XmlAttribute("Name")]
		public string Name
		{
			get;
			set;
		}

		[XmlAttribute("Condition")]
		public string Condition
		{
			get;
			set;
		}

		/// <summary>
		/// The Condition in postfix form, ready for Interpreter.Execute; set by OnPostDeserialize.
		/// </summary>
		[XmlIgnore]
		public string[] InfixTransformedCondition
		{
			get;
			private set;
		}

		[XmlElement(Type = typeof(XmlNode), ElementName = "Node")]
		[XmlElement(Type = typeof(XmlVariationNode), ElementName = "Variation")]
		[XmlElement(Type = typeof(XmlGameObjectNode), ElementName = "GameObject")]
		[XmlElement(Type = typeof(XmlFallbackNode), ElementName = "Fallback")]
		[XmlElement(Type = typeof(XmlGameObjectMaterialNode), ElementName = "Material")]
		[XmlElement(Type = typeof(XmlGameObjectTransformNode), ElementName = "Transform")]
		public XmlNode[] Nodes
		{
			get;
			set;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Prepares the node and its children once they are read: the condition is transformed to
		/// postfix.
		/// </summary>
		internal void OnPostDeserialize()
		{
			if (!string.IsNullOrEmpty(this.Condition))
			{
				this.InfixTransformedCondition = Interpreter.InfixTransform(this.Condition);
			}

			if (null != this.Nodes)
			{
				for (int index = 0; index < this.Nodes.Length; index++)
				{
					this.Nodes[index].OnPostDeserialize();
				}
			}
		}

		#endregion
	}
}
