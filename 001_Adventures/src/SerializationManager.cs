using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.Serialization;

/// <summary>
/// Gives one XmlSerializer per type, made on first request and kept.
/// </summary>
public class SerializationManager : _Manager, IService, ISerializationService
{
	#region Fields
	private readonly Dictionary<Type, XmlSerializer> xmlSerializers = new Dictionary<Type, XmlSerializer>();
	#endregion

	#region Constructors
	public SerializationManager()
	{
		this.Name = new StaticString("SerializationManager");
	}
	#endregion

	#region Properties
	bool IService.Ready
	{
		get { return base.Ready; }
	}
	#endregion

	#region Methods
	public XmlSerializer GetXmlSerializer<T>()
	{
		return this.GetXmlSerializerForType(typeof(T));
	}

	public XmlSerializer GetXmlSerializerForType(Type type)
	{
		XmlSerializer xmlSerializer;
		// Building an XmlSerializer is costly, so each type's serializer is built on the first
		// call and reused on every later one.
		if (!this.xmlSerializers.TryGetValue(type, out xmlSerializer))
		{
			xmlSerializer = new XmlSerializer(type);
			this.xmlSerializers.Add(type, xmlSerializer);
		}

		return xmlSerializer;
	}

	protected override IEnumerator BindServices()
	{
		// Registers the interface before the base class binds its own services.
		_Services.AddService<ISerializationService>(this);
		return base.BindServices();
	}
	#endregion
}
