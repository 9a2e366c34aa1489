/*
 * Gives colonized planets of an empire a random anomaly from a configured list. The list is read
 * as one string split on semicolons or commas and written back joined with semicolons.
 * DoApplyEffect first collects the eligible planets and clamps the planet count to them. It then
 * draws a planet and an anomaly for each step from a generator seeded with
 * AchievementManager.Instance.RandomEventSeed. BuildEffectDescription uses a different text when
 * exactly one anomaly is listed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using UnityEngine;


/// <summary>
/// Achievement Effect class in charge of adding/seeding anomalies on the home planets of an empire.
/// </summary>
[XmlType("AddAnomaly")]
public class AchievementEffect_AddAnomaly : AchievementEffect
{
    #region Constructors
    public AchievementEffect_AddAnomaly() : base()
    {      
    }
    #endregion

    #region Serialized Properties

    [XmlIgnore]
    public string[] Anomalies { get; private set; }

    [XmlAttribute("PlanetsAffected")]
    public int PlanetsAffected { get; set; }

    /// <summary>
    /// "A;B,C" and "A;;B" both split into separate names with empty pieces dropped. The getter
    /// joins with ';', so "A;B,C" comes back as "A;B;C", and an unset list gives an empty string.
    /// </summary>
    [XmlElement("Anomalies")]
    public string XmlSerializableAnomalies
    {
        get
        {
            if (Anomalies != null)
            {
                StringBuilder buffer = new StringBuilder();
                for (int index = 0; index < Anomalies.Length; index++)
                {
                    buffer.Append(Anomalies[index]);
                    if (index < Anomalies.Length - 1)
                    {
                        buffer.Append(';');
                    }
                }

                return buffer.ToString();       
            }
            else
            {
                return string.Empty;
            }
        }
        set
        {
            Anomalies = value.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }

    #endregion

    #region Overrides
    /// <summary>
    /// With exactly one anomaly the text names it through the "%" + name + "Title" key; with more,
    /// the generic random format is used. $PlanetCount is filled in both cases.
    /// </summary>
    public override string BuildEffectDescription()
    {
        string description = string.Empty;
        if (Anomalies.Length == 1)
        {
            description = AGEcontrol.Localiser.LocalizeString("%AchievementEffectAddAnomalyUniqueFormat");
            description = description.Replace("$Anomaly", AGEcontrol.Localiser.LocalizeString("%" + Anomalies[0] + "Title")); 
        }
        else
        {
            description = AGEcontrol.Localiser.LocalizeString("%AchievementEffectAddAnomalyRandomFormat"); 
        }
        description = description.Replace("$PlanetCount", PlanetsAffected.ToString());

        return description;
    }

    public override string BuildEffectDurationDescription()
    {
        if (Duration > 1 && TurnsBetweenExecutions > 0)
        {
            return base.BuildEffectDurationDescription();
        }

        return string.Empty;
    }

    protected override void DoApplyEffect(Empire target)
    {
        base.DoApplyEffect(target);
        if (target.IsEliminated)
        {
            return;
        }
                       
        IDatatable<SimulationObjectDescriptor> descriptors = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();

        // First we must find all in scope planets
        List<Planet> inScopes = new List<Planet>();
        foreach (StarSystem starSystem in target.DepartmentOfTheInterior.StarSystems)
        {
            foreach (Planet planet in starSystem.Planets)
            {
                // A planet qualifies only if it is colonized, has a simulation object and carries
                // none of the anomaly, natural wonder or Endless wonder descriptor types, so a
                // planet already holding one of these is never picked.
                if (planet.IsColonized
                    && planet.SimulationObject != null
                    && planet.SimulationObject.GetDescriptorFromType("PlanetAnomaly") == null
                    && planet.SimulationObject.GetDescriptorFromType("PlanetNaturalWonder") == null 
                    && planet.SimulationObject.GetDescriptorFromType("PlanetEndlessWonder") == null                    
                    )
                {
                    // In scope planet !
                    inScopes.Add(planet);
                }
            }
        }
        if (inScopes.Count == 0)
        {
            Diagnostics.Log("The achievement effect " + this.GetType().Name + " cannot be executed because all planets have already one anomaly.");
            return;
        }
                
        // Apply the anomalie
        Diagnostics.Assert(Anomalies.Length > 0);
        // The clamped count is stored back into PlanetsAffected: with 3 eligible planets and a
        // setting of 5, the property becomes 3 and later descriptions show 3.
        PlanetsAffected = Mathf.Min(inScopes.Count, PlanetsAffected);
        
        System.Random rand = new System.Random(AchievementManager.Instance.RandomEventSeed);
        // Each step draws a planet and then an anomaly from the same generator. When the anomaly
        // name is missing from the descriptor datatable, a warning is logged, the planet stays
        // eligible and the step still counts. In that case fewer planets than PlanetsAffected are
        // changed.
        for (int i = 0; i < PlanetsAffected; i++)
        {
            // Select an in scope planet to be seeded
            int inScopeIndex = rand.Next(0, inScopes.Count);          
            Planet inScope = inScopes[inScopeIndex];

            // Select an anomalie
            int anomalieIndex = rand.Next(0, Anomalies.Length);
            string anomalieName = Anomalies[anomalieIndex];
            SimulationObjectDescriptor anomalieDescriptor = descriptors.GetValue(anomalieName);

            if (anomalieDescriptor == null)
            {
                Diagnostics.LogWarning("The descriptor " + anomalieName + " doesn't exist in the datatable.");
            }
            else
            {
                // Add the anomalie
                inScope.SwapDescriptor(anomalieDescriptor, false);

                // Remove it for the next iteration
                inScopes.RemoveAt(inScopeIndex);
            }
        }

        // Update target global properties
        target.SimulationObject.RefreshProperties();
    }
    #endregion
}
