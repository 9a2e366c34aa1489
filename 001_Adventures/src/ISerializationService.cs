/*
 * Supplies XmlSerializer instances, either from a generic type argument or from a runtime Type.
 */
using System;
using System.ComponentModel.Design;
using System.Xml.Serialization;

public interface ISerializationService : IService
{
	XmlSerializer GetXmlSerializer<T>();

	XmlSerializer GetXmlSerializerForType(Type type);
}
