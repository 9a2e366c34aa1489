/*
 * Describes one selectable game option for XmlSerializer, with a default flag, a target, AI
 * parameters, registry keys and personalities, mapped to XML attributes and elements.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;


[Serializable]
public class GameFactor : BaseElement
{
    public GameFactor()
    {

    }

    /// <summary>
    /// GameInfo's constructor takes the first difficulty or speed factor with Default true as its
    /// starting choice.
    /// </summary>
    [XmlAttribute]
    public bool Default { get; set; }

    [XmlArray("AIParameters")]
    [XmlArrayItem("AIParameter")]
    public List<AIParameter> AIParameters { get; set; }

    [XmlArray("RegistryKeys")]
    [XmlArrayItem("RegistryKey")]
    public List<RegistryKey> RegistryKeys { get; set; }

    /// <summary>
    /// XmlElement on a list writes each entry as a repeated Personality element directly under the
    /// factor, with no wrapper, unlike the two XmlArray lists.
    /// </summary>
    [XmlElement("Personality")]
    public List<string> Personalities { get; set; }

    [XmlAttribute]
    public string Target { get; set; }


    [Serializable]
    public class AIParameter
    {
        public AIParameter()
        {
        }


        [XmlAttribute]
        public string Key { get; set; }

        [XmlAttribute]
        public float Value { get; set; }
    }


    [Serializable]
    public class RegistryKey
    {
        public RegistryKey()
        {
        }


        [XmlAttribute]
        public string Path { get; set; }

        [XmlAttribute]
        public float Value { get; set; }
    }
};
