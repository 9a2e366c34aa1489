/*
 * Evaluates one named diplomatic condition loaded from XML. It has an optional Value string and an
 * optional "min;max" RangeValues pair. CheckCondition switches on Name, measures something about
 * this empire or the relation, and compares it with Value (exact match, sign, boolean or status
 * name) and, for numeric measures, with the range. Unknown names pass. The range is ignored when
 * LimitMax equals LimitMin, so a condition with no RangeValues (both 0) has no range test. The
 * nested Conditions list is read from XML but not used by CheckCondition.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Globalization;
using Cyrotor;

[Serializable]
[XmlTypeAttribute("DiplomaticCondition")]
[XmlRootAttribute("DiplomaticBehavior")]
public class DiplomaticConditionDatatableElement : IDatatableElement
{
    public DiplomaticConditionDatatableElement()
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

    [XmlAttribute("Value")]
    public string Value { get; set; }

    [XmlAttribute("RangeValues")]
    public string RangeValues
    {
        get { return LimitMin + ";" + LimitMax;}
        set {
            // Splits on ';' and expects exactly two parts with min below max. For example,
            // "-0.5;0.5" sets LimitMin to -0.5 and LimitMax to 0.5.
            var values = value.Split(new char[] { ';' });
            Diagnostics.Assert(values.Length == 2);
            // float.Parse uses the invariant culture and throws on text it cannot read.
            LimitMin = float.Parse(values[0], CultureInfo.InvariantCulture);
            LimitMax = float.Parse(values[1], CultureInfo.InvariantCulture);
            Diagnostics.Assert(LimitMin < LimitMax);
        }
    }
    
    [XmlElement("Condition")]
    public List<DiplomaticConditionDatatableElement> Conditions { get; set; }

    [XmlIgnore]
    public float LimitMin { get; private set; }

    [XmlIgnore]
    public float LimitMax { get; private set; }

    public bool CheckCondition(Empire empire, DiplomacyMinister.DiplomaticRelation relationWithOtherEmpire, bool contractAnswer)
    {
        // The result starts true and the cases narrow it, so a condition with neither Value nor
        // range passes, and so does any name not listed below.
        bool result = true;

        switch ((string)Name)
        {
            case "Attitude":
                {
                    AI_Empire aiEmpire = empire.EmpireAI as AI_Empire;
                    // An empire without an AI_Empire passes this condition at once.
                    if (aiEmpire == null)
                        return true;
                    float attitude = aiEmpire.AttitudeLayer.GetEmpireAttitudeScore(relationWithOtherEmpire.Other);
                    if (Value != null)
                    {
                        float fvalue = 0.0f;
                        // TryParse uses the current culture. On failure it logs an error and
                        // leaves fvalue at 0, so the test still runs against 0.
                        if (!float.TryParse(Value, out fvalue))
                        {
                            Diagnostics.LogError("[DiplomaticConditionDatatableElement] Failed to parse value");
                        }
                        // This is an exact float comparison: a Value of "0.5" matches only an
                        // attitude of exactly 0.5.
                        result &= attitude == fvalue;
                    }
                    // Both ends of the range are inclusive. For example, with a range of -1;0,
                    // attitudes of -1 and 0 pass and 0.1 fails.
                    if (LimitMax - LimitMin != 0f)
                        result &= attitude >= LimitMin && attitude <= LimitMax;
                    break;
                }
			case "AllianceAttitude":
                {
					// Looks at the other empire's allies, skipping this empire, and scores each
					// with this empire's attitude toward it. Every remaining ally must satisfy the
					// test, so no allies means the condition passes.
					List<Empire> allies = relationWithOtherEmpire.Other.DepartmentOfForeignAffairs.GetAllied();
                    AI_Empire aiEmpire = empire.EmpireAI as AI_Empire;
                    if (aiEmpire == null)
                        return true;
					if (Value != null)
                    {
                        float fvalue = 0.0f;
                        if (!float.TryParse(Value, out fvalue))
                        {
                            Diagnostics.LogError("[DiplomaticConditionDatatableElement] Failed to parse value");
                        }
						for (int i = 0; i < allies.Count; i++)
                        {
							if (allies[i] == empire)
								continue;
							float attitude = aiEmpire.AttitudeLayer.GetEmpireAttitudeScore(allies[i]);
							result &= attitude == fvalue;
						}
                    }
                    if (LimitMax - LimitMin != 0f)
					{
						for (int i = 0; i < allies.Count; i++)
                        {
							if (allies[i] == empire)
								continue;
							float attitude = aiEmpire.AttitudeLayer.GetEmpireAttitudeScore(allies[i]);
							result &= attitude >= LimitMin && attitude <= LimitMax;
						}
					}
                    break;
                }
            case "DiplomaticStatus":
                {
                    DiplomaticStatusDatatableElement status = empire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(relationWithOtherEmpire.Other);
                    // If no status exists for the other empire, the condition passes.
                    if (status == null)
                        break;
                    if (Value != null)
                    {
                        // A leading "!" negates the test: "!War" strips the mark and passes for
                        // any status name other than "War".
                        bool negativeCondition = Value.StartsWith("!");
                        string realValue = Value;
                        if (negativeCondition)
                        {
                            realValue = realValue.Substring(1);
                            result = status.Name != realValue;
                        }
                        else
                        {
                            result = status.Name == realValue;
                        }
                    }
                }
                break;
            case "AttitudeTrend":
                {
                    if (Value != null)
                    {
                        float fvalue = 0.0f;
                        if (!float.TryParse(Value, out fvalue))
                        {
                            Diagnostics.LogError("[DiplomaticConditionDatatableElement] Failed to parse value");
                        }
                        AI_Empire aiEmpire = empire.EmpireAI as AI_Empire;
                        if (aiEmpire == null)
                            return true;
                        float attitude = aiEmpire.AttitudeLayer.GetEmpireAttitudeRealTrend(relationWithOtherEmpire.Other);
                        // The sign of Value picks the direction. With 0.2 the trend must be at
                        // least 0.2, with -0.1 it must be at most -0.1, and with 0 it must be at
                        // most 0.
                        result = fvalue > 0 ? attitude >= fvalue : attitude <= fvalue;
                    }
                }
                break;
            case "BattleRatio":
                {
                    float ratio = relationWithOtherEmpire.GetBattleRatio();
                    if (Value != null)
                    {
                        float fvalue = 0.0f;
                        if (!float.TryParse(Value, out fvalue))
                        {
                            Diagnostics.LogError("[DiplomaticConditionDatatableElement] Failed to parse value");
                        }
                        result &= ratio == fvalue;
                    }
                    if (LimitMax - LimitMin != 0f)
                        result &= ratio >= LimitMin && ratio <= LimitMax;
                    break;
                }
            case "ConquestRatio":
                {
                    float ratio = relationWithOtherEmpire.GetConquestRatio();
                    if (Value != null)
                    {
                        float fvalue = 0.0f;
                        if (!float.TryParse(Value, out fvalue))
                        {
                            Diagnostics.LogError("[DiplomaticConditionDatatableElement] Failed to parse value");
                        }
                        result &= ratio == fvalue;
                    }
                    if (LimitMax - LimitMin != 0f)
                        result &= ratio >= LimitMin && ratio <= LimitMax;
                    break;
                }
            case "WarRatio":
                {
                    float ratio = relationWithOtherEmpire.GetWarRatio();
                    if (Value != null)
                    {
                        float fvalue = 0.0f;
                        if (!float.TryParse(Value, out fvalue))
                        {
                            Diagnostics.LogError("[DiplomaticConditionDatatableElement] Failed to parse value");
                        }
                        result &= ratio == fvalue;
                    }
                    if (LimitMax - LimitMin != 0f)
                        result &= ratio >= LimitMin && ratio <= LimitMax;
                    break;
                }
            case "WarFatigue":
                {
                    // War fatigue is an integer. It is compared exactly with an integer Value, and
                    // against the range through float conversion.
                    int ratio = relationWithOtherEmpire.WarFatigue;
                    if (Value != null)
                    {
                        int fvalue = 0;
                        if (!int.TryParse(Value, out fvalue))
                        {
                            Diagnostics.LogError("[DiplomaticConditionDatatableElement] Failed to parse value");
                        }
                        result &= ratio == fvalue;
                    }
                    if (LimitMax - LimitMin != 0f)
                        result &= ratio >= LimitMin && ratio <= LimitMax;
                    break;
                }
            case "BetterMilitaryPower":
                {
                    float milPower = empire.DepartmentOfDefense.EmpireMilitaryPower;
                    float otherMilPower = relationWithOtherEmpire.Other.DepartmentOfDefense.EmpireMilitaryPower;
                    if (Value != null)
                    {
                        bool fvalue = false;
                        if (!bool.TryParse(Value, out fvalue))
                        {
                            Diagnostics.LogError("[DiplomaticConditionDatatableElement] Failed to parse value");
                        }
                        // The boolean cases use !(measured ^ expected), which is true when the
                        // fact equals Value. Equal military power counts as not better, so "true"
                        // fails when the powers are equal.
                        bool esult = milPower > otherMilPower;
                        result &= !(esult ^ fvalue);
                    }
                    break;
                }
            case "IAmAttacker":    
                {
                    if (Value != null)
                    {
                        bool fvalue = false;
                        if (!bool.TryParse(Value, out fvalue))
                        {
                            Diagnostics.LogError("[DiplomaticConditionDatatableElement] Failed to parse value");
                        }
                        // Passes with "true" when the relation's Attacker is this same empire
                        // object.
                        bool esult = relationWithOtherEmpire.Attacker == empire;
                        result &= !(esult ^ fvalue);
                    }
                    break; 
                }

            case "PeriodOfNonAggression":
                    {
                        AI_Empire aiEmpire = empire.EmpireAI as AI_Empire;
                        if (aiEmpire == null)
                            return true;
                        if (Value != null)
                        {
                            int fvalue = 0;
                            if (!int.TryParse(Value, out fvalue))
                            {
                                Diagnostics.LogError("[DiplomaticConditionDatatableElement] Failed to parse value");
                            }
                            IGameService gameService = Services.GetService<IGameService>();
                            int lastEncounterTurn = aiEmpire.AttitudeLayer.GetLastEncounterTurnByEmpire(relationWithOtherEmpire.Other);
                            // Passes when more than Value turns have gone by since the last
                            // encounter. For example, at turn 20 with the last encounter on turn
                            // 15, a Value of 4 passes (5 > 4) and a Value of 5 fails.
                            result &= gameService.GameInfo.Turn - lastEncounterTurn > fvalue;
                        }
                        break;
                    }
            case "AtWar":
                {
                    if (Value != null)
                    {
                        bool fvalue = false;
                        if (!bool.TryParse(Value, out fvalue))
                        {
                            Diagnostics.LogError("[DiplomaticConditionDatatableElement] Failed to parse value");
                        }
                        // This checks the other empire's War status list as a whole: any entry at
                        // all counts as at war, whichever empire it names.
                        List<Empire> warEmpires = relationWithOtherEmpire.Other.DepartmentOfForeignAffairs.GetEmpireByDiplomaticStatus(DiplomaticStatusDatatableElement.War);
                        bool esult = warEmpires.Count > 0;
                        result &= !(esult ^ fvalue);
                    }
                    break;
                }
            case "AtAlliance":
                {
                    if (Value != null)
                    {
                        bool fvalue = false;
                        if (!bool.TryParse(Value, out fvalue))
                        {
                            Diagnostics.LogError("[DiplomaticConditionDatatableElement] Failed to parse value");
                        }
                        List<Empire> allianceEmpires = relationWithOtherEmpire.Other.DepartmentOfForeignAffairs.GetEmpireByDiplomaticStatus(DiplomaticStatusDatatableElement.Alliance);
                        bool esult = allianceEmpires.Count > 0;
                        result &= !(esult ^ fvalue);
                    }
                    break;
                }
            
            case "ContractAnswer":
                    {
                        if (Value != null)
                        {
                            bool fvalue = false;
                            if (!bool.TryParse(Value, out fvalue))
                            {
                                Diagnostics.LogError("[DiplomaticConditionDatatableElement] Failed to parse value");
                            }
                            // Compares Value with the flag the caller passes in. The behavior
                            // checks in DiplomacyMinisterWithAmas always pass true.
                            result &= !(contractAnswer ^ fvalue);
                        }
                        break;
                    }
            case "HaveWaitingPeriod":
                {
                    if (Value != null)
                    {
                        bool fvalue = false;
                        if (!bool.TryParse(Value, out fvalue))
                        {
                            Diagnostics.LogError("[DiplomaticConditionDatatableElement] Failed to parse value");
                        }

                        int remains = empire.DepartmentOfForeignAffairs.GetDiplomaticStatusWaitingPeriodFor(relationWithOtherEmpire.Other);
                        // Any remaining waiting period above 0 counts as having one.
                        bool esult = remains > 0;
                        result &= !(esult ^ fvalue);

                    }
                    break;
                }
            default:
                break;
        }

        return result;
    }

    public override string ToString()
    {
        string result = Name + " :";
        if (Value != null)
        {
            result += " Value = " + Value;
        }
        // The range is shown only when it differs from the unset 0;0 pair, which matches when
        // CheckCondition applies it.
        if (LimitMax - LimitMin != 0f)
        {
            result += " RangeValue = " + RangeValues;
        }
        return result;
    }
}
