using System.Reflection;
using XmlNode = Mapping.XmlNode;

/// <summary>
/// Walks a tree of mapping nodes. Subclasses decide what visiting a node does and how a node's
/// condition is evaluated; Reflect lets them dispatch to methods named after a node's type.
/// </summary>
public abstract class XmlNodeTraversal
{
	#region Methods

	public virtual void Reset()
	{
	}

	protected abstract bool Evaluate(XmlNode node);

	protected abstract void Traverse(ref XmlNode node);

	/// <summary>
	/// Calls the instance method of this name (public or not) with the given arguments. Nothing
	/// happens, and null is returned, when there is no such method.
	/// </summary>
	protected object Reflect(string methodName, object[] parameters)
	{
		MethodInfo method = this.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
		if (null == method)
		{
			return null;
		}

		return method.Invoke(this, parameters);
	}

	#endregion
}
