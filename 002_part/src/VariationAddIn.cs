/*
 * Picks a weighted random variation for a Variation node and registers it as "$(Variation)" in the
 * interpreter context, so later nodes can evaluate it.
 */
using UnityEngine;
using System;
using System.Xml;
using XmlNode = Mapping.XmlNode;

/// <summary>
/// This class proposes the addin for Variation node.
/// </summary>
public class VariationAddIn : SimulationObjectTraversal.AddIn
{
	public VariationAddIn()
	{
	}

	/// <summary>
	/// Turns an index into letters: 0 gives "A" and 25 gives "Z". 26 gives "BA", because 26 % 26
	/// gives "A" and 26 / 26 = 1 puts "B" in front.
	/// </summary>
	public static string ToVariation(int value)
	{
		string ret = string.Empty + (char)((value % ('Z' - 'A' + 1)) + 'A');
		if (('Z' - 'A' + 1) <= value)
		{
			ret = ret.Insert(0, ToVariation(value / ('Z' - 'A' + 1)));
		}
		return ret;
	}

	public override void OnEnter(XmlNode node, ref GameObject gameObject, ISimulationObjectTraversal traversal)
	{
		if (node is XmlVariationNode)
		{
			XmlVariationNode xmlNode = node as XmlVariationNode;

			if (string.IsNullOrEmpty(xmlNode.Weights))
			{
				return;
			}

			if (string.IsNullOrEmpty(xmlNode.Separators))
			{
				return;
			}

			char[] separators = xmlNode.Separators.ToCharArray();
			string[] items = xmlNode.Weights.Split(separators);

			if (items.Length != 0)
			{
				int[] weights = new int[items.Length];

				int sum = 0;
				for (int index = 0; index < items.Length; ++index)
				{
					int weight = 0;
					// Items that don't parse count as weight 0 and add nothing to the sum.
					if (int.TryParse(items[index], out weight))
					{
						sum += weight;
					}
				
					weights[index] = weight;
				}

				// Example: weights "1,3" give a sum of 4. A value of 0 selects "A", and values 1
				// to 3 select "B". If the sum is 0, no index is picked and the empty string is
				// registered.
				int value = UnityEngine.Random.Range(0, sum);
				for (int index = 0; index < items.Length; ++index)
				{
					if (value < weights[index])
					{
						string variation = ToVariation(index);
						traversal.InterpreterContext.Register("$(Variation)", variation);
						return;
					}

					value -= weights[index];
				}
			}

			traversal.InterpreterContext.Register("$(Variation)", string.Empty);
		}
	}
}
