    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Battle result sent as text. ToString and Decode share a format:
    /// "message;lastPhase;empireInfo;..."
    /// </summary>
    public class BattleReport
    {
        public BattleReport()
        {
            this.Message = string.Empty;
        }

        public Encounter Encounter { get; set; }

        /// <summary>
        /// Gets the array of battle report empire infos.
        /// </summary>
        public EmpireInfo[] EmpireInfos { get; set; }

        public string Message { get; set; }

        public int LastPhaseIndex { get; set; }

        /// <summary>
        /// Factory method from string to deserialize a battle report object instance.
        /// </summary>
        /// <returns>null if error, otherwise the report object.</returns>
        public static BattleReport Decode(Empire empire, string parameters)
        {
            try
            {
                BattleReport battleReport = new BattleReport();
                // Layout: [0] message (also used as the encounter ID), [1] last phase index, [2..]
                // one entry per empire.
                string[] parametersArray = parameters.Split(new char[] { ';' });
                Diagnostics.TAssert(3 <= parametersArray.Length);
                battleReport.Message = parametersArray[0];
                battleReport.LastPhaseIndex = int.Parse(parametersArray[1]);
                // Looked up first in the decoding empire; if not found, the loop below tries each
                // reported empire.
                battleReport.Encounter = empire.DepartmentOfDefense.FindEncounterByID(parametersArray[0]);
                // The first two fields are header fields, so an input with 4 fields yields 2
                // empire infos.
                battleReport.EmpireInfos = new EmpireInfo[parametersArray.Length - 2];
                for (int i = 2; i < parametersArray.Length; i++)
                {
                    EmpireInfo empireInfo = new EmpireInfo();
                    empireInfo.Message = parametersArray[i];
                    // Empire entry fields are split by '\': [0] general values, [1] battle cards,
                    // [2] hero, [3..] fleets.
                    string[] empireInfoParametersArray = empireInfo.Message.Split(new char[] { '\\' });
                    Diagnostics.TAssert(3 <= empireInfoParametersArray.Length);
                    string[] empireInfoGeneralParametersArray = empireInfoParametersArray[0].Split(new char[] { ',' });
                    // General values: empire index, Result name, ship count, ships lost.
                    Diagnostics.TAssert(4 == empireInfoGeneralParametersArray.Length);
                    int empireIndex = int.Parse(empireInfoGeneralParametersArray[0]);
                    // The index selects a slot in the galaxy's Empires array, so an index outside
                    // it throws and Decode returns null.
                    empireInfo.Empire = empire.Galaxy.Empires[empireIndex];
                    empireInfo.Result = (Result)Enum.Parse(typeof(Result), empireInfoGeneralParametersArray[1]);
                    empireInfo.NumberOfShips = int.Parse(empireInfoGeneralParametersArray[2]);
                    empireInfo.NumberOfShipsLost = int.Parse(empireInfoGeneralParametersArray[3]);

                    if (null == battleReport.Encounter)
                    {
                        battleReport.Encounter = empireInfo.Empire.DepartmentOfDefense.FindEncounterByID(parametersArray[0]);
                    }

                    // battle cards
                    if (!string.IsNullOrEmpty(empireInfoParametersArray[1]))
                    {
                        // An empty section keeps the default empty array.
                        empireInfo.BattleCards = empireInfoParametersArray[1].Split(new char[] { ',' });
                    }

                    // hero info
                    if (!string.IsNullOrEmpty(empireInfoParametersArray[2]))
                    {
                        empireInfoGeneralParametersArray = empireInfoParametersArray[2].Split(new char[] { ',' });
                        // Hero fields: hero ID, experience, injured.
                        Diagnostics.TAssert(3 == empireInfoGeneralParametersArray.Length);
                        empireInfo.HeroInfo = new HeroInfo();
                        int heroId = int.Parse(empireInfoGeneralParametersArray[0]);
                        empireInfo.HeroInfo.Hero = empireInfo.Empire.DepartmentOfEducation.FindHeroByID(heroId);
                        empireInfo.HeroInfo.Experience = int.Parse(empireInfoGeneralParametersArray[1]);
                        empireInfo.HeroInfo.Injured = int.Parse(empireInfoGeneralParametersArray[2]);
                    }

                    // fleet infos (starting with index 3, empty entries are skipped)
                    List<FleetInfo> fleetInfos = new List<FleetInfo>();
                    for (int j = 3; j < empireInfoParametersArray.Length; j++)
                    {
                        if (string.IsNullOrEmpty(empireInfoParametersArray[j]))
                        {
                            Diagnostics.LogWarning("[BattleReport] Decode: skipping missing fleet info.");

                            continue;
                        }

                        empireInfoGeneralParametersArray = empireInfoParametersArray[j].Split(new char[] { ',' });
                        FleetInfo fleetInfo = new FleetInfo();
                        fleetInfos.Add(fleetInfo);

                        // find fleet
                        int fleetId = int.Parse(empireInfoGeneralParametersArray[0]);
                        // Fleet IDs are looked up by indexing Fleets with them, so an unknown ID
                        // throws and the whole report fails to decode.
                        fleetInfo.Fleet = empireInfo.Empire.DepartmentOfDefense.Fleets[fleetId];
                        fleetInfo.Health = 0.0f;
                        fleetInfo.CommandPoints = 0.0f;
                        fleetInfo.MilitaryPoints = 0.0f;

                        // Split always returns at least one element, so this branch always runs.
                        if (1 <= empireInfoGeneralParametersArray.Length)
                        {
                            // ship infos
                            int numberOfShips = (empireInfoGeneralParametersArray.Length - 1) / 3;
                            // Ship data is matched to Fleet.Ships by position, so the counts must
                            // agree.
                            Diagnostics.Assert(null == fleetInfo.Fleet || numberOfShips == fleetInfo.Fleet.Ships.Length);
                            fleetInfo.ShipInfos = new ShipInfo[numberOfShips];
                            for (int k = 0; k < fleetInfo.ShipInfos.Length; k++)
                            {
                                ShipInfo shipInfo = new ShipInfo();
                                if (empireInfoGeneralParametersArray[1 + k * 3] == string.Empty)
                                {
                                    // An empty experience field means no data for this ship, and
                                    // its slot in ShipInfos stays null.
                                    continue;
                                }

                                // progress data
                                shipInfo.Experience = int.Parse(empireInfoGeneralParametersArray[1 + k * 3]);
                                shipInfo.RemainingHealth = int.Parse(empireInfoGeneralParametersArray[1 + k * 3 + 1]);
                                string damagedSubShipModuleNamesString = empireInfoGeneralParametersArray[1 + k * 3 + 2];
                                if (!string.IsNullOrEmpty(damagedSubShipModuleNamesString))
                                {
                                    shipInfo.DamagedSubShipModuleNames = new List<StaticString>();
                                    string[] damagedSubShipModuleNames = damagedSubShipModuleNamesString.Split(new char[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                                    for (int l = 0; l < damagedSubShipModuleNames.Length; l++)
                                    {
                                        shipInfo.DamagedSubShipModuleNames.Add(new StaticString(damagedSubShipModuleNames[l]));
                                    }
                                }

                                // Ships with health above zero add to fleet health; ships with
                                // zero or less count as lost and add their power and command
                                // points to the losses.
                                if (0 < shipInfo.RemainingHealth)
                                {
                                    fleetInfo.Health += shipInfo.RemainingHealth;
                                }
                                else if (null != fleetInfo.Fleet)
                                {
                                    empireInfo.MilitaryPointLost += fleetInfo.Fleet.Ships[k].GetPropertyValue(SimulationObjectProperties.MilitaryPower);
                                    empireInfo.CommandPointLost += fleetInfo.Fleet.Ships[k].GetPropertyValue(SimulationObjectProperties.CommandPoint);
                                }

                                fleetInfo.ShipInfos[k] = shipInfo;
                            }
                        }
                    }

                    empireInfo.FleetInfos = fleetInfos.ToArray();
                    battleReport.EmpireInfos[i - 2] = empireInfo;
                }

                return battleReport;
            }
            catch (Exception ex)
            {
                // Any parse or lookup error ends up here, and the caller gets null rather than a
                // partial report.
                Diagnostics.LogError("[BattleReport] Decode: exception caught.", ex.ToString());
            }

            return null;
        }

        /// <summary>
        /// Returns string representation, usefull for serialization
        /// </summary>
        /// <returns>report as string</returns>
        public override string ToString()
        {
            // Re-encodes from the stored raw messages, not from the decoded fields, so edits to
            // fields after decoding are not written out. EmpireInfos must not be null.
            string result = string.Format("{0};{1}", this.Message, this.LastPhaseIndex);
            foreach (EmpireInfo empireInfo in this.EmpireInfos)
            {
                result += ";" + empireInfo.Message;
            }

            return result;
        }

        /// <summary>
        /// Holds detailed data about each player and the battle report result.
        /// </summary>
        public class EmpireInfo
        {
            public EmpireInfo()
            {
                this.BattleCards = new string[0];
                this.Message = string.Empty;
            }

            /// <summary>
            /// Gets the selected battle cards during this battle.
            /// </summary>
            public string[] BattleCards { get; set; }

            /// <summary>
            /// Gets the command points lost in battle.
            /// </summary>
            public float CommandPointLost { get; set; }

            /// <summary>
            /// Gets empire of that info object.
            /// </summary>
            public Empire Empire { get; set; }

            /// <summary>
            /// Gets the nummber of fleet infos.
            /// </summary>
            public FleetInfo[] FleetInfos { get; set; }

            /// <summary>
            /// Gets the hero infos, if ANY.
            /// </summary>
            public HeroInfo HeroInfo { get; set; }

            /// <summary>
            /// Gets the battle report message.
            /// </summary>
            public string Message { get; set; }

            /// <summary>
            /// Gets the number of ships.
            /// </summary>
            public float NumberOfShips { get; set; }

            /// <summary>
            /// Gets the number of ships lost in battle.
            /// </summary>
            public float NumberOfShipsLost { get; set; }

            /// <summary>
            /// Gets the military power lost in battle.
            /// </summary>
            public float MilitaryPointLost { get; set; }

            /// <summary>
            /// Gets the battle report result.
            /// </summary>
            public Result Result { get; set; }
        }

        /// <summary>
        /// Decoded state of one fleet. Health sums remaining ship health; the command and military
        /// points are set to zero by Decode.
        /// </summary>
        public class FleetInfo
        {
            public FleetInfo()
            {
            }

            /// <summary>
            /// Gets the corresponding fleet.
            /// </summary>
            public Fleet Fleet { get; set; }

            /// <summary>
            /// Gets the fleet command points.
            /// </summary>
            public float CommandPoints { get; set; }

            /// <summary>
            /// Gets the accumulated health.
            /// </summary>
            public float Health { get; set; }

            /// <summary>
            /// Gets the fleet military points.
            /// </summary>
            public float MilitaryPoints { get; set; }

            /// <summary>
            /// Gets the nummber of detailed ship infos.
            /// </summary>
            public ShipInfo[] ShipInfos { get; set; }
        }

        public class HeroInfo
        {
            public HeroInfo()
            {
            }

            /// <summary>
            /// Gets the experience earned in battle.
            /// </summary>
            public float Experience { get; set; }

            /// <summary>
            /// Gets the hero.
            /// </summary>
            public Hero Hero { get; set; }

            /// <summary>
            /// Gets whether he/she was injured in battle.
            /// </summary>
            public int Injured { get; set; }
        }

        public class ShipInfo
        {
            public ShipInfo()
            {
            }

            /// <summary>
            /// Gets the experience earned in battle.
            /// </summary>
            public float Experience { get; set; }

            /// <summary>
            /// Gets the remaining health.
            /// </summary>
            public float RemainingHealth { get; set; }

            /// <summary>Gets the damaged ship modules.</summary>
            public List<StaticString> DamagedSubShipModuleNames { get; set; }
        }

        /// <summary>
        /// Battle report result enumeration
        /// </summary>
        public enum Result
        {
            Draw = 0,
            Lose = 1,
            Win = 2,
        }
    }
