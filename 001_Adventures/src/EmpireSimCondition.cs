/*
 * Condition whose current value is the empire's property named by the condition's Name. A null
 * empire logs an error and makes the method return false. Otherwise the value is stored and it
 * returns true.
 */
using System;
using System.Xml.Serialization;


[Serializable, XmlRoot("EmpireSimCondition"), XmlType("EmpireSimCondition")]
public class EmpireSimCondition : Condition
{

    #region Constructors

    public EmpireSimCondition()
    {
    }

    #endregion

    #region AchievementCondition Members

    /// <summary>
    /// Compute the condition property current value.
    /// </summary>
    protected override bool ComputeCurrentValue(Empire empire)
    {
        base.ComputeCurrentValue(empire);          

        if (empire == null)
        {
            Diagnostics.LogError("[EmpireSimCondition] ComputeCurrentValue : empire is null");
            return false;
        }

        CurrentValue = empire.GetPropertyValue(Name);

        return true;
    }

    #endregion
}
