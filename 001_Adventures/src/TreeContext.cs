/*
 * Abstract base for context objects; declares only a protected constructor.
 */
using UnityEngine;

public abstract class TreeContext
{
	protected TreeContext()
	{
	}
}
