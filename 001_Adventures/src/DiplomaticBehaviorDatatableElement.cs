/*
 * Holds one row of the diplomatic behavior table read from XML: a name, a term, an action and a
 * list of conditions. String properties bridge the XML attributes to the StaticString and enum
 * properties. Three methods evaluate the conditions: one requires all of them, one checks only
 * HaveWaitingPeriod, and one lists every failure.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using Cyrotor;

[Serializable]
[XmlTypeAttribute("DiplomaticBehavior")]
[XmlRootAttribute("DiplomaticBehavior")]
public class DiplomaticBehaviorDatatableElement : IDatatableElement
{
    public enum DiplomaticAction
    {
        None,
        Offer,
        Cancel,
        Exchange,
        BreakFinishedContract,
        BreakOneSidedContract
    }
    public DiplomaticBehaviorDatatableElement()
    {
    }

    [XmlIgnore]
    public StaticString Name { get; set; }

    [XmlAttribute("Name")]
    public string XmlSerializableName
    {
        get { return this.Name; }
        set { this.Name = value; }
    }

    [XmlAttribute("Term")]
    public string XmlSerializableTerm
    {
        get { return this.Term; }
        set { this.Term = value; }
    }

    [XmlIgnore]
    public StaticString Term { get; private set; }

    [XmlAttribute("Action")]
    public string XmlSerializableAction
    {
        get { return Action.ToString(); }
        set
        {
            try
            {
                // Enum.Parse is case-sensitive here. Any text that is not an exact enum name, or a
                // null value, throws and is caught, and the action becomes None, which callers'
                // switches ignore.
                Action = (DiplomaticBehaviorDatatableElement.DiplomaticAction)Enum.Parse(typeof(DiplomaticBehaviorDatatableElement.DiplomaticAction), value);
            }
            catch
            {
                Action = DiplomaticBehaviorDatatableElement.DiplomaticAction.None;
            }
        }
    }
    [XmlIgnore]
    public DiplomaticAction Action { get; private set; }
    
    [XmlElement("Condition")]
    public List<DiplomaticConditionDatatableElement> Conditions { get; set; }

    [XmlIgnore]
    public float LimitMin { get; private set; }

    [XmlIgnore]
    public float LimitMax { get; private set; }
	
    public override string ToString()
    {
        return Name + " : " + XmlSerializableAction + " Term " + Term;
    }

    public bool CheckConditions(Empire empire, DiplomacyMinister.DiplomaticRelation relationWithOtherEmpire, bool contractAnswer)
    {
        bool result = true;
        // An empty Conditions list yields true. The loop stops at the first failing condition.
        for (int i = 0; i < Conditions.Count; i++)
        {
            DiplomaticConditionDatatableElement condition = Conditions[i];
            result &= condition.CheckCondition(empire, relationWithOtherEmpire, contractAnswer);
            if (!result)
                break;
        }
        return result;
    }

    public bool CheckWaitingPeriod(Empire empire, DiplomacyMinister.DiplomaticRelation relationWithOtherEmpire, bool contractAnswer)
    {
        bool result = true;
        // Conditions with any other name are ignored, so a behavior without a HaveWaitingPeriod
        // condition always passes this check.
        for (int i = 0; i < Conditions.Count; i++)
        {
            DiplomaticConditionDatatableElement condition = Conditions[i];
            if (condition.Name == (StaticString)"HaveWaitingPeriod")
            {
                result &= condition.CheckCondition(empire, relationWithOtherEmpire, contractAnswer);
            }
            if (!result)
                break;
        }
        return result;
    }

    public string GetInvalidConditionsString(Empire empire, DiplomacyMinister.DiplomaticRelation relationWithOtherEmpire, bool contractAnswer, out int numberOfInvalidConditions)
    {
        string invalidConditions = string.Empty;
        numberOfInvalidConditions = 0;
        // Unlike CheckConditions, this evaluates every condition. For example, if the conditions
        // named A and B both fail, the result is "A:B:" and the count is 2.
        for (int i = 0; i < Conditions.Count; i++)
        {
            DiplomaticConditionDatatableElement condition = Conditions[i];
            if (!condition.CheckCondition(empire, relationWithOtherEmpire, contractAnswer))
            {
                invalidConditions += condition.Name + ":";
                numberOfInvalidConditions++;
            }
        }
        return invalidConditions;
    }
}
