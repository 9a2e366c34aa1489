using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

/// <summary>
/// One option of an options provider: a property carrying a GameOptionAttribute, on the provider's
/// class or on one of its interfaces. A latent option keeps the value set until Commit applies it.
/// </summary>
public class GameOption
{
	#region Fields
	private readonly object provider;
	private readonly PropertyInfo property;
	private bool latentPending;
	private object latentValue;
	private object storedValue;
	#endregion

	#region Constructors
	private GameOption(object provider, PropertyInfo property, GameOptionAttribute attribute)
	{
		this.provider = provider;
		this.property = property;
		this.GameOptionAttribute = attribute;
	}
	#endregion

	#region Properties
	public GameOptionAttribute GameOptionAttribute { get; private set; }

	public string PropertyName
	{
		get { return this.property.Name; }
	}

	public object Value
	{
		get { return this.GetValue(); }
		set
		{
			object converted = Convert.ChangeType(value, this.property.PropertyType, CultureInfo.InvariantCulture);
			if (this.GameOptionAttribute.Latent)
			{
				this.latentValue = converted;
				this.latentPending = true;
			}
			else
			{
				this.property.SetValue(this.provider, converted, null);
			}
		}
	}
	#endregion

	#region Methods
	/// <summary>
	/// With sortByPriority, the options come in ascending Priority, else in declaration order.
	/// </summary>
	public static GameOption[] GetOptions(object provider, bool sortByPriority)
	{
		List<GameOption> options = new List<GameOption>();
		if (null == provider)
			return options.ToArray();

		List<Type> types = new List<Type> {provider.GetType()};
		types.AddRange(provider.GetType().GetInterfaces());
		HashSet<string> names = new HashSet<string>();
		foreach (Type type in types)
		{
			foreach (PropertyInfo property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly))
			{
				GameOptionAttribute attribute = Attribute.GetCustomAttribute(property, typeof(GameOptionAttribute), true) as GameOptionAttribute;
				if (null != attribute && names.Add(property.Name))
					options.Add(new GameOption(provider, property, attribute));
			}
		}

		if (sortByPriority)
			return options.OrderBy(option => option.GameOptionAttribute.Priority).ToArray();

		return options.ToArray();
	}

	/// <summary>
	/// Applies the latent value; returns true when it changed the option.
	/// </summary>
	public bool Commit()
	{
		if (!this.latentPending)
			return false;

		this.latentPending = false;
		object current = this.property.GetValue(this.provider, null);
		if (object.Equals(current, this.latentValue))
			return false;

		this.property.SetValue(this.provider, this.latentValue, null);
		return true;
	}

	public object GetValue()
	{
		if (this.latentPending)
			return this.latentValue;
		return this.property.GetValue(this.provider, null);
	}

	public T GetValue<T>()
	{
		return (T) Convert.ChangeType(this.GetValue(), typeof(T), CultureInfo.InvariantCulture);
	}

	public void Restore()
	{
		this.Value = this.storedValue;
	}

	public void Store()
	{
		this.storedValue = this.GetValue();
	}
	#endregion
}
