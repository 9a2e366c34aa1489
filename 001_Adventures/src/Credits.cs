using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Serialization;
using Steamworks;
using UnityEngine;

[Serializable]
[XmlRoot("Credits")]
[XmlType("Credits")]
public class Credits
{
  /// <summary>
  /// Each XML element name selects its subtype. Elements keep the order they have in the file, with
  /// the different kinds mixed in one array.
  /// </summary>
  [XmlElement(Type = typeof (Credits.Heading), ElementName = "Heading")]
  [XmlElement(Type = typeof (Credits.CreditLine), ElementName = "CreditLine")]
  [XmlElement(Type = typeof (Credits.Image), ElementName = "Image")]
  [XmlElement(Type = typeof (Credits.H3), ElementName = "H3")]
  [XmlElement(Type = typeof (Credits.Paragraph), ElementName = "Paragraph")]
  [XmlElement(Type = typeof (Credits.H2), ElementName = "H2")]
  [XmlElement(Type = typeof (Credits.H1), ElementName = "H1")]
  [XmlElement(Type = typeof (Credits.H0), ElementName = "H0")]
  public Credits.Element[] Elements { get; set; }

  /// <summary>
  /// Starts empty so a Credits built in code never has a null Elements.
  /// </summary>
  public Credits()
  {
    this.Elements = new Credits.Element[0];
  }

  /// <summary>
  /// Returns null on any failure, such as a missing file (FileMode.Open throws) or malformed XML.
  /// All exceptions are swallowed, so callers must check for null.
  /// </summary>
  public static Credits Deserialize(string path)
  {
    Credits credits = null;
    try
    {
      using (FileStream fileStream = new FileStream(path, FileMode.Open))
      {
        XmlSerializer xmlSerializer = new XmlSerializer(typeof (Credits));
        credits = (Credits) xmlSerializer.Deserialize(fileStream);
      }
    }
    catch
    {
    }
    return credits;
  }

  /// <summary>
  /// Returns null on any failure, including a null textAsset or malformed XML, because all
  /// exceptions are swallowed.
  /// </summary>
  public static Credits Deserialize(TextAsset textAsset)
  {
    Credits credits = null;
    try
    {
      using (TextReader textReader = new StringReader(textAsset.text))
      {
        XmlSerializer xmlSerializer = new XmlSerializer(typeof (Credits));
        credits = (Credits) xmlSerializer.Deserialize(textReader);
      }
    }
    catch
    {
    }
    return credits;
  }

  public class Element
  {
  }

  public class Heading : Credits.Element
  {
    [XmlAttribute("Text")]
    public string Text { get; set; }

    [XmlAttribute("Weight")]
    public int Weight { get; set; }
  }

  /// <summary>
  /// The fixed Weight is set in the constructor, but a Weight attribute in the XML is applied
  /// afterwards and takes precedence.
  /// </summary>
  public class H0 : Credits.Heading
  {
    public H0()
    {
      this.Weight = 0;
    }
  }

  public class H1 : Credits.Heading
  {
    public H1()
    {
      this.Weight = 1;
    }
  }

  public class H2 : Credits.Heading
  {
    public H2()
    {
      this.Weight = 2;
    }
  }

  public class H3 : Credits.Heading
  {
    public H3()
    {
      this.Weight = 3;
    }
  }

  public class Image : Credits.Element
  {
    [XmlAttribute("Src")]
    public string Src { get; set; }
  }

  public class Paragraph : Credits.Element
  {
    [XmlAttribute("Text")]
    public string Text { get; set; }
  }

  public class CreditLine : Credits.Element
  {
    [XmlAttribute("Name")]
    public string Name { get; set; }

    [XmlAttribute("Title")]
    public string Title { get; set; }
  }
}
