using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Holds the active alterations of a battle ship and dispatches the ship's events to them, by
/// descending priority (ties in the order they were added), until one answers Stop.
/// </summary>
public class AlterationController : MonoBehaviour
{
	#region Fields

	private readonly List<Alteration> alterations = new List<Alteration>();

	#endregion

	#region Methods

	/// <summary>
	/// Activates the alteration component of that name, adding the component (named after its
	/// class) when the ship has none. An active alteration is not added twice.
	/// </summary>
	public void AddAlteration(StaticString name)
	{
		if (null != this.Find(name))
		{
			return;
		}

		Alteration alteration = null;
		foreach (Alteration component in this.GetComponents<Alteration>())
		{
			if (component.Name == name)
			{
				alteration = component;
				break;
			}
		}

		if (null == alteration)
		{
			alteration = this.gameObject.AddComponent((string)name) as Alteration;
			if (null == alteration)
			{
				Diagnostics.LogError("[AlterationController] AddAlteration: unknown alteration '" + (string)name + "'.");
				return;
			}
		}

		int index = 0;
		while (index < this.alterations.Count && this.alterations[index].Priority >= alteration.Priority)
		{
			index++;
		}
		this.alterations.Insert(index, alteration);
		alteration.OnAlterationAdded();
	}

	public void RemoveAlteration(StaticString name)
	{
		Alteration alteration = this.Find(name);
		if (null != alteration)
		{
			this.alterations.Remove(alteration);
			alteration.OnAlterationRemoved();
		}
	}

	public void NotifyEvent(StaticString eventName, params object[] parameters)
	{
		// A copy, since a handler may add or remove alterations while the event is dispatched.
		Alteration[] alterations = this.alterations.ToArray();
		for (int index = 0; index < alterations.Length; index++)
		{
			if (Alteration.Response.Stop == alterations[index].HandleEvent(eventName, parameters))
			{
				break;
			}
		}
	}

	public void Unload()
	{
		while (0 < this.alterations.Count)
		{
			Alteration alteration = this.alterations[this.alterations.Count - 1];
			this.alterations.RemoveAt(this.alterations.Count - 1);
			alteration.OnAlterationRemoved();
		}
	}

	private Alteration Find(StaticString name)
	{
		for (int index = 0; index < this.alterations.Count; index++)
		{
			if (this.alterations[index].Name == name)
			{
				return this.alterations[index];
			}
		}
		return null;
	}

	#endregion
}
