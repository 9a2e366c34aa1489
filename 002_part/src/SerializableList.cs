/*
 * Holds deserialized elements under Elements when Datatable loads with serializer overrides.
 */
using System.Xml.Serialization;
using System.Collections.Generic;


//! Datatable element container.
public class SerializableList<T>
{
    public List<T> Elements { get; set; }
}
