/*
 * Applies textures, and optionally a new shader, to the renderer materials of the game object the
 * traversal is building when it meets a Material node. Each material gets a short name cut from
 * its current name. Every texture kind in the suffix table is then looked up under Resources,
 * trying up to three paths built from the node's evaluated Path, Prefix, Name and Suffix. The
 * edited array is written back to the renderer at the end.
 */
using UnityEngine;
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using XmlNode = Mapping.XmlNode;

public class GameObjectMaterialAddIn : SimulationObjectTraversal.AddIn
{
	/// <summary>
	/// Maps the ending of a texture resource name to the shader property it fills; for example, a
	/// resource ending in "_NORM" goes to "_BumpMap".
	/// </summary>
	private Dictionary<string, string> correspondence;

	public GameObjectMaterialAddIn()
	{
		this.correspondence = new Dictionary<string, string>();
		this.correspondence.Add("_DIFF", "_MainTex");
		this.correspondence.Add("_ILUM", "_SelfIlluminMap");
		this.correspondence.Add("_NORM", "_BumpMap");
		this.correspondence.Add("_OPA", "_AlphaMap");
		this.correspondence.Add("_SPEC", "_SpecMap");
	}

	public override void OnEnter(XmlNode node, ref GameObject gameObject, ISimulationObjectTraversal traversal)
	{
		// Objects without a renderer are left untouched; the game object itself is expected to be
		// non-null here.
		if (null == gameObject.renderer)
		{
			return;
		}

		if (node is XmlGameObjectMaterialNode)
		{
			XmlGameObjectMaterialNode xmlNode = node as XmlGameObjectMaterialNode;

			Material[] materials = gameObject.renderer.materials;
			// Holds the short material names. Only the shader branch fills it, so with no Shader
			// attribute, or a shader that fails to load, the texture loop below does nothing.
			List<string> names = new List<string>(materials.Length);

			// if we have a shader we need to create brand new material.
			if (!string.IsNullOrEmpty(xmlNode.ShaderName))
			{
				string path = traversal.InterpreterContext.Evaluate(xmlNode.ShaderName).ToString();
				Shader shader = Resources.Load(path) as Shader;
				if (null != shader)
				{
					for (int index = 0; index < materials.Length; ++index)
					{
						string materialName = materials[index].name;
						materials[index] = new Material(shader);

						// Example: "Wall-base_Brick (Instance)" becomes "Wall-base_Brick" and then
						// "_Brick"; "Rock-Grey", which has no "-base", becomes "Grey".
						materialName = materialName.Replace("(Instance)", string.Empty).Trim();
						if (materialName.Contains("-base"))
						{
							materialName = materialName.Substring(materialName.IndexOf("-base") + "-base".Length);
						}
						else
						{
							int indexOfDash = materialName.LastIndexOf('-');
							if (indexOfDash != -1)
							{
								materialName = materialName.Substring(indexOfDash + 1);
							}
						}
						
						names.Add(materialName);
					}
				}
			}

			string pathToDatabaseDirectory = traversal.InterpreterContext.Evaluate(xmlNode.Path).ToString();
			// A non-empty directory is changed to forward slashes with exactly one trailing slash,
			// so it can be joined straight onto the file name.
			if (!pathToDatabaseDirectory.Equals(string.Empty))
			{
				pathToDatabaseDirectory = pathToDatabaseDirectory.Replace('\\', '/');
			
				if (!pathToDatabaseDirectory.EndsWith("/"))
				{
					pathToDatabaseDirectory += '/';
				}
			}
			
			string prefix = traversal.InterpreterContext.Evaluate(xmlNode.Prefix).ToString();
			string name = traversal.InterpreterContext.Evaluate(xmlNode.Name).ToString();
			string suffix = traversal.InterpreterContext.Evaluate(xmlNode.Suffix).ToString();

			for (int index = 0; index < names.Count; ++index)
			{
				string completePath = pathToDatabaseDirectory + prefix + name + suffix + names[index];

				foreach (KeyValuePair<string, string> pair in this.correspondence)
				{
					// Tries the name with the suffix first, then without it, then with "_a" in its
					// place. For example, the first try is "Tex/" + "p" + "n" + "s" + "_Brick" +
					// "_DIFF".
					if (!SetTexture(ref materials[index], completePath + pair.Key, pair.Value))
					{
						string newCompletePath = pathToDatabaseDirectory + prefix + name + names[index];

						if (!SetTexture(ref materials[index], newCompletePath + pair.Key, pair.Value))
						{
							newCompletePath = pathToDatabaseDirectory + prefix + name + "_a" + names[index];
							this.SetTexture(ref materials[index], newCompletePath + pair.Key, pair.Value);
						}
					}
				}
			}

			gameObject.renderer.materials = materials;
		}
	}

	/// <summary>
	/// Returns false only when the material has the property but the texture can't be loaded. A
	/// missing property counts as success, so no fallback path is tried for it.
	/// </summary>
	private bool SetTexture(ref Material material, string path, string materialProperty)
	{
		if (material.HasProperty(materialProperty))
		{
			Texture2D texture = Resources.Load(path) as Texture2D;
			if (null != texture)
			{
				material.SetTexture(materialProperty, texture);
				return true;
			}

			return false;
		}

		return true;
	}
}
