/*
 * Runs one empire's interior agency. It keeps the list of star systems the empire holds and
 * updates the per-type and overall planet counts together with that list in BindStarSystem and
 * UnbindStarSystem. Turn hooks drive each system's population growth, influence, golden age and
 * locust state. Player actions go out as Order methods that post comma-separated strings through
 * the PlayerController; Bind registers processors that split those strings and apply the change,
 * so each Order method and its processor must agree field by field. Occasional faction trait
 * effects live in a list whose descriptors are added to the empire and removed when their turns
 * run out. ReadXml and WriteXml save and restore owned systems, unlocked resources and active
 * trait effects.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Cyrotor
{
	/// <summary>
	/// starSystems, planetCountPerType and overallPlanetCount only change together, in
	/// BindStarSystem and UnbindStarSystem; changing one of them elsewhere would leave the planet
	/// counts out of step with the owned systems.
	/// </summary>
	public class DepartmentOfTheInterior : Agency, System.Xml.Serialization.IXmlSerializable
	{
		/// <summary>
		/// Loads tuning from the registry under DepartmentOfInteriorRegistryPath once, at creation.
		/// TryGetValue lookups log an error when a key is missing. GetValue lookups pass the
		/// field's own initializer as the fallback, so the defaults declared at the bottom of the
		/// class stay in place when a key is absent.
		/// </summary>
		public DepartmentOfTheInterior()
		{
			this.activeFactionTraitEffects = new List<DepartmentOfTheInterior.ActiveFactionTraitEffect>();
			// gameService has to be assigned before the registry reads below and before
			// RefreshLocustSteps, because both go through this.gameService.GameInfo.Registry.
			this.gameService = _Services.GetService<IGameService>();
			this.simulationDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
			this.achievementDatatable = _Datatables.GetDatatable<IAchievementElementDatatable>();

			Registry registry = this.gameService.GameInfo.Registry;
			// If the key is absent, the initial "AIStarSystemAssignationNone" is kept;
			// BindStarSystem later copies this value onto every newly bound system.
			this.aiStarSystemAssignationDefault = registry.GetValue<StaticString>((StaticString)(DepartmentOfTheInterior.DepartmentOfInteriorRegistryPath + "AIStarSystemAssignationDefault"), this.aiStarSystemAssignationDefault);
			// These two values are the exponent and the multiplier in ComputeNeededGrowth. Every
			// growth threshold in the class depends on them.
			if (!registry.TryGetValue<float>((StaticString)(DepartmentOfTheInterior.DepartmentOfInteriorRegistryPath + "MultiplierSystemPopulation"), out this.multiplierSystemPopulation))
			{
				Diagnostics.LogError("multiplierSystemPopulation not found in Registry.xml");
			}

			if (!registry.TryGetValue<float>((StaticString)(DepartmentOfTheInterior.DepartmentOfInteriorRegistryPath + "PowerSystemPopulation"), out this.powerSystemPopulation))
			{
				Diagnostics.LogError("powerSystemPopulation not found in Registry.xml");
			}

			// descriptorName is reused for all four limiter lookups. Each limiter is resolved from
			// the simulation datatable by the name stored in the registry. If a key is missing,
			// the matching field stays null, and ApplyStarSystemHighestInfluence would then pass
			// null to SwapDescriptor for systems in that case.
			string descriptorName = string.Empty;
			if (registry.TryGetValue((StaticString)(DepartmentOfTheInterior.DepartmentOfInteriorRegistryPath + "ColonyExpansionLimiters/UnderMe"), out descriptorName))
			{
				this.colonyExpansionLimiterUnderMe = this.simulationDatatable.GetValue(descriptorName);
			}
			else
			{
				Diagnostics.LogError("[DepartmentOfTheInterior] Bind : colonyExpansionLimiter/UnderMe not found in Registry.xml");
			}

			if (registry.TryGetValue((StaticString)(DepartmentOfTheInterior.DepartmentOfInteriorRegistryPath + "ColonyExpansionLimiters/UnderAlly"), out descriptorName))
			{
				this.colonyExpansionLimiterUnderAlly = this.simulationDatatable.GetValue(descriptorName);
			}
			else
			{
				Diagnostics.LogError("[DepartmentOfTheInterior] Bind : colonyExpansionLimiter/UnderAlly not found in Registry.xml");
			}

			if (registry.TryGetValue((StaticString)(DepartmentOfTheInterior.DepartmentOfInteriorRegistryPath + "ColonyExpansionLimiters/UnderEnnemy"), out descriptorName))
			{
				this.colonyExpansionLimiterUnderEnnemy = this.simulationDatatable.GetValue(descriptorName);
			}
			else
			{
				Diagnostics.LogError("[DepartmentOfTheInterior] Bind : colonyExpansionLimiter/UnderEnnemy not found in Registry.xml");
			}

			if (registry.TryGetValue((StaticString)(DepartmentOfTheInterior.DepartmentOfInteriorRegistryPath + "ColonyExpansionLimiters/Neutral"), out descriptorName))
			{
				this.colonyExpansionLimiterNeutral = this.simulationDatatable.GetValue(descriptorName);
			}
			else
			{
				Diagnostics.LogError("[DepartmentOfTheInterior] Bind : colonyExpansionLimiter/Neutral not found in Registry.xml");
			}

			// The golden age values set the multiplier and turn count in the four-argument
			// ColonizePlanetAndStarSystemAuto. RefreshGoldenAgeRegistryValues reads them again
			// when game speed or difficulty changes.
			if (!registry.TryGetValue<float>((StaticString)(DepartmentOfTheInterior.DepartmentOfInteriorRegistryPath + "GoldenAge/FidsBonusPerPop"), out this.goldenAgeFidsBonusPerPop))
			{
				Diagnostics.LogError("[DepartmentOfTheInterior] Bind : GoldenAge/FidsBonusPerPop not found in Registry.xml");
			}

			if (!registry.TryGetValue<int>((StaticString)(DepartmentOfTheInterior.DepartmentOfInteriorRegistryPath + "GoldenAge/TurnsPerImprovements"), out this.goldenAgeTurnsPerImprovements))
			{
				Diagnostics.LogError("[DepartmentOfTheInterior] Bind : GoldenAge/TurnsPerImprovements not found in Registry.xml");
			}

			if (!registry.TryGetValue<int>((StaticString)(DepartmentOfTheInterior.DepartmentOfInteriorRegistryPath + "GoldenAge/TurnsCap"), out this.goldenAgeTurnsCap))
			{
				Diagnostics.LogError("[DepartmentOfTheInterior] Bind : GoldenAge/TurnsCap not found in Registry.xml");
			}

			// Only GetStrategicResourceScoreBonusPerDeposit returns this value, and only for
			// empires tagged "TraitEconomy13Norm".
			if (!registry.TryGetValue<float>((StaticString)(DepartmentOfTheInterior.DepartmentOfInteriorRegistryPath + "EfficientStock/StrategicScoreBonusPerDeposit"), out this.EfficientStockStrategicScoreBonusPerDeposit))
			{
				Diagnostics.LogError("[DepartmentOfTheInterior] Bind : EfficientStock/StrategicScoreBonusPerDeposit");
			}

			// The three Frontiers values shape the influence formula in BeginTurn pass 0 and
			// ComputeStarSystemsInfluence: (population × PopulationWeight + (food + industry +
			// money + science) × OutputWeight) ^ Power. With the defaults 1, 0.125 and 0.5, a
			// system with 8 population and 64 total output gets (8 + 8)^0.5 = 4.
			this.frontiersAttributePower = registry.GetValue<float>((StaticString)(DepartmentOfTheInterior.DepartmentOfInteriorRegistryPath + "Frontiers/Power"), this.frontiersAttributePower);
			this.frontiersAttributePopulationWeight = registry.GetValue<float>((StaticString)(DepartmentOfTheInterior.DepartmentOfInteriorRegistryPath + "Frontiers/PopulationWeight"), this.frontiersAttributePopulationWeight);
			this.frontiersAttributeOutputWeight = registry.GetValue<float>((StaticString)(DepartmentOfTheInterior.DepartmentOfInteriorRegistryPath + "Frontiers/OutputWeight"), this.frontiersAttributeOutputWeight);
			// Builds locustSteps from the registry now, so BindStarSystem and
			// ApplyPlanetLocustDescriptor have thresholds before the first turn.
			this.RefreshLocustSteps();
		}

		/// <summary>
		/// Linear search by name over the active effects. Returns the first match, or -1 when the
		/// effect is not active. Names are unique in practice because ApplyFactionTraitEffect only
		/// adds a new entry when this returns -1.
		/// </summary>
		public int GetActiveFactionTraitEffectIndexByName(StaticString effectName)
		{
			for (int index = 0; index < this.activeFactionTraitEffects.Count; index++)
			{
				if (this.activeFactionTraitEffects[index].Name.Equals(effectName))
				{
					return index;
				}
			}

			return -1;
		}

		/// <summary>
		/// Returns true only when all of these hold: the effect is defined, already active, tagged
		/// as accumulating, and has a positive maximum that the current stack count has reached.
		/// Example: maximum 3 with 3 stacks gives true; maximum 3 with 2 stacks gives false; a
		/// maximum of 0 or less means unlimited stacking, so false. A non-accumulating or inactive
		/// effect is also false.
		/// </summary>
		public bool IsCumulableFactionTraitToTheMax(StaticString effectName)
		{
			IDatatable<Trait.OccasionalEffect> occasionalEffectDatatable = _Datatables.GetDatatable<IDatatable<Trait.OccasionalEffect>>();
			Diagnostics.Assert(occasionalEffectDatatable != null, "[DepartmentOfTheInterior][FactionTraits] ApplyFactionTraitEffect : The 'Trait.OccasionalEffect' datatable is not initializad");
			Trait.OccasionalEffect occasionalEffect;
			if (occasionalEffectDatatable.TryGetValue((string)effectName, out occasionalEffect))
			{
				int effectIndex = this.GetActiveFactionTraitEffectIndexByName(effectName);
				if (effectIndex >= 0 && occasionalEffect.Tags.Contains((string)Trait.OccasionalEffect.TagAccumulate))
				{
					if (occasionalEffect.OccurrenceMaxCount <= 0 || this.activeFactionTraitEffects[effectIndex].OccurrenceCount < occasionalEffect.OccurrenceMaxCount)
					{
						return false;
					}

					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Adds one copy of each named descriptor to the empire. Empty names and names missing from
		/// the datatable are skipped without error. Each stack of an accumulating effect calls this
		/// again, so the empire carries one copy per occurrence.
		/// </summary>
		public void ApplyFactionTraitEffectDescriptors(string[] descriptors)
		{
			IDatatable<SimulationObjectDescriptor> descriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
			Diagnostics.Assert(descriptorDatatable != null, "[DepartmentOfTheInterior][FactionTraits] ApplyFactionTraitEffectDescriptor : The 'SimulationObjectDescriptor' datatable is not initialized.");
			for (int index = 0; index < descriptors.Length; index++)
			{
				string descriptorName = descriptors[index];
				SimulationObjectDescriptor descriptor;
				if (!string.IsNullOrEmpty(descriptorName) && descriptorDatatable.TryGetValue(descriptorName, out descriptor))
				{
					this.Empire.AddDescriptor(descriptor);
				}
			}

			// The empire's properties are refreshed once, after all descriptors are added, rather
			// than once per descriptor.
			this.Empire.RefreshProperties(false);
		}

		/// <summary>
		/// Starts or stacks an occasional effect. Duration is ceil(TurnDuration × DurationCoef);
		/// for example 5 turns with a coefficient of 1.5 gives 7.5, rounded up to 8. A new effect
		/// is added with one occurrence and its descriptors are applied. For an active effect, the
		/// accumulate tag adds a stack while under the maximum, and the reset-turns tag restarts
		/// the countdown. An active effect with neither tag is left unchanged. An unknown name only
		/// logs an error.
		/// </summary>
		public void ApplyFactionTraitEffect(StaticString effectName)
		{
			IDatatable<Trait.OccasionalEffect> occasionalEffectDatatable = _Datatables.GetDatatable<IDatatable<Trait.OccasionalEffect>>();
			Diagnostics.Assert(occasionalEffectDatatable != null, "[DepartmentOfTheInterior][FactionTraits] ApplyFactionTraitEffect : The 'Trait.OccasionalEffect' datatable is not initializad");
			Registry registry = this.gameService.GameInfo.Registry;
			// The coefficient falls back to 1 when the registry has no value, so TurnDuration is
			// then used as is.
			float durationCoefficient = registry.GetValue<float>((StaticString)(DepartmentOfTheInterior.DepartmentOfInteriorRegistryPath + "FactionTraitOccasionalEffects/DurationCoef"), 1f);
			Trait.OccasionalEffect occasionalEffect;
			if (occasionalEffectDatatable.TryGetValue((string)effectName, out occasionalEffect))
			{
				int duration = UnityEngine.Mathf.CeilToInt(occasionalEffect.TurnDuration * durationCoefficient);
				int effectIndex = this.GetActiveFactionTraitEffectIndexByName(effectName);
				if (effectIndex >= 0)
				{
					if (occasionalEffect.Tags.Contains((string)Trait.OccasionalEffect.TagAccumulate))
					{
						if (occasionalEffect.OccurrenceMaxCount <= 0 || this.activeFactionTraitEffects[effectIndex].OccurrenceCount < occasionalEffect.OccurrenceMaxCount)
						{
							this.ApplyFactionTraitEffectDescriptors(occasionalEffect.Descriptors);
							// The count rises only after the descriptors are applied, so
							// OccurrenceCount always equals the number of descriptor sets on the
							// empire. ReadXml depends on this when it re-applies one set per saved
							// occurrence.
							this.activeFactionTraitEffects[effectIndex].OccurrenceCount++;
						}
					}

					if (occasionalEffect.Tags.Contains((string)Trait.OccasionalEffect.TagResetTurns))
					{
						// Without the reset-turns tag, a stacked effect keeps counting down from
						// its first application, so every stack expires together with the first
						// one.
						this.activeFactionTraitEffects[effectIndex].RemainingTurns = duration;
					}
				}
				else
				{
					DepartmentOfTheInterior.ActiveFactionTraitEffect activeEffect = new DepartmentOfTheInterior.ActiveFactionTraitEffect(effectName, duration);
					this.activeFactionTraitEffects.Add(activeEffect);
					this.ApplyFactionTraitEffectDescriptors(occasionalEffect.Descriptors);
				}
			}
			else
			{
				Diagnostics.LogError("[DepartmentOfTheInterior][FactionTraits] ApplyFactionTraitEffect : No definition of (" + (string)effectName + ") found in the database");
			}
		}

		/// <summary>
		/// Called once per turn from EndTurn pass 3. Each active effect loses one turn; any effect
		/// that reaches zero or less is removed at once, so an effect started with 1 turn is gone
		/// after the first end of turn.
		/// </summary>
		public void UpdateActiveFactionTraitEffects()
		{
			for (int index = 0; index < this.activeFactionTraitEffects.Count; index++)
			{
				DepartmentOfTheInterior.ActiveFactionTraitEffect activeEffect = this.activeFactionTraitEffects[index];
				activeEffect.RemainingTurns--;
				if (activeEffect.RemainingTurns <= 0)
				{
					this.RemoveFactionTraitEffect(index);
					// RemoveFactionTraitEffect shifts later entries down by one, so the index
					// steps back to examine the entry that moved into this slot.
					index--;
				}
			}
		}

		/// <summary>
		/// Removes the effect's descriptors by descriptor type, not by instance. Every descriptor
		/// of that type on the empire goes, including all stacks of an accumulated effect. The list
		/// entry is removed even when the effect definition is no longer in the datatable.
		/// </summary>
		public void RemoveFactionTraitEffect(int traitEffectIndex)
		{
			IDatatable<Trait.OccasionalEffect> occasionalEffectDatatable = _Datatables.GetDatatable<IDatatable<Trait.OccasionalEffect>>();
			Diagnostics.Assert(occasionalEffectDatatable != null, "[DepartmentOfTheInterior][FactionTraits] RemoveFactionTraitEffect : The 'Trait.OccasionalEffect' datatable is not initializad");
			DepartmentOfTheInterior.ActiveFactionTraitEffect activeEffect = this.activeFactionTraitEffects[traitEffectIndex];
			Trait.OccasionalEffect occasionalEffect;
			if (occasionalEffectDatatable.TryGetValue((string)activeEffect.Name, out occasionalEffect))
			{
				IDatatable<SimulationObjectDescriptor> descriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
				Diagnostics.Assert(descriptorDatatable != null, "[DepartmentOfTheInterior][FactionTraits] RemoveFactionTraitEffect : The 'SimulationObjectDescriptor' datatable is not initialized.");
				for (int index = 0; index < occasionalEffect.Descriptors.Length; index++)
				{
					string descriptorName = occasionalEffect.Descriptors[index];
					SimulationObjectDescriptor descriptor;
					if (!string.IsNullOrEmpty(descriptorName) && descriptorDatatable.TryGetValue(descriptorName, out descriptor))
					{
						// RemoveDescriptorsByType clears every descriptor of this type in one
						// call. Any other source that adds descriptors of the same type would lose
						// them here too.
						this.Empire.SimulationObject.RemoveDescriptorsByType(descriptor.Type);
					}
				}

				this.Empire.RefreshProperties(false);
			}

			// This sits outside the datatable check, so an effect whose definition cannot be found
			// is still dropped from the active list.
			this.activeFactionTraitEffects.RemoveAt(traitEffectIndex);
		}

		/// <summary>
		/// Applies only to empires tagged "TraitScience03Default". It returns false as soon as one
		/// colonization improvement is both unlocked and satisfied for this planet. Otherwise it
		/// copies the empire's "ColonizationMalus" value into malusValue and returns true.
		/// malusValue is left unchanged whenever the result is false.
		/// </summary>
		public bool HasMalusOnPlanetColonization(Planet planet, ref float malusValue)
		{
			if (this.Empire.SimulationObject.Tags.Contains("TraitScience03Default"))
			{
				IImprovementElementDatatable improvementDatatable = _Datatables.GetDatatable<IImprovementElementDatatable>();
				IDatatable<SimulationObjectDescriptor> descriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
				Diagnostics.Assert(improvementDatatable != null);
				Diagnostics.Assert(descriptorDatatable != null);
				EmpireImprovement[] colonizationImprovements = improvementDatatable.GetImprovementElementsByCategory((StaticString)"EmpireImprovement_Colonization");
				for (int index = 0; index < colonizationImprovements.Length; index++)
				{
					if (colonizationImprovements[index].CheckUnlocked(this.Empire.DepartmentOfScience) && colonizationImprovements[index].CheckPrerequisites(this.Empire, planet.SimulationObject))
					{
						return false;
					}
				}

				// Reached only when no colonization improvement applies; without a
				// ColonizationMalus property there is no malus to report.
				SimulationObjectProperty malusProperty = this.Empire.SimulationObject.GetProperty((StaticString)"ColonizationMalus");
				if (malusProperty != null)
				{
					malusValue = malusProperty.Value;
					return true;
				}

				return false;
			}

			return false;
		}

		/// <summary>
		/// Returns the registry bonus for empires tagged "TraitEconomy13Norm" and 0 for every other
		/// empire.
		/// </summary>
		public float GetStrategicResourceScoreBonusPerDeposit()
		{
			if (this.Empire.SimulationObject.Tags.Contains("TraitEconomy13Norm"))
			{
				return this.EfficientStockStrategicScoreBonusPerDeposit;
			}

			return 0f;
		}

		/// <summary>
		/// Subscribed in Bind. For the empire that lost the system, it flags a lost home system by
		/// index, and it applies a defense trait effect only when that empire fully owned the
		/// system (ownership of at least 1). The Norm1 tag is checked first, so an empire carrying
		/// both tags gets only the Norm1 effect. For the winning empire, the "AffinityHissho" tag
		/// grants an invasion victory effect.
		/// </summary>
		private void Galaxy_InvasionEnded(Empire oldOwner, Empire newOwner, StarSystem system)
		{
			if (oldOwner == this.Empire)
			{
				// Compares by Index rather than by reference. HomeSystem is checked for null first
				// because an empire may have no home system set.
				if (this.Empire.HomeSystem != null && system.Index == this.Empire.HomeSystem.Index)
				{
					this.Empire.HomeSystemHasBeenLost = true;
				}

				if (system.GetOwnershipByEmpire(oldOwner) >= 1f)
				{
					if (this.Empire.SimulationObject.Tags.Contains("TraitDefense04Norm1"))
					{
						this.ApplyFactionTraitEffect((StaticString)"TraitDefense04Norm1SystemLost");
					}
					else if (this.Empire.SimulationObject.Tags.Contains("TraitDefense04Norm2"))
					{
						this.ApplyFactionTraitEffect((StaticString)"TraitDefense04Norm2SystemLost");
					}
				}
			}
			else if (newOwner == this.Empire && this.Empire.SimulationObject.Tags.Contains("AffinityHissho"))
			{
				this.ApplyFactionTraitEffect((StaticString)"AffinityHisshoInvasionVictory");
			}
		}

		/// <summary>
		/// Only the first two entries of report.EmpireInfos are read, so the report must carry at
		/// least two. Reports that do not involve this empire are ignored, and only a Win result
		/// applies the battle victory effect.
		/// </summary>
		private void Galaxy_BattleReportReceived(object sender, BattleReport report)
		{
			if (this.Empire.SimulationObject.Tags.Contains("AffinityHissho"))
			{
				Empire firstEmpire = report.EmpireInfos[0].Empire;
				Empire secondEmpire = report.EmpireInfos[1].Empire;
				if (this.Empire != firstEmpire && this.Empire != secondEmpire)
				{
					return;
				}

				BattleReport.EmpireInfo empireInfo = this.Empire == firstEmpire ? report.EmpireInfos[0] : report.EmpireInfos[1];
				if (empireInfo.Result == BattleReport.Result.Win)
				{
					this.ApplyFactionTraitEffect((StaticString)"AffinityHisshoBattleVictory");
				}
			}
		}

		/// <summary>
		/// Recounted in BeginTurn pass 0 as the number of owned systems whose TurnBeforeColony is
		/// zero or less.
		/// </summary>
		public int ColonyCount { get; private set; }

		/// <summary>
		/// A system counts as visible if its visibility bits share any bit with the empire's
		/// alliance bits, so systems seen by allies are included. The result follows galaxy order.
		/// </summary>
		public List<StarSystem> GetVisibleStarSystems()
		{
			List<StarSystem> visibleStarSystems = new List<StarSystem>();
			Galaxy galaxy = this.Empire.Galaxy;
			for (int index = 0; index < galaxy.StarSystems.Length; index++)
			{
				StarSystem starSystem = galaxy.StarSystems[index];
				if (starSystem.VisibilityBits.AnyOn((BitField.Flag)(int)this.Empire.AllianceBits.Bits))
				{
					visibleStarSystems.Add(starSystem);
				}
			}

			return visibleStarSystems;
		}

		/// <summary>
		/// Returns visible neighbouring star systems
		/// </summary>
		public List<StarSystem> GetStarSystemNeighbours(StarSystem system)
		{
			// The neighbours come from the empire's AI settings for the given system.
			List<StarSystem> neighbours = new List<StarSystem>();
			AIStarSystemSettings settings = system.GetAISettings(this.Empire);
			for (int index = 0; index < settings.Neighbours.Count; index++)
			{
				// The Contains check stops a neighbour listed twice in the settings from appearing
				// twice in the result.
				if (system.VisibilityBits.AnyOn((BitField.Flag)(int)this.Empire.AllianceBits.Bits) && !neighbours.Contains(settings.Neighbours[index]))
				{
					neighbours.Add(settings.Neighbours[index]);
				}
			}

			return neighbours;
		}

		/// <summary>
		/// Returns whether the candidate star system neighbours one of the empire's star systems.
		/// </summary>
		public bool IsStarSystemNeighbours(StarSystem systemCandidate)
		{
			// Compares systems by Index. For every owned system it rebuilds that system's
			// neighbour list, so the cost grows with owned systems times neighbours per system. It
			// returns true at the first match.
			for (int index = 0; index < this.Empire.DepartmentOfTheInterior.StarSystems.Count; index++)
			{
				StarSystem ownedStarSystem = this.Empire.DepartmentOfTheInterior.StarSystems[index];
				List<StarSystem> neighbours = this.GetStarSystemNeighbours(ownedStarSystem);
				for (int neighbourIndex = 0; neighbourIndex < neighbours.Count; neighbourIndex++)
				{
					StarSystem neighbour = neighbours[neighbourIndex];
					if (neighbour.Index == systemCandidate.Index)
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// A system qualifies when any alliance member has explored it and it has no owner (Empire
		/// is null).
		/// </summary>
		public List<StarSystem> GetExploredNeutralSystems()
		{
			List<StarSystem> exploredNeutralSystems = new List<StarSystem>();
			Galaxy galaxy = this.Empire.Galaxy;
			for (int index = 0; index < galaxy.StarSystems.Length; index++)
			{
				if (galaxy.StarSystems[index].ExplorationBits.AnyOn((BitField.Flag)(int)this.Empire.AllianceBits.Bits) && galaxy.StarSystems[index].Empire == null)
				{
					exploredNeutralSystems.Add(galaxy.StarSystems[index]);
				}
			}

			return exploredNeutralSystems;
		}

		/// <summary>
		/// Gets the exploration desire score of a star system: the older its last snapshot and the shorter the distance, the higher the score.
		/// </summary>
		/// <param name="distance">Can be any value but is usually number of jumps</param>
		public Minister.StarSystemHolder GetStarSystemExploreDesireScore(StarSystem system, float distance)
		{
			// Score = -distance + staleness. Staleness is turn - snapshot.Date, or turn + 100 when
			// the empire has no snapshot yet (Date below zero). Example at turn 20 with distance
			// 3: a snapshot from turn 15 scores -3 + 5 = 2, and a never-seen system scores -3 +
			// 120 = 117. At equal distance, a never-seen system outscores a seen one by at least
			// 100.
			Minister.StarSystemHolder holder = new Minister.StarSystemHolder();
			holder.StarSystem = system;
			holder.Score = -distance;
			IGameService currentGameService = _Services.GetService<IGameService>();
			int turn = currentGameService.GameInfo.Turn;
			StarSystemSnapShot snapshot = system.GetSnapshot(this.Empire);
			if (snapshot.Date < 0)
			{
				holder.Score += turn + 100;
			}
			else
			{
				holder.Score += turn - snapshot.Date;
			}

			return holder;
		}

		/// <summary>
		/// Gathers the occupied hangar slots of every owned system. A system without a hangar
		/// (null) and empty slots (null entries) add nothing.
		/// </summary>
		public List<Ship> GetAvailableShips()
		{
			List<Ship> availableShips = new List<Ship>();
			DepartmentOfDefense departmentOfDefense = this.Empire.DepartmentOfDefense;
			foreach (StarSystem starSystem in this.starSystems)
			{
				Ship[] hangar = departmentOfDefense.GetHangarByStarSystem(starSystem.Index);
				if (hangar != null)
				{
					for (int index = 0; index < hangar.Length; index++)
					{
						if (hangar[index] != null)
						{
							availableShips.Add(hangar[index]);
						}
					}
				}
			}

			return availableShips;
		}

		#region Orders

		/// <summary>
		/// Each order name is passed through Format both when an order is posted and when Bind or
		/// Unbind registers its processor. Posting and handling therefore meet on the same
		/// formatted key.
		/// </summary>
		public static class Orders
		{
			public static StaticString Colonize = "Colonize";

			public static StaticString ColonizeWithShip = "ColonizeWithShip";

			public static StaticString RenameStarSystem = "StarSystem.Rename";

			public static StaticString TransferPopulation = "Population.Transfer";

			public static StaticString ChangeStarSystemAssignation = "StarSystem.ChangeStarSystemAssignation";

			public static StaticString SelectInteractiveEventOption = "SelectInteractiveEventOption";

			public static StaticString SelectExplorationEventOption = "SelectExplorationEventOption";

			public static StaticString RecycleStarSystem = "RecycleStarSystem";

			public static StaticString RazeStarSystem = "RazeStarSystem";
		}

		/// <summary>
		/// <paramref name="starSystem"/> must no be null.
		/// <paramref name="planet"/> must not be null.
		/// <paramref name="initialPopulation"/> must be positive.
		/// </summary>
		public bool OrderPlanetColonization(StarSystem starSystem, Planet planet, int initialPopulation, Ship colonizer = null)
		{
			// The three asserts report bad input; the post below does not depend on them.
			Diagnostics.Assert(starSystem != null, "[DepartmentOfTheInterior] OrderPlanetColonization: invalid null star system parameter.");
			Diagnostics.Assert(planet != null, "[DepartmentOfTheInterior] OrderPlanetColonization: invalid null planet parameter.");
			Diagnostics.Assert(0 < initialPopulation, "[DepartmentOfTheInterior] OrderPlanetColonization: given initial population value must be positive.");
			string failureReasons;
			// The last argument is true here and false in ColonizePlanetAndStarSystemAuto; the
			// order side and the processing side therefore check colonizability with different
			// settings.
			bool colonizable = planet.IsPlanetColonizable(this.Empire, out failureReasons, true);
			if (!colonizable)
			{
				// The failure text is split on String.Separators with empty parts dropped. If
				// "colonized" is the only reason, the order is still allowed, and the processor
				// then adds population to the planet instead of founding a colony. Example:
				// reasons "colonized" alone pass; "colonized" together with one other reason stay
				// rejected and the assert fires.
				string[] reasons = failureReasons.Split(String.Separators, StringSplitOptions.RemoveEmptyEntries);
				if (reasons.Length == 1 && reasons[0].Contains("colonized"))
				{
					colonizable = true;
				}
			}

			Diagnostics.Assert(colonizable, "[DepartementOfTheInterior] ColonizePlanetAndStarSystemAuto: planet not colonizable (" + failureReasons + ")");
			if (this.PlayerController != null)
			{
				if (colonizer == null)
				{
					// Three fields that PlanetColonizationProcessor reads back in order, for
					// example "4,2,3" for system 4, planet 2 and 3 population.
					this.PlayerController.PostNewOrder(this.Format((string)DepartmentOfTheInterior.Orders.Colonize), string.Format("{0},{1},{2}", starSystem.Index, planet.Index, initialPopulation));
				}
				else
				{
					// Five fields. PlanetColonizationWithShipProcessor uses the fleet index to
					// index DepartmentOfDefense.Fleets and the ship index to index that fleet's
					// Ships.
					this.PlayerController.PostNewOrder(this.Format((string)DepartmentOfTheInterior.Orders.ColonizeWithShip), string.Format("{0},{1},{2},{3},{4}", starSystem.Index, planet.Index, initialPopulation, colonizer.Fleet.Index, colonizer.Index));
				}

				return true;
			}

			// The only false result: with no PlayerController, nothing is posted.
			return false;
		}

		/// <summary>
		/// <paramref name="starSystem"/> must not be null.
		/// <paramref name="source"/> must not be null.
		/// <paramref name="destination"/> must not be null.
		/// <paramref name="sourcePopulationValue"/> must be positive.
		/// <paramref name="destinationPopulationValue"/> must be positive.
		/// </summary>
		public bool OrderPopulationTransfer(StarSystem starSystem, Planet source, Planet destination, int sourcePopulationValue, int destinationPopulationValue)
		{
			// The asserts run only when a controller exists. The values are posted unchanged;
			// PopulationTransferProcessor checks again that the planets differ and that both
			// values add up to the planets' current population.
			if (this.PlayerController != null)
			{
				Diagnostics.Assert(starSystem != null, "[DepartmentOfTheInterior] OrderPopulationTransfer: invalid null star system parameter.");
				Diagnostics.Assert(source != null, "[DepartmentOfTheInterior] OrderPopulationTransfer: invalid null source parameter.");
				Diagnostics.Assert(destination != null, "[DepartmentOfTheInterior] OrderPopulationTransfer: invalid null destination parameter.");
				Diagnostics.Assert(source.IsColonized, "[DepartmentOfTheInterior] OrderPopulationTransfer: invalid not colonized source.");
				Diagnostics.Assert(destination.IsColonized, "[DepartmentOfTheInterior] OrderPopulationTransfer: invalid not colonized destination.");
				Diagnostics.Assert(0 < sourcePopulationValue, "[DepartmentOfTheInterior] OrderPopulationTransfer: given source value must be positive.");
				Diagnostics.Assert(0 < destinationPopulationValue, "[DepartmentOfTheInterior] OrderPopulationTransfer: given destination value must be positive.");
				this.PlayerController.PostNewOrder(this.Format((string)DepartmentOfTheInterior.Orders.TransferPopulation), string.Format("{0},{1},{2},{3},{4}", starSystem.Index, source.Index, destination.Index, sourcePopulationValue, destinationPopulationValue));
				return true;
			}

			return false;
		}

		/// <summary>
		/// <paramref name="starSystem"/> must not be null.
		/// </summary>
		public bool OrderRenameStarSystem(StarSystem starSystem, string localizedName)
		{
			// An empty name returns false without logging and without posting. A null system logs
			// an error first.
			if (this.PlayerController != null)
			{
				if (starSystem == null)
				{
					Diagnostics.LogError("[DepartmentOfTheInterior] OrderRenameStarSystem: invalid null star system parameter.");
					return false;
				}

				if (string.IsNullOrEmpty(localizedName))
				{
					return false;
				}

				this.PlayerController.PostNewOrder(this.Format((string)DepartmentOfTheInterior.Orders.RenameStarSystem), string.Format("{0},{1}", starSystem.Index, localizedName));
				return true;
			}

			return false;
		}

		/// <summary>
		/// <paramref name="starSystem"/> must not be null.
		/// </summary>
		public bool OrderChangeStarSystemAssigntion(StarSystem starSystem, string newStarSystemAssignation)
		{
			// Both checks log and return false before anything is posted. The assignation string
			// is sent as text and converted to a StaticString in
			// ChangeStarSystemAssignationProcessor.
			if (this.PlayerController != null)
			{
				if (starSystem == null)
				{
					Diagnostics.LogError("[DepartmentOfTheInterior] OrderChangeStarSystemAssigntion: invalid null star system parameter.");
					return false;
				}

				if (string.IsNullOrEmpty(newStarSystemAssignation))
				{
					Diagnostics.LogError("[DepartmentOfTheInterior] OrderChangeStarSystemAssigntion: invalid null StarSystem Assignation parameter.");
					return false;
				}

				this.PlayerController.PostNewOrder(this.Format((string)DepartmentOfTheInterior.Orders.ChangeStarSystemAssignation), string.Format("{0},{1}", starSystem.Index, newStarSystemAssignation));
				return true;
			}

			return false;
		}

		/// <summary>
		/// <paramref name="selectedOption"/> must be positive.
		/// </summary>
		public bool OrderSelectInteractiveEventOption(int eventUID, int selectedOption)
		{
			// Option 0 is accepted; only negative options are refused. AchievementManager.Instance
			// must exist because the processor looks up the event through it.
			if (this.PlayerController != null)
			{
				if (selectedOption < 0)
				{
					Diagnostics.LogError("[DepartmentOfTheInterior] OrderSelectInteractiveEventOption: invalid selected option.");
					return false;
				}

				if (AchievementManager.Instance == null)
				{
					Diagnostics.LogError("[DepartmentOfTheInterior] OrderSelectInteractiveEventOption: no instance of AchievementManager to resolve this order");
					return false;
				}

				this.PlayerController.PostNewOrder(this.Format((string)DepartmentOfTheInterior.Orders.SelectInteractiveEventOption), string.Format("{0},{1}", eventUID, selectedOption));
				return true;
			}

			return false;
		}

		/// <summary>
		/// <paramref name="eventName"/> must non be null.
		/// <paramref name="selectedOption"/> must be positive.
		/// <paramref name="starSystemIndex"/> must be valid index.
		/// </summary>
		public bool OrderSelectExplorationEventOption(string eventName, int selectedOption, int starSystemIndex)
		{
			// The star system index is checked against the galaxy array here because
			// SelectExplorationEventOptionProcessor uses it for the event lookup. The event name
			// is sent but the processor does not read it.
			if (this.PlayerController != null)
			{
				if (string.IsNullOrEmpty(eventName))
				{
					Diagnostics.LogError("[DepartmentOfTheInterior] OrderSelectExplorationEventOption: invalid event name.");
					return false;
				}

				if (selectedOption < 0)
				{
					Diagnostics.LogError("[DepartmentOfTheInterior] OrderSelectExplorationEventOption: invalid selected option.");
					return false;
				}

				if (starSystemIndex < 0 || starSystemIndex >= this.Empire.Galaxy.StarSystems.Length)
				{
					Diagnostics.LogError("[DepartmentOfTheInterior] OrderSelectExplorationEventOption: invalid star system index.");
					return false;
				}

				if (AchievementManager.Instance == null)
				{
					Diagnostics.LogError("[DepartmentOfTheInterior] OrderSelectExplorationEventOption: no instance of AchievementManager to resolve this order");
					return false;
				}

				this.PlayerController.PostNewOrder(this.Format((string)DepartmentOfTheInterior.Orders.SelectExplorationEventOption), string.Format("{0},{1},{2}", eventName, selectedOption, starSystemIndex));
				return true;
			}

			return false;
		}

		/// <summary>
		/// <paramref name="starSystem"/> must not be null.
		/// </summary>
		public bool OrderRecycleStarSystem(StarSystem starSystem)
		{
			// Only systems this empire owns can be recycled; RecycleStarSystemProcessor checks
			// ownership again when the order runs.
			if (this.PlayerController != null)
			{
				if (starSystem == null)
				{
					Diagnostics.LogError("[DepartmentOfTheInterior] OrderRecycleStarSystem: star system is null.");
					return false;
				}

				if (starSystem.Empire != this.Empire)
				{
					Diagnostics.LogError("[DepartmentOfTheInterior] OrderRecycleStarSystem: This empire does not own thie star system.");
					return false;
				}

				this.PlayerController.PostNewOrder(this.Format((string)DepartmentOfTheInterior.Orders.RecycleStarSystem), string.Format("{0}", starSystem.Index));
				return true;
			}

			return false;
		}

		/// <summary>
		/// <paramref name="starSystem"/> must not be null.
		/// </summary>
		public bool OrderRazeStarSystem(StarSystem starSystem)
		{
			// Same checks as OrderRecycleStarSystem; only the order name and the processor's final
			// call differ.
			if (this.PlayerController != null)
			{
				if (starSystem == null)
				{
					Diagnostics.LogError("[DepartmentOfTheInterior] OrderRazeStarSystem: star system is null.");
					return false;
				}

				if (starSystem.Empire != this.Empire)
				{
					Diagnostics.LogError("[DepartmentOfTheInterior] OrderRazeStarSystem: This empire does not own thie star system.");
					return false;
				}

				this.PlayerController.PostNewOrder(this.Format((string)DepartmentOfTheInterior.Orders.RazeStarSystem), string.Format("{0}", starSystem.Index));
				return true;
			}

			return false;
		}

		// Parameters: StarSystemIndex, PlanetIndex, InitialPopulation
		private void PlanetColonizationProcessor(string name, string parameters)
		{
			// All processors follow the same pattern: split on ',', parse integers, then index
			// galaxy arrays. The empty catch means a malformed field or an out-of-range index
			// makes the order do nothing without a report. A failure partway through keeps
			// whatever was already changed.
			try
			{
				string[] values = parameters.Split(',');
				Diagnostics.Assert(values.Length == 3, "[DepartementOfTheInterior] PlanetColonizationProcessor: invalid number of parameters (" + parameters + ").");
				int starSystemIndex = int.Parse(values[0]);
				int planetIndex = int.Parse(values[1]);
				int initialPopulation = int.Parse(values[2]);
				StarSystem starSystem = this.gameService.Game.Galaxy.StarSystems[starSystemIndex];
				Planet planet = starSystem.Planets[planetIndex];
				// The third argument is false, so population that does not fit on this planet only
				// fills planets that are already colonized; no new planets are founded.
				this.ColonizePlanetAndStarSystemAuto(planet, initialPopulation, false);
			}
			catch
			{
			}
		}

		// Parameters: StarSystemIndex, PlanetIndex, InitialPopulation, FleetIndex, ShipIndex
		private void PlanetColonizationWithShipProcessor(string name, string parameters)
		{
			// Refuses systems owned by another empire. It copies the ship's star system
			// improvements that the system lacks, then colonizes. It passes the ship's improvement
			// count and whether the ship is tagged "ShipClassificationEvacuation", which together
			// decide whether a golden age starts. Finally it drops queued Colonize constructions
			// aimed at this planet.
			try
			{
				string[] values = parameters.Split(',');
				Diagnostics.Assert(values.Length == 5, "[DepartementOfTheInterior] PlanetColonizationProcessor: invalid number of parameters (" + parameters + ").");
				int starSystemIndex = int.Parse(values[0]);
				int planetIndex = int.Parse(values[1]);
				int initialPopulation = int.Parse(values[2]);
				int fleetIndex = int.Parse(values[3]);
				Fleet fleet = this.Empire.DepartmentOfDefense.Fleets[fleetIndex];
				int shipIndex = int.Parse(values[4]);
				Ship ship = fleet.Ships[shipIndex];
				StarSystem starSystem = this.gameService.Game.Galaxy.StarSystems[starSystemIndex];
				Planet planet = starSystem.Planets[planetIndex];
				if (starSystem.Empire != null && this.Empire != starSystem.Empire)
				{
					Diagnostics.LogWarning("[DepartementOfTheInterior][Processors] PlanetColonizationWithShipProcessor: cannot colonize the star system.", "The system is already owned by another empire (" + planet.StarSystem.Empire.Index + ").");
					return;
				}

				// Improvements are added before colonization, so the system refresh and the
				// military status update already include them when the planet is founded.
				if (ship.StarSystemImprovements != null)
				{
					for (int index = 0; index < ship.StarSystemImprovements.Count; index++)
					{
						if (!starSystem.ContainsImprovement(ship.StarSystemImprovements[index].Name))
						{
							starSystem.AddImprovement(ship.StarSystemImprovements[index]);
						}
					}

					starSystem.RefreshProperties(true);
					starSystem.UpdateStarSystemMilitaryStatus();
				}

				// The count is the ship's full list, including improvements the system already had
				// and that were therefore not added.
				int improvementCount = ship.StarSystemImprovements != null ? ship.StarSystemImprovements.Count : 0;
				// isFleetErrant is true only for evacuation ships, which is one of the conditions
				// the four-argument overload needs to start a golden age.
				this.ColonizePlanetAndStarSystemAuto(planet, initialPopulation, improvementCount, ship.SimulationObject.Tags.Contains("ShipClassificationEvacuation"));
				Player localPlayer = _Services.GetService<ISessionService>().LocalPlayer;
				// The achievement fires only on the local player's machine, for that player's own
				// empire.
				if (localPlayer.Empire == this.Empire && ship.SimulationObject.Tags.Contains("ShipClassificationEvacuation") && ship.StarSystemImprovements != null)
				{
					if (ship.StarSystemImprovements.Any(improvement => improvement.Name == (StaticString)"StarSystemImprovementUniqueResistance"))
					{
						_Services.GetService<ISteamAchievementService>().ActivateAchievement(SteamAchievementManager.AchievementNames.GAME_UNIQUE_RESISTANCE.ToString());
					}
				}

				ConstructionQueue constructionQueue = this.Empire.DepartmentOfIndustry.GetConstructionQueueByStarSystem(planet.StarSystem);
				if (constructionQueue != null && constructionQueue.Length > 0)
				{
					// Queued Colonize constructions for this planet are no longer needed once the
					// planet is colonized, so they are removed from the system's queue.
					for (int index = 0; index < constructionQueue.Length; index++)
					{
						Construction construction = constructionQueue.PeekAt(index);
						if (construction != null && construction.ConstructibleElement is ConstructibleElement_PlanetColonization_Colonize && construction.Context is Planet && construction.Context == planet)
						{
							constructionQueue.RemoveAt(index);
							// RemoveAt shifts later entries down by one, so the index steps back
							// to check the entry that moved into this slot.
							index--;
						}
					}
				}
			}
			catch
			{
			}
		}

		// Parameters: StarSystemIndex, SourcePlanetIndex, DestinationPlanetIndex, SourcePopulationValue, DestinationPopulationValue
		private void PopulationTransferProcessor(string name, string parameters)
		{
			// Checks, in order: ownership, distinct planets, both values positive, both planets
			// colonized, and that the two new values add up to the current rounded total. Then it
			// writes both base values directly. Example: source 5 and destination 3 (total 8)
			// accept "…,6,2" and reject "…,6,3".
			try
			{
				string[] values = parameters.Split(',');
				Diagnostics.Assert(values.Length == 5, "[DepartementOfTheInterior] PopulationTransferProcessor: invalid number of parameters (" + parameters + ").");
				int starSystemIndex = int.Parse(values[0]);
				int sourcePlanetIndex = int.Parse(values[1]);
				int destinationPlanetIndex = int.Parse(values[2]);
				int sourcePopulationValue = int.Parse(values[3]);
				int destinationPopulationValue = int.Parse(values[4]);
				StarSystem starSystem = this.gameService.Game.Galaxy.StarSystems[starSystemIndex];
				if (starSystem.Empire != this.Empire)
				{
					Diagnostics.LogError("[DepartementOfTheInterior] PopulationTransferProcessor: this empire does not own the star system");
					return;
				}

				if (sourcePlanetIndex == destinationPlanetIndex || sourcePopulationValue <= 0 || destinationPopulationValue <= 0)
				{
					Diagnostics.LogError("[DepartementOfTheInterior] PopulationTransferProcessor: invalid transfer parameters (" + parameters + ").");
					return;
				}

				Planet source = starSystem.Planets[sourcePlanetIndex];
				Planet destination = starSystem.Planets[destinationPlanetIndex];
				if (!source.IsColonized || !destination.IsColonized)
				{
					Diagnostics.LogError("[DepartementOfTheInterior] PopulationTransferProcessor: source and destination planets must be colonized.");
					return;
				}

				// Each planet is rounded separately before adding: 2.6 and 3.6 give 3 + 4 = 7, not
				// the 6 you get by rounding the sum of 6.2.
				int currentPopulation = UnityEngine.Mathf.RoundToInt(source.GetPropertyValue(SimulationObjectProperties.Population)) + UnityEngine.Mathf.RoundToInt(destination.GetPropertyValue(SimulationObjectProperties.Population));
				// The sum is taken in long, so two very large int values cannot overflow and slip
				// past the comparison.
				if ((long)sourcePopulationValue + (long)destinationPopulationValue != (long)currentPopulation)
				{
					Diagnostics.LogError("[DepartementOfTheInterior] PopulationTransferProcessor: transferred population does not match the current population (" + parameters + ").");
					return;
				}

				source.SetPropertyBaseValue("Population", (float)sourcePopulationValue);
				destination.SetPropertyBaseValue("Population", (float)destinationPopulationValue);
				// A single system refresh after both writes brings the system totals up to date.
				starSystem.RefreshProperties(false);
			}
			catch
			{
			}
		}

		// Parameters: StarSystemIndex, LocalizedName
		private void RenameStarSystemProcessor(string name, string parameters)
		{
			// Only the second field is used as the name; an empty name is ignored.
			// RefreshLocalProperties(false) follows so properties derived from the name are
			// brought up to date.
			try
			{
				string[] values = parameters.Split(',');
				Diagnostics.Assert(values.Length == 2, "[DepartementOfTheInterior] RenameStarSystemProcessor: invalid number of parameters (" + parameters + ").");
				int starSystemIndex = int.Parse(values[0]);
				string localizedName = values[1];
				StarSystem starSystem = this.gameService.Game.Galaxy.StarSystems[starSystemIndex];
				if (!string.IsNullOrEmpty(localizedName))
				{
					starSystem.LocalizedName = localizedName;
					starSystem.RefreshLocalProperties(false);
				}
			}
			catch
			{
			}
		}

		// Parameters: StarSystemIndex, NewStarSystemAssignation
		private void ChangeStarSystemAssignationProcessor(string name, string parameters)
		{
			// Sets the system's new assignation. On the machine where this empire's player is
			// local, it also enables the system AI and runs it at once. Other machines only store
			// the assignation.
			try
			{
				string[] values = parameters.Split(',');
				Diagnostics.Assert(values.Length == 2, "[DepartementOfTheInterior] ChangeStarSystemAssignationProcessor: invalid number of parameters (" + parameters + ").");
				int starSystemIndex = int.Parse(values[0]);
				string newStarSystemAssignation = values[1];
				StarSystem starSystem = this.gameService.Game.Galaxy.StarSystems[starSystemIndex];
				if (!string.IsNullOrEmpty(newStarSystemAssignation))
				{
					starSystem.CurrentStarSystemAssignation = (StaticString)newStarSystemAssignation;
					if (starSystem.SystemAI != null && this.Empire.Player.IsLocal)
					{
						starSystem.SystemAI.Enable = true;
						starSystem.SystemAI.Process();
					}
				}
			}
			catch
			{
			}
		}

		// Parameters: UID, SelectedOption
		private void SelectInteractiveEventOptionProcessor(string name, string parameters)
		{
			// The event is found by UID among the current achievements. A result that is not an
			// interactive event is ignored, as is a null result.
			try
			{
				string[] values = parameters.Split(',');
				Diagnostics.Assert(values.Length == 2, "[DepartementOfTheInterior] SelectInteractiveEventOptionProcessor: invalid number of parameters (" + parameters + ").");
				int eventUID = int.Parse(values[0]);
				int selectedOption = int.Parse(values[1]);
				AchievementDatatableElement achievement = AchievementManager.Instance.GetCurrentAchievementByUID(eventUID);
				AchievementDatatableElement_InteractiveEvent interactiveEvent = achievement as AchievementDatatableElement_InteractiveEvent;
				if (interactiveEvent != null)
				{
					interactiveEvent.SelectInteractiveEventOption(this.Empire, selectedOption);
				}
			}
			catch
			{
			}
		}

		// Parameters: EventName, SelectedOption, StarSystemIndex
		private void SelectExplorationEventOptionProcessor(string name, string parameters)
		{
			// Only the option and the star system index are parsed; the event name in values[0] is
			// not read. The event is found by the star system.
			try
			{
				string[] values = parameters.Split(',');
				Diagnostics.Assert(values.Length == 3, "[DepartementOfTheInterior] SelectInteractiveEventOptionProcessor: invalid number of parameters (" + parameters + ").");
				int selectedOption = int.Parse(values[1]);
				int starSystemIndex = int.Parse(values[2]);
				AchievementDatatableElement achievement = AchievementManager.Instance.GetCurrentExplorationAchievementByStarSystem(starSystemIndex);
				AchievementDatatableElement_InteractiveEvent interactiveEvent = achievement as AchievementDatatableElement_InteractiveEvent;
				if (interactiveEvent != null)
				{
					interactiveEvent.SelectInteractiveEventOption(this.Empire, selectedOption);
				}
			}
			catch
			{
			}
		}

		// Parameters: StarSystemIndex
		private void RecycleStarSystemProcessor(string name, string parameters)
		{
			// Casting to StarSystemXp1 throws InvalidCastException when the galaxy holds a plain
			// StarSystem, and the catch swallows it, so the order then does nothing.
			try
			{
				string[] values = parameters.Split(',');
				Diagnostics.Assert(values.Length == 1, "[DepartementOfTheInterior] RecycleStarSystemProcessor: invalid number of parameters (" + parameters + ").");
				int starSystemIndex = 0;
				Diagnostics.Assert(int.TryParse(values[0], out starSystemIndex), "[DepartementOfTheInterior] RecycleStarSystemProcessor: Cannot cast star system index " + values[0]);
				Diagnostics.Assert(starSystemIndex >= 0 && starSystemIndex < this.Empire.Galaxy.StarSystems.Length);
				StarSystemXp1 starSystem = (StarSystemXp1)this.Empire.Galaxy.StarSystems[starSystemIndex];
				if (starSystem.Empire != this.Empire)
				{
					Diagnostics.LogError("[DepartementOfTheInterior] RecycleStarSystemProcessor: this empire does not own the star system");
					return;
				}

				starSystem.RecycleSystem(true, false);
			}
			catch
			{
			}
		}

		// Parameters: StarSystemIndex
		private void RazeStarSystemProcessor(string name, string parameters)
		{
			// Same flow as RecycleStarSystemProcessor, ending in RazeSystem instead.
			try
			{
				string[] values = parameters.Split(',');
				Diagnostics.Assert(values.Length == 1, "[DepartementOfTheInterior] RazeStarSystemProcessor: invalid number of parameters (" + parameters + ").");
				int starSystemIndex = 0;
				Diagnostics.Assert(int.TryParse(values[0], out starSystemIndex), "[DepartementOfTheInterior] RazeStarSystemProcessor: Cannot cast star system index " + values[0]);
				Diagnostics.Assert(starSystemIndex >= 0 && starSystemIndex < this.Empire.Galaxy.StarSystems.Length);
				StarSystemXp1 starSystem = (StarSystemXp1)this.Empire.Galaxy.StarSystems[starSystemIndex];
				if (starSystem.Empire != this.Empire)
				{
					Diagnostics.LogError("[DepartementOfTheInterior] RazeStarSystemProcessor: this empire does not own the star system");
					return;
				}

				starSystem.RazeSystem();
			}
			catch
			{
			}
		}

		#endregion

		#region XML Serialization/Deserialization
		/// <summary>
		/// Expects an "Agency" wrapper whose child elements are handled by name: Systems, Resources
		/// and FactionTraitEffects. Unknown elements are skipped. None of the int.Parse or Convert
		/// calls here catch errors, so a bad attribute stops the load with an exception.
		/// </summary>
		public override void ReadXml(XmlReader reader)
		{
			Diagnostics.Assert(reader != null);
			reader.MoveToContent();
			reader.ReadStartElement("Agency");
			while (reader.NodeType == XmlNodeType.Element)
			{
				switch (reader.Name)
				{
					case "Systems":
						if (!reader.IsEmptyElement)
						{
							reader.MoveToContent();
							reader.ReadStartElement();
							// The loop goes on while the reader is on a System element or
							// ReadToNextSibling can move to the next one, and stops when neither
							// holds.
							while (reader.NodeType == XmlNodeType.Element && (reader.Name == "System" || reader.ReadToNextSibling("System")))
							{
								reader.MoveToContent();
								int starSystemIndex = Convert.ToInt32(reader.GetAttribute("Index"));
								Diagnostics.Assert(0 <= starSystemIndex && starSystemIndex < this.Empire.Galaxy.StarSystems.Length, "[DepartmentOfTheInterior] ReadXml: star system index (" + starSystemIndex + ") is out of range (" + this.Empire.Galaxy.StarSystems.Length + ").");
								Diagnostics.Assert(this.Empire.Galaxy.StarSystems[starSystemIndex] != null);
								StarSystem starSystem = this.Empire.Galaxy.StarSystems[starSystemIndex];
								// BindStarSystem runs silently before the system reads its own
								// data. Everything it sets (owner, default assignation, cleared
								// StackedOverProduction, planet counts) is therefore applied
								// before the system's saved state is loaded.
								this.BindStarSystem(starSystem, null, true);
								starSystem.ReadXml(reader);
							}

							reader.ReadEndElement();
						}
						else
						{
							reader.Skip();
						}

						break;

					case "Resources":
						// Exploitable is a ';'-separated list of resource names, as built by
						// WriteXml. Names missing from the datatable give null and are skipped.
						// Reader.Skip then moves past the element whatever it contains.
						string exploitableResources = reader.GetAttribute("Exploitable");
						IDatatable<Resource> resourceDatatable = _Datatables.GetDatatable<IDatatable<Resource>>();
						if (!string.IsNullOrEmpty(exploitableResources))
						{
							string[] resourceNames = exploitableResources.Split(';');
							for (int index = 0; index < resourceNames.Length; index++)
							{
								Resource resource = resourceDatatable.GetValue(resourceNames[index]);
								if (resource != null)
								{
									resource.Unlock(this.Empire);
								}
							}
						}

						reader.Skip();
						break;

					case "FactionTraitEffects":
						if (!reader.IsEmptyElement)
						{
							IDatatable<Trait.OccasionalEffect> occasionalEffectDatatable = _Datatables.GetDatatable<IDatatable<Trait.OccasionalEffect>>();
							Diagnostics.Assert(occasionalEffectDatatable != null, "[DepartmentOfTheInterior][XmlSerializable] ReadXml : The 'Trait.OccasionalEffect' datatable is not initializad");
							reader.MoveToContent();
							reader.ReadStartElement();
							while (reader.NodeType == XmlNodeType.Element && reader.Name == "FactionTraitEffect")
							{
								reader.MoveToContent();
								string effectName = reader.GetAttribute("Name");
								// These are parsed with int.Parse, so a missing attribute throws
								// here.
								int remainingTurns = int.Parse(reader.GetAttribute("RemainingTurns"));
								int occurrenceCount = int.Parse(reader.GetAttribute("OccurrenceCount"));
								Trait.OccasionalEffect occasionalEffect;
								// The lookup runs inside the assert, and occasionalEffect is used
								// just below, so the lookup call must stay in place.
								Diagnostics.Assert(occasionalEffectDatatable.TryGetValue(effectName, out occasionalEffect), "[DepartmentOfTheInterior][XmlSerializable] ReadXml : Try to load a faction trait effect (" + effectName + ") that is not defined in the database");
								DepartmentOfTheInterior.ActiveFactionTraitEffect activeEffect = new DepartmentOfTheInterior.ActiveFactionTraitEffect((StaticString)effectName, remainingTurns, occurrenceCount);
								this.activeFactionTraitEffects.Add(activeEffect);
								// Descriptors are applied once per saved occurrence, the same way
								// ApplyFactionTraitEffect adds one set per stack. OccurrenceCount
								// and the number of descriptor sets on the empire stay equal after
								// loading.
								for (int occurrence = 0; occurrence < occurrenceCount; occurrence++)
								{
									this.ApplyFactionTraitEffectDescriptors(occasionalEffect.Descriptors);
								}

								reader.ReadToNextSibling("FactionTraitEffect");
							}

							reader.ReadEndElement();
						}
						else
						{
							reader.Skip();
						}

						break;

					default:
						reader.Skip();
						break;
				}
			}

			reader.ReadEndElement();
		}

		/// <summary>
		/// Writes Systems, Resources and FactionTraitEffects, the elements ReadXml handles. Each
		/// system writes its own outer element, which ReadXml then locates by its Index attribute.
		/// The Count attribute is written but ReadXml does not read it.
		/// </summary>
		public override void WriteXml(XmlWriter writer)
		{
			Diagnostics.Assert(writer != null);
			writer.WriteStartElement("Systems");
			writer.WriteAttributeString("Count", this.starSystems.Count.ToString());
			foreach (StarSystem starSystem in this.starSystems)
			{
				starSystem.WriteOuterXml(writer, (string)null);
			}

			writer.WriteEndElement();

			writer.WriteStartElement("Resources");
			IDatatable<Resource> resourceDatatable = _Datatables.GetDatatable<IDatatable<Resource>>();
			Resource[] resources = resourceDatatable.GetValues();
			// Builds "A;B;C", with a separator only between names. With no available resources the
			// attribute is empty, and ReadXml then unlocks nothing.
			string exploitableResources = string.Empty;
			for (int index = 0; index < resources.Length; index++)
			{
				if (resources[index].IsAvailable(this.Empire))
				{
					if (exploitableResources != string.Empty)
					{
						exploitableResources += ";";
					}

					exploitableResources += (string)resources[index].Name;
				}
			}

			writer.WriteAttributeString("Exploitable", exploitableResources);
			writer.WriteEndElement();

			writer.WriteStartElement("FactionTraitEffects");
			for (int index = 0; index < this.activeFactionTraitEffects.Count; index++)
			{
				writer.WriteStartElement("FactionTraitEffect");
				writer.WriteAttributeString("Name", (string)this.activeFactionTraitEffects[index].Name);
				writer.WriteAttributeString("RemainingTurns", this.activeFactionTraitEffects[index].RemainingTurns.ToString());
				writer.WriteAttributeString("OccurrenceCount", this.activeFactionTraitEffects[index].OccurrenceCount.ToString());
				writer.WriteEndElement();
			}

			writer.WriteEndElement();
		}

		/// <summary>
		/// After loading, each system is refreshed, planet population above the cap is moved by
		/// CheckStarSystemSimulation, and the system is refreshed again so its totals include the
		/// moved population. Then the growth thresholds are rebuilt and CurrentGrowth is capped at
		/// the threshold for the maximum system population. Example: a cap threshold of 500 and a
		/// saved growth of 620 give 500.
		/// </summary>
		public override void PostSerialization()
		{
			base.PostSerialization();
			for (int index = 0; index < this.starSystems.Count; index++)
			{
				this.starSystems[index].RefreshProperties(true);
				this.CheckStarSystemSimulation(this.starSystems[index]);
				this.starSystems[index].RefreshProperties(true);
				this.ComputeNewGrowth(this.starSystems[index]);
				this.starSystems[index].CurrentGrowth = UnityEngine.Mathf.Min(this.starSystems[index].CurrentGrowth, this.ComputeNeededGrowth(this.starSystems[index].GetPropertyValue(SimulationObjectProperties.MaxSystemPopulation)));
				this.starSystems[index].UpdateStarSystemMilitaryStatus();
			}
		}
		#endregion


		/// <summary>
		/// Reset to 0 in BeginTurn pass 0. Every set to 5 or more for the local player's empire
		/// calls the achievement service again, so raising the count past 5 activates the same
		/// achievement once per increment.
		/// </summary>
		public int NumberOfSuccessfulLandInvasionsThisTurn
		{
			get
			{
				return this.numberOfSuccessfulLandInvasionsThisTurn;
			}

			set
			{
				this.numberOfSuccessfulLandInvasionsThisTurn = value;
				if (5 <= this.numberOfSuccessfulLandInvasionsThisTurn && this.Empire.Index == _Services.GetService<ISessionService>().LocalPlayer.Empire.Index)
				{
					_Services.GetService<ISteamAchievementService>().ActivateAchievement(SteamAchievementManager.AchievementNames.SUCCESS_LAND_INVASION_TURN.ToString());
				}
			}
		}

		#region Destructors

		/// <summary>
		/// Destructor.
		/// </summary>
		~DepartmentOfTheInterior()
		{
		}

		#endregion

		#region Agency

		public override string Name
		{
			get
			{
				return "DepartmentOfTheInterior";
			}
		}
		#endregion

		#region DepartmentOfTheInterior

		/// <summary>
		/// Returns the live dictionary. Bind and UnbindStarSystem maintain it and remove a type
		/// when its count reaches zero.
		/// </summary>
		public Dictionary<StaticString, int> PlanetCountPerType
		{
			get
			{
				return this.planetCountPerType;
			}
		}

		public int OverallPlanetCount
		{
			get
			{
				return this.overallPlanetCount;
			}
		}

		public ReadOnlyCollection<StarSystem> StarSystems
		{
			get
			{
				// AsReadOnly wraps the live list on each call, so callers see later binds and
				// unbinds but cannot change the list.
				return this.starSystems.AsReadOnly();
			}
		}

		/// <summary>
		/// Raised from OnSystemExplored.
		/// </summary>
		public event DepartmentOfTheInterior.SystemExplorationEventHandler SystemExplored;

		/// <summary>
		/// Raised from OnSystemVisited on every visit, including visits to systems already seen.
		/// </summary>
		public event DepartmentOfTheInterior.SystemVisitEventHandler SystemVisited;

		/// <summary>
		/// Gets the percentage of star system discovered (explored).
		/// For example, if the game have 15 star system and the master of the interior of this empire discover 3, the method will return 0.2
		/// </summary>
		/// <returns> a value between 0 and 1 </returns>
		public float SystemExploredPourcentage
		{
			// Counts systems explored by any alliance member, not only this empire. A galaxy with
			// no systems would divide 0 by 0 and give NaN.
			get
			{
				int exploredCount = 0;
				foreach (StarSystem starSystem in this.Empire.Galaxy.StarSystems)
				{
					if (starSystem.ExplorationBits.AnyOn((BitField.Flag)(int)this.Empire.AllianceBits.Bits))
					{
						exploredCount++;
					}
				}

				float exploredRatio = (float)exploredCount / (float)this.Empire.Galaxy.StarSystems.Length;
				return exploredRatio;
			}
		}

		/// <summary>
		/// Raised by OnStarSystemsCollectionChanged before the galaxy is told about the owner
		/// change.
		/// </summary>
		public event System.ComponentModel.CollectionChangeEventHandler StarSystemsCollectionChanged;

		/// <summary>
		/// Returns the ratio of outposts.
		/// </summary>
		/// <returns>Ratio in [0, 1]</returns>
		public float ComputeOutpostRatio()
		{
			// Returns 0 with no systems, which also avoids dividing by zero. Example: 4 owned
			// systems with 1 outpost gives 0.25.
			if (this.StarSystems.Count == 0)
			{
				return 0f;
			}

			float outpostCount = 0f;
			for (int index = 0; index < this.StarSystems.Count; index++)
			{
				if (this.StarSystems[index].SystemState == StarSystem.State.Outpost)
				{
					outpostCount++;
				}
			}

			return UnityEngine.Mathf.Clamp01(outpostCount / this.StarSystems.Count);
		}

		/// <summary>
		/// Bind the <see cref="DepartmentOfTheInterior"/>.
		/// </summary>
		/// <returns>True if the Agency could be bound, false otherwise.</returns>
		public override bool Bind()
		{
			// When base.Bind() returns false, nothing below is registered. Colonize and MoonSurvey
			// share one construction handler, and TerraFormation and AnomalyReduction share
			// another. The handler tells them apart by the constructible element's type. Unbind
			// removes exactly this set of subscriptions.
			if (base.Bind())
			{
				Diagnostics.Assert(this.PlayerController != null);
				this.PlayerController.AddOrderProcessor(this.Format((string)DepartmentOfTheInterior.Orders.RenameStarSystem), new PlayerController.OrderProcessor(this.RenameStarSystemProcessor));
				this.PlayerController.AddOrderProcessor(this.Format((string)DepartmentOfTheInterior.Orders.TransferPopulation), new PlayerController.OrderProcessor(this.PopulationTransferProcessor));
				this.PlayerController.AddOrderProcessor(this.Format((string)DepartmentOfTheInterior.Orders.Colonize), new PlayerController.OrderProcessor(this.PlanetColonizationProcessor));
				this.PlayerController.AddOrderProcessor(this.Format((string)DepartmentOfTheInterior.Orders.ColonizeWithShip), new PlayerController.OrderProcessor(this.PlanetColonizationWithShipProcessor));
				this.PlayerController.AddOrderProcessor(this.Format((string)DepartmentOfTheInterior.Orders.ChangeStarSystemAssignation), new PlayerController.OrderProcessor(this.ChangeStarSystemAssignationProcessor));
				this.PlayerController.AddOrderProcessor(this.Format((string)DepartmentOfTheInterior.Orders.SelectInteractiveEventOption), new PlayerController.OrderProcessor(this.SelectInteractiveEventOptionProcessor));
				this.PlayerController.AddOrderProcessor(this.Format((string)DepartmentOfTheInterior.Orders.SelectExplorationEventOption), new PlayerController.OrderProcessor(this.SelectExplorationEventOptionProcessor));
				this.PlayerController.AddOrderProcessor(this.Format((string)DepartmentOfTheInterior.Orders.RecycleStarSystem), new PlayerController.OrderProcessor(this.RecycleStarSystemProcessor));
				this.PlayerController.AddOrderProcessor(this.Format((string)DepartmentOfTheInterior.Orders.RazeStarSystem), new PlayerController.OrderProcessor(this.RazeStarSystemProcessor));

				this.Empire.DepartmentOfIndustry.AddConstructionEventHandler(typeof(ConstructibleElement_SystemImprovement), new DepartmentOfIndustry.ConstructionEventHandler(this.DepartmentOfIndustry_SystemImprovementConstructionEvent));
				this.Empire.DepartmentOfIndustry.AddConstructionEventHandler(typeof(ConstructibleElement_SystemImprovement_Evacuation), new DepartmentOfIndustry.ConstructionEventHandler(this.DepartmentOfIndustry_SystemImprovementEvacuationConstructionEvent));
				this.Empire.DepartmentOfIndustry.AddConstructionEventHandler(typeof(ConstructibleElement_PlanetInfrastructure), new DepartmentOfIndustry.ConstructionEventHandler(this.DepartmentOfIndustry_PlanetInfrastructureConstructionEvent));
				this.Empire.DepartmentOfIndustry.AddConstructionEventHandler(typeof(ConstructibleElement_PlanetColonization_Colonize), new DepartmentOfIndustry.ConstructionEventHandler(this.DepartmentOfIndustry_PlanetColonizationConstructionEvent));
				this.Empire.DepartmentOfIndustry.AddConstructionEventHandler(typeof(ConstructibleElement_PlanetColonization_MoonSurvey), new DepartmentOfIndustry.ConstructionEventHandler(this.DepartmentOfIndustry_PlanetColonizationConstructionEvent));
				this.Empire.DepartmentOfIndustry.AddConstructionEventHandler(typeof(ConstructibleElement_PlanetImprovement_TerraFormation), new DepartmentOfIndustry.ConstructionEventHandler(this.DepartmentOfIndustry_PlanetImprovementConstructionEvent));
				this.Empire.DepartmentOfIndustry.AddConstructionEventHandler(typeof(ConstructibleElement_PlanetImprovement_AnomalyReduction), new DepartmentOfIndustry.ConstructionEventHandler(this.DepartmentOfIndustry_PlanetImprovementConstructionEvent));
				this.Empire.DepartmentOfScience.AddResearchCompletedEventHandler(new DepartmentOfScience.ResearchCompletedEventHandler(this.DepartmentOfInterior_OnTechnologyComplete));
				// Computes the colonizable planets once at bind time.
				// DepartmentOfInterior_OnTechnologyComplete repeats it after every completed
				// research.
				this.RefreshPlanetColonizationBitField();

				this.Empire.Galaxy.InvasionEnded += new Galaxy.InvasionEndedEventHandler(this.Galaxy_InvasionEnded);
				this.Empire.Galaxy.BattleReportReceived += new Galaxy.EncounterResolvedEventHandler(this.Galaxy_BattleReportReceived);
				this.Empire.Galaxy.DiplomaticStatusChanged += new Galaxy.DiplomaticStatusChangeEventHandler(this.Galaxy_DiplomaticStatusChanged);
				this.Empire.Galaxy.InvasionStarted += new Galaxy.InvasionStartedEventHandler(this.Galaxy_InvasionStarted);
			}

			return true;
		}

		public void ComputeNewGrowth(StarSystem starSystem)
		{
			// Uses the system's current Population property; callers that have just changed
			// population without refreshing should use the overload that takes the value directly.
			this.ComputeNewGrowth(starSystem, starSystem.GetPropertyValue(SimulationObjectProperties.Population));
		}

		public void ComputeNewGrowth(StarSystem starSystem, float systemPopulation)
		{
			// Caches the growth needed to stay at the current population and to reach one more.
			// UpdateStarSystemPopulation compares CurrentGrowth with these two values. Example
			// with power 2, multiplier 10 and factor 1: population 3 gives 90 and 160.
			starSystem.NeededGrowthForPopulation = this.ComputeNeededGrowth(systemPopulation);
			starSystem.NeededGrowthForPopulationPlusOne = this.ComputeNeededGrowth(systemPopulation + 1f);
		}

		public override void RefreshGameSpeedAndDifficulty()
		{
			// The factor is recomputed first because the ComputeNewGrowth calls in the loop below
			// depend on it.
			this.ComputePopGrowthFactor();
			for (int index = 0; index < this.StarSystems.Count; index++)
			{
				StarSystem starSystem = this.starSystems[index];
				this.ComputeNewGrowth(starSystem);
			}

			this.RefreshLocustSteps();
			this.RefreshGoldenAgeRegistryValues();
			// The expansion system type reads its own static registry parameters; only one of the
			// two refreshes runs.
			if (DLC.ExpansionPack.Activated)
			{
				StarSystemXp1.RefreshParameterFromRegistry();
			}
			else
			{
				StarSystem.RefreshParameterFromRegistry();
			}
		}

		/// <summary>
		/// Lets the agency act at the beginning of a turn.
		/// </summary>
		/// <param name="pass">Pass index.</param>
		/// <returns>True if another pass is requested, false otherwise.</returns>
		public override bool BeginTurn(int pass)
		{
			// Pass 0 recounts colonies, applies the influence limiter, refreshes approval and
			// stores the influence value for each system. It then clears this turn's invasion
			// warnings and invasion count, and returns true to ask for pass 1. Pass 1 takes each
			// system's snapshot, checks the exploration achievement and returns false. Any other
			// pass index returns true.
			switch (pass)
			{
				case 0:
					this.ColonyCount = 0;
					foreach (StarSystem starSystem in this.starSystems)
					{
						this.ApplyStarSystemHighestInfluence(starSystem);
						// The refresh comes before the outputs are read, so the limiter descriptor
						// just applied is already counted in them.
						starSystem.RefreshProperties(true);
						this.Empire.DepartmentOfTheTreasury.RefreshStarSystemApproval(starSystem);
						float population = starSystem.GetPropertyValue(SimulationObjectProperties.Population);
						float food = starSystem.GetPropertyValue(SimulationObjectProperties.Food);
						float industry = starSystem.GetPropertyValue(SimulationObjectProperties.Industry);
						float money = starSystem.GetPropertyValue(SimulationObjectProperties.Money);
						float science = starSystem.GetPropertyValue(SimulationObjectProperties.Science);
						// Same formula as ComputeStarSystemsInfluence; the two must be changed
						// together to keep influence the same on both paths.
						float influence = (float)Math.Pow((double)(population * this.frontiersAttributePopulationWeight + (food + industry + money + science) * this.frontiersAttributeOutputWeight), (double)this.frontiersAttributePower);
						starSystem.SetPropertyBaseValue((string)SimulationObjectProperties.Influence, influence);
						// A second refresh so properties derived from the new Influence base value
						// are current.
						starSystem.RefreshProperties(true);
						if (starSystem.TurnBeforeColony <= 0)
						{
							this.ColonyCount++;
						}
					}

					// Clearing the list lets Galaxy_InvasionStarted send a new warning for the
					// same system this turn.
					this.invasionEventIgnoreList.Clear();
					this.NumberOfSuccessfulLandInvasionsThisTurn = 0;
					break;

				case 1:
					foreach (StarSystem starSystem in this.starSystems)
					{
						starSystem.TakeSnapshot(this.Empire);
					}

					this.AchievementExplorationSystemExplored();
					return false;
			}

			return true;
		}

		/// <summary>
		/// Lets the agency act at the end of a turn.
		/// </summary>
		/// <param name="pass">Pass index.</param>
		/// <returns>True if another pass is requested, false otherwise.</returns>
		public override bool EndTurn(int pass)
		{
			// All work happens in pass 3. The method returns true for passes 0 to 2 and false from
			// pass 3 on.
			Player localPlayer = _Services.GetService<ISessionService>().LocalPlayer;
			int populatedPlanetCount = 0;
			ISteamAchievementService steamAchievementService = _Services.GetService<ISteamAchievementService>();
			if (pass == 3)
			{
				for (int index = 0; index < this.StarSystems.Count; index++)
				{
					// Population growth runs before the military status and locust updates for
					// each system, so both use the population after growth.
					this.UpdateStarSystemPopulation(this.starSystems[index]);
					if (localPlayer.Empire == this.Empire)
					{
						foreach (Planet planet in this.starSystems[index].Planets)
						{
							float population = planet.GetPropertyValue(SimulationObjectProperties.Population);
							if (population >= 10f)
							{
								populatedPlanetCount++;
							}
						}
					}

					this.starSystems[index].UpdateStarSystemMilitaryStatus();
					this.UpdateStarSystemLocust(this.starSystems[index]);
				}
			}

			// populatedPlanetCount only grows in pass 3, so although this check runs on every
			// pass, it can only succeed in pass 3. Planets count when they have at least 10
			// population.
			if (localPlayer.Empire == this.Empire && localPlayer.Faction.Standard && localPlayer.Faction.AffinityMapping == "AffinityMappingHoratio" && populatedPlanetCount >= 10)
			{
				steamAchievementService.ActivateAchievement(SteamAchievementManager.AchievementNames.GAME_UNIQUE_HORATIO.ToString());
			}

			if (pass == 3)
			{
				for (int index = 0; index < this.StarSystems.Count; index++)
				{
					StarSystem starSystem = this.starSystems[index];
					// The thresholds are rebuilt here because UpdateStarSystemPopulation may have
					// changed the population since they were last computed.
					this.ComputeNewGrowth(starSystem, starSystem.GetPropertyValue(SimulationObjectProperties.Population));
					starSystem.EndTurnUpdate();
					if (localPlayer.Empire == this.Empire)
					{
						if (starSystem.GetPropertyValue(SimulationObjectProperties.FoodSurplusBeforeConversion) >= 1000f)
						{
							steamAchievementService.ActivateAchievement(SteamAchievementManager.AchievementNames.SYSTEM_PROD_1000_FOOD.ToString());
						}

						if (starSystem.GetPropertyValue(SimulationObjectProperties.Science) >= 1000f)
						{
							steamAchievementService.ActivateAchievement(SteamAchievementManager.AchievementNames.SYSTEM_PROD_1000_SCIENCE.ToString());
						}

						if (starSystem.GetPropertyValue(SimulationObjectProperties.Production) >= 1000f)
						{
							steamAchievementService.ActivateAchievement(SteamAchievementManager.AchievementNames.SYSTEM_PROD_1000_INDUSTRY.ToString());
						}

						if (starSystem.GetPropertyValue(SimulationObjectProperties.Money) >= 1000f)
						{
							steamAchievementService.ActivateAchievement(SteamAchievementManager.AchievementNames.SYSTEM_PROD_1000_DUST.ToString());
						}
					}
				}

				// Trait effects count down after the population and achievement work, so an effect
				// still applies in this turn's growth.
				this.UpdateActiveFactionTraitEffects();
				for (int index = 0; index < this.StarSystems.Count; index++)
				{
					StarSystem starSystem = this.StarSystems[index];
					// GoldenAgeRemainingTurns of -1 means no golden age. A positive count drops by
					// one each turn; at 0 the multiplier and the "GoldenAge" descriptor are
					// removed and the value goes to -1. Example: 2 becomes 1, then 0 (ending that
					// same turn), then -1. A new golden age may only start from a negative value.
					if (starSystem.GoldenAgeRemainingTurns > 0)
					{
						starSystem.GoldenAgeRemainingTurns--;
					}

					if (starSystem.GoldenAgeRemainingTurns == 0)
					{
						starSystem.SetPropertyBaseValue("GoldenAgeFidsMultiplier", 0f);
						starSystem.RemoveDescriptorsByName((StaticString)"GoldenAge");
						starSystem.RefreshProperties(false);
						starSystem.GoldenAgeRemainingTurns = -1;
					}
				}
			}

			return pass < 3;
		}

		public void HomeColonization(Planet planet, int initialPopulation, string planetType)
		{
			// Colonizing first binds a neutral system to the empire, so
			// StarSystem.HomeColonization runs on a system this empire already owns.
			this.ColonizePlanetAndStarSystemAuto(planet, initialPopulation, false);
			Diagnostics.Assert(planet.StarSystem != null);
			planet.StarSystem.HomeColonization();
		}


		/// <summary>
		/// Unbind the <see cref="DepartmentOfTheInterior"/>.
		/// </summary>
		public override void Unbind()
		{
			// Mirrors Bind. A new delegate over the same method and target compares equal to the
			// one registered earlier, so these fresh instances remove the original subscriptions.
			// Nothing is removed when there is no PlayerController.
			if (this.PlayerController != null)
			{
				this.PlayerController.RemoveOrderProcessor(this.Format((string)DepartmentOfTheInterior.Orders.RenameStarSystem), new PlayerController.OrderProcessor(this.RenameStarSystemProcessor));
				this.PlayerController.RemoveOrderProcessor(this.Format((string)DepartmentOfTheInterior.Orders.TransferPopulation), new PlayerController.OrderProcessor(this.PopulationTransferProcessor));
				this.PlayerController.RemoveOrderProcessor(this.Format((string)DepartmentOfTheInterior.Orders.Colonize), new PlayerController.OrderProcessor(this.PlanetColonizationProcessor));
				this.PlayerController.RemoveOrderProcessor(this.Format((string)DepartmentOfTheInterior.Orders.ColonizeWithShip), new PlayerController.OrderProcessor(this.PlanetColonizationWithShipProcessor));
				this.PlayerController.RemoveOrderProcessor(this.Format((string)DepartmentOfTheInterior.Orders.ChangeStarSystemAssignation), new PlayerController.OrderProcessor(this.ChangeStarSystemAssignationProcessor));
				this.PlayerController.RemoveOrderProcessor(this.Format((string)DepartmentOfTheInterior.Orders.SelectInteractiveEventOption), new PlayerController.OrderProcessor(this.SelectInteractiveEventOptionProcessor));
				this.PlayerController.RemoveOrderProcessor(this.Format((string)DepartmentOfTheInterior.Orders.SelectExplorationEventOption), new PlayerController.OrderProcessor(this.SelectExplorationEventOptionProcessor));
				this.PlayerController.RemoveOrderProcessor(this.Format((string)DepartmentOfTheInterior.Orders.RecycleStarSystem), new PlayerController.OrderProcessor(this.RecycleStarSystemProcessor));
				this.PlayerController.RemoveOrderProcessor(this.Format((string)DepartmentOfTheInterior.Orders.RazeStarSystem), new PlayerController.OrderProcessor(this.RazeStarSystemProcessor));

				this.Empire.DepartmentOfScience.RemoveResearchCompletedEventHandler(new DepartmentOfScience.ResearchCompletedEventHandler(this.DepartmentOfInterior_OnTechnologyComplete));
				this.Empire.DepartmentOfIndustry.RemoveConstructionEventHandler(typeof(ConstructibleElement_SystemImprovement), new DepartmentOfIndustry.ConstructionEventHandler(this.DepartmentOfIndustry_SystemImprovementConstructionEvent));
				this.Empire.DepartmentOfIndustry.RemoveConstructionEventHandler(typeof(ConstructibleElement_SystemImprovement_Evacuation), new DepartmentOfIndustry.ConstructionEventHandler(this.DepartmentOfIndustry_SystemImprovementEvacuationConstructionEvent));
				this.Empire.DepartmentOfIndustry.RemoveConstructionEventHandler(typeof(ConstructibleElement_PlanetInfrastructure), new DepartmentOfIndustry.ConstructionEventHandler(this.DepartmentOfIndustry_PlanetInfrastructureConstructionEvent));
				this.Empire.DepartmentOfIndustry.RemoveConstructionEventHandler(typeof(ConstructibleElement_PlanetColonization_Colonize), new DepartmentOfIndustry.ConstructionEventHandler(this.DepartmentOfIndustry_PlanetColonizationConstructionEvent));
				this.Empire.DepartmentOfIndustry.RemoveConstructionEventHandler(typeof(ConstructibleElement_PlanetColonization_MoonSurvey), new DepartmentOfIndustry.ConstructionEventHandler(this.DepartmentOfIndustry_PlanetColonizationConstructionEvent));
				this.Empire.DepartmentOfIndustry.RemoveConstructionEventHandler(typeof(ConstructibleElement_PlanetImprovement_TerraFormation), new DepartmentOfIndustry.ConstructionEventHandler(this.DepartmentOfIndustry_PlanetImprovementConstructionEvent));
				this.Empire.DepartmentOfIndustry.RemoveConstructionEventHandler(typeof(ConstructibleElement_PlanetImprovement_AnomalyReduction), new DepartmentOfIndustry.ConstructionEventHandler(this.DepartmentOfIndustry_PlanetImprovementConstructionEvent));

				this.Empire.Galaxy.InvasionEnded -= new Galaxy.InvasionEndedEventHandler(this.Galaxy_InvasionEnded);
				this.Empire.Galaxy.BattleReportReceived -= new Galaxy.EncounterResolvedEventHandler(this.Galaxy_BattleReportReceived);
				this.Empire.Galaxy.DiplomaticStatusChanged -= new Galaxy.DiplomaticStatusChangeEventHandler(this.Galaxy_DiplomaticStatusChanged);
				this.Empire.Galaxy.InvasionStarted -= new Galaxy.InvasionStartedEventHandler(this.Galaxy_InvasionStarted);
			}

			base.Unbind();
		}

		public void OnSystemVisited(StarSystem starSystem, Fleet fleet = null)
		{
			Diagnostics.Assert(this.Empire.Galaxy != null);
			// Read before this empire's visit bit is set below; otherwise a first visit by this
			// empire would already count as visited.
			bool alreadyVisitedByPlayer = this.IsSystemVisitedByPlayer(starSystem);
			starSystem.VisitBits.SetOn((BitField.Flag)this.Empire.Bit);
			// Exploring also makes the system and its warp and wormhole neighbours visible through
			// OnSystemExplored. It runs only if this empire has not explored the system yet.
			if (!starSystem.ExplorationBits.AllOn((BitField.Flag)this.Empire.Bit))
			{
				this.OnSystemExplored(starSystem);
			}

			if (this.SystemVisited != null)
			{
				this.SystemVisited(this, new DepartmentOfTheInterior.SystemVisitedEventArgs(starSystem));
			}

			// Exploration events run only when no empire other than pirates had visited before,
			// and never for a pirate empire.
			if (!alreadyVisitedByPlayer && this.Empire.EmpirePlayerType != global::Empire.PlayerType.Pirates)
			{
				AchievementManager.Instance.ComputeExplorationEvent(starSystem, this.Empire, fleet);
			}

			string wonderName = string.Empty;
			// Stops at the first planet with a natural or endless wonder descriptor; natural
			// wonders are checked first on each planet. The mail "systemIndex;wonderName" is sent
			// to this empire itself on every visit that finds a wonder.
			for (int index = 0; index < starSystem.Planets.Length; index++)
			{
				wonderName = (string)starSystem.Planets[index].SimulationObject.GetDescriptorNameFromType((StaticString)"PlanetNaturalWonder");
				if (!string.IsNullOrEmpty(wonderName))
				{
					break;
				}

				wonderName = (string)starSystem.Planets[index].SimulationObject.GetDescriptorNameFromType((StaticString)"PlanetEndlessWonder");
				if (!string.IsNullOrEmpty(wonderName))
				{
					break;
				}
			}

			if (this.PlayerController != null && !string.IsNullOrEmpty(wonderName))
			{
				string mailParameters = string.Format("{0};{1}", starSystem.Index, wonderName);
				Mail mail = new Mail(this.Empire.Index, this.Empire.Index, "Event.WonderDiscoveryEvent", mailParameters);
				this.PlayerController.Mailbox.Send(mail);
			}
		}

		public void OnSystemExplored(StarSystem starSystem)
		{
			Diagnostics.Assert(this.Empire.Galaxy != null);
			// Setting the exploration bit first means the achievement check at the end counts this
			// system.
			starSystem.ExplorationBits.SetOn((BitField.Flag)this.Empire.Bit);
			this.OnSystemVisible(starSystem);
			if (this.SystemExplored != null)
			{
				this.SystemExplored(this, new DepartmentOfTheInterior.SystemExploredEventArgs(starSystem));
			}

			this.AchievementExplorationSystemExplored();
		}

		public void OnSystemVisible(StarSystem starSystem)
		{
			Diagnostics.Assert(this.Empire.Galaxy != null);
			// Marks the system visible, then also each system at the other end of any warp or
			// wormhole attached to it. Each link has exactly two endpoints, [0] and [1].
			starSystem.VisibilityBits.SetOn((BitField.Flag)this.Empire.Bit);
			WarpLink[] warps = this.Empire.Galaxy.Warps;
			foreach (WarpLink warp in warps)
			{
				if (warp.StarSystems[0] == starSystem)
				{
					warp.StarSystems[1].VisibilityBits.SetOn((BitField.Flag)this.Empire.Bit);
				}
				else if (warp.StarSystems[1] == starSystem)
				{
					warp.StarSystems[0].VisibilityBits.SetOn((BitField.Flag)this.Empire.Bit);
				}
			}

			WormholeLink[] wormholes = this.Empire.Galaxy.Wormholes;
			foreach (WormholeLink wormhole in wormholes)
			{
				if (wormhole.StarSystems[0] == starSystem)
				{
					wormhole.StarSystems[1].VisibilityBits.SetOn((BitField.Flag)this.Empire.Bit);
				}
				else if (wormhole.StarSystems[1] == starSystem)
				{
					wormhole.StarSystems[0].VisibilityBits.SetOn((BitField.Flag)this.Empire.Bit);
				}
			}
		}

		/// <summary>
		/// Returns false and changes nothing when the system is already owned. Otherwise it takes
		/// ownership, links the system's simulation object under the empire, applies the owner
		/// descriptor and planet infrastructures, and updates the planet counts. It moves
		/// population above each colonized planet's cap to other planets in the system and sets the
		/// default AI assignation. silent is only passed to the system refresh.
		/// </summary>
		public bool BindStarSystem(StarSystem starSystem, Planet mainPlanet = null, bool silent = false)
		{
			Diagnostics.Assert(starSystem != null);
			if (!this.starSystems.Contains(starSystem))
			{
				this.starSystems.Add(starSystem);
				starSystem.Empire = this.Empire;
				starSystem.MainPlanet = mainPlanet;
				this.Empire.SimulationObject.AddObject(starSystem.SimulationObject);
				starSystem.UpdateStarSystemMilitaryStatus();
				starSystem.UpdateOrbitingShipsCount();
				// Locust status is applied to planets that are already colonized when the system
				// is acquired.
				if (this.HasLocustAbility())
				{
					this.ActivateLocustOnStarSystem(starSystem);
				}

				IDatatable<SimulationObjectDescriptor> descriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
				SimulationObjectDescriptor ownerDescriptor = null;
				SimulationObjectDescriptor affinityDescriptor = this.Empire.SimulationObject.GetDescriptorFromType((StaticString)"Affinity");
				string affinityName = "Default";
				if (affinityDescriptor != null)
				{
					affinityName = (string)affinityDescriptor.Name;
				}

				// Example: affinity "AffinitySwarm" gives "StarSystemOwnerAffinitySwarm". With no
				// affinity, or no descriptor under that name, "StarSystemOwnerDefault" is tried.
				// If that is missing too, no owner descriptor is swapped.
				string ownerDescriptorName = "StarSystemOwner" + affinityName;
				if (!descriptorDatatable.TryGetValue(ownerDescriptorName, out ownerDescriptor))
				{
					ownerDescriptorName = "StarSystemOwnerDefault";
					descriptorDatatable.TryGetValue(ownerDescriptorName, out ownerDescriptor);
				}

				if (ownerDescriptor != null)
				{
					starSystem.SwapDescriptor(ownerDescriptor, false);
				}

				starSystem.SetPropertyBaseValue((string)SimulationObjectProperties.StackedOverProduction, 0f);
				starSystem.RefreshProperties(silent);

				// First pass: clamp each colonized planet to its maximum and collect the excess.
				// Example: planet A at 7 with a maximum of 5 gives a surplus of 2.
				float populationSurplus = 0f;
				// Planets of every kind are counted, colonized or not, and UnbindStarSystem
				// subtracts the same total.
				this.overallPlanetCount += starSystem.Planets.Length;
				for (int index = 0; index < starSystem.Planets.Length; index++)
				{
					StaticString planetType = starSystem.Planets[index].SimulationObject.GetDescriptorNameFromType((StaticString)"PlanetType");
					if (this.planetCountPerType.ContainsKey(planetType))
					{
						this.planetCountPerType[planetType]++;
					}
					else
					{
						this.planetCountPerType.Add(planetType, 1);
					}

					if (starSystem.Planets[index].IsColonized)
					{
						float population = starSystem.Planets[index].GetPropertyValue(SimulationObjectProperties.Population);
						float maxPopulation = starSystem.Planets[index].GetPropertyValue(SimulationObjectProperties.MaxPopulation);
						if (population > maxPopulation)
						{
							populationSurplus += population - maxPopulation;
							starSystem.Planets[index].SetPropertyBaseValue((string)SimulationObjectProperties.Population, maxPopulation);
						}

						ConstructibleElement_PlanetInfrastructure infrastructure = this.Empire.DepartmentOfIndustry.GetAvailablePlanetInfrastructure(starSystem.Planets[index].ExploitationType);
						if (infrastructure != null)
						{
							this.SwapDescriptors(starSystem.Planets[index], infrastructure.Descriptors);
							starSystem.Planets[index].RefreshProperties(false);
						}
					}
				}

				// Second pass, in planet index order: planets below their maximum take surplus
				// until it runs out. Continuing the example: planet B at 2 with a maximum of 4
				// takes both and reaches 4. If B's maximum were 3, it would reach 3 and the last 1
				// would be dropped.
				if (populationSurplus > 0f)
				{
					for (int index = 0; index < starSystem.Planets.Length; index++)
					{
						if (starSystem.Planets[index].IsColonized)
						{
							float population = starSystem.Planets[index].GetPropertyValue(SimulationObjectProperties.Population);
							float maxPopulation = starSystem.Planets[index].GetPropertyValue(SimulationObjectProperties.MaxPopulation);
							if (population < maxPopulation)
							{
								if (population + populationSurplus > maxPopulation)
								{
									populationSurplus -= maxPopulation - population;
									population = maxPopulation;
								}
								else
								{
									population += populationSurplus;
									populationSurplus = 0f;
								}

								starSystem.Planets[index].SetPropertyBaseValue((string)SimulationObjectProperties.Population, population);
							}

							if (populationSurplus <= 0f)
							{
								break;
							}
						}
					}
				}

				// Overwrites any assignation the system had, including under a previous owner.
				starSystem.CurrentStarSystemAssignation = this.aiStarSystemAssignationDefault;
				return true;
			}

			return false;
		}

		public bool UnbindStarSystem(StarSystem starSystem)
		{
			Diagnostics.Assert(starSystem != null);
			// Returns false and changes nothing for a system this empire does not own.
			if (this.starSystems.Contains(starSystem))
			{
				this.Empire.DepartmentOfDefense.RemoveHangar(starSystem.Index);
				if (starSystem.Hero != null)
				{
					starSystem.Hero.Unassign();
				}

				// The "StarSystemOwner" descriptor is looked up and removed on the empire's
				// simulation object, not on the system.
				SimulationObjectDescriptor ownerDescriptor = this.Empire.SimulationObject.GetDescriptorFromType((StaticString)"StarSystemOwner");
				if (ownerDescriptor != null)
				{
					this.Empire.RemoveDescriptor(ownerDescriptor);
				}

				starSystem.UpdateStarSystemMilitaryStatus();
				this.DeactivateLocustOnStarSystem(starSystem);
				if (starSystem.IsEvacuating)
				{
					// Evacuation constructions are cancelled before ownership is cleared, while
					// the system still belongs to this empire.
					this.Empire.DepartmentOfIndustry.CancelEvacuationConstructions(starSystem);
				}

				starSystem.Empire = null;
				this.Empire.SimulationObject.RemoveObject(starSystem.SimulationObject);
				// Subtracts the same all-planets total that BindStarSystem added. A type whose
				// count reaches zero is removed, so PlanetCountPerType lists only types currently
				// held.
				this.overallPlanetCount -= starSystem.Planets.Length;
				for (int index = 0; index < starSystem.Planets.Length; index++)
				{
					StaticString planetType = starSystem.Planets[index].SimulationObject.GetDescriptorNameFromType((StaticString)"PlanetType");
					if (this.planetCountPerType.ContainsKey(planetType))
					{
						this.planetCountPerType[planetType]--;
						if (this.planetCountPerType[planetType] == 0)
						{
							this.planetCountPerType.Remove(planetType);
						}
					}
				}

				this.starSystems.Remove(starSystem);
				return true;
			}

			return false;
		}

		/// <summary>
		/// Infrastructure descriptors are swapped onto the planet and only the planet is refreshed;
		/// callers refresh the system themselves if they need system totals.
		/// </summary>
		public void ApplyPlanetInfrastructure(Planet planet, ConstructibleElement_PlanetInfrastructure infrastructure)
		{
			this.SwapDescriptors(planet, infrastructure.Descriptors);
			planet.RefreshProperties(false);
		}

		public void CheckStarSystemSimulation(StarSystem starSystem)
		{
			// First clamps every planet, colonized or not, to its maximum and collects the excess.
			float populationSurplus = 0f;
			for (int index = 0; index < starSystem.Planets.Length; index++)
			{
				float population = starSystem.Planets[index].GetPropertyValue(SimulationObjectProperties.Population);
				float maxPopulation = starSystem.Planets[index].GetPropertyValue(SimulationObjectProperties.MaxPopulation);
				if (population > maxPopulation)
				{
					populationSurplus += population - maxPopulation;
					starSystem.Planets[index].SetPropertyBaseValue((string)SimulationObjectProperties.Population, maxPopulation);
				}
			}

			if (populationSurplus > 0f)
			{
				float systemPopulation = starSystem.GetPropertyValue(SimulationObjectProperties.Population);
				float maxSystemPopulation = starSystem.GetPropertyValue(SimulationObjectProperties.MaxSystemPopulation);
				// Then adds the surplus back one unit per pass through HandlePopulation, which
				// places it on colonized planets under their maximum without founding new ones. A
				// fractional surplus rounds up: 2.5 gives three passes, because 2.5, 1.5 and 0.5
				// are all above zero.
				while (systemPopulation <= maxSystemPopulation && populationSurplus > 0f)
				{
					systemPopulation++;
					populationSurplus--;
					this.HandlePopulation(starSystem, 1f);
				}
			}
		}

		public void OnStarSystemsCollectionChanged(StarSystem starSystem, CollectionChangeAction action)
		{
			// Local listeners are notified first, then the galaxy is told about the owner change.
			if (this.StarSystemsCollectionChanged != null)
			{
				this.StarSystemsCollectionChanged(this, new CollectionChangeEventArgs(action, starSystem));
			}

			this.Empire.Galaxy.OnStarSystemsOwnerChanged(this.Empire, starSystem, action);
		}

		/// <summary>
		/// Relies on the ascending key order of locustSteps. Example with thresholds 0, 10 and 25:
		/// 12 points gives 25, and 30 points gives -1 because no higher step exists.
		/// </summary>
		public float GetLocustNextStepValue(float currentLocustPoints)
		{
			foreach (KeyValuePair<int, SimulationObjectDescriptor> step in this.locustSteps)
			{
				if (step.Key > currentLocustPoints)
				{
					return step.Key;
				}
			}

			return -1f;
		}

		/// <summary>
		/// Test if the empire can use locust on <see cref="StarSystem"/>
		/// </summary>
		public bool HasLocustAbility()
		{
			// Compares the name of the empire's "Affinity" descriptor with "AffinitySwarm"; only
			// that affinity gets locust behavior.
			return this.Empire.SimulationObject.GetDescriptorNameFromType((StaticString)"Affinity").Equals((object)"AffinitySwarm");
		}


		public void AddPopulationOnStarSystem(StarSystem starSystem, int population, bool colonizeNewPlanet = false)
		{
			// A zero or negative amount does nothing.
			if (population > 0)
			{
				List<Planet> colonizablePlanets = new List<Planet>();
				List<Planet> accommodatingPlanets = new List<Planet>();
				string failureReasons;
				bool newPlanetColonized = false;
				for (int index = 0; index < starSystem.Planets.Length; index++)
				{
					Planet planet = starSystem.Planets[index];
					if (planet.IsColonized)
					{
						// Population and maximum are rounded before comparing, so a planet at 4.6
						// of 5 counts as full (5 of 5) and receives nothing.
						int planetPopulation = UnityEngine.Mathf.RoundToInt(planet.GetPropertyValue(SimulationObjectProperties.Population));
						int planetMaxPopulation = UnityEngine.Mathf.RoundToInt(planet.GetPropertyValue(SimulationObjectProperties.MaxPopulation));
						if (planetPopulation < planetMaxPopulation)
						{
							accommodatingPlanets.Add(planet);
						}
					}
					else if (colonizeNewPlanet && planet.IsPlanetColonizable(this.Empire, out failureReasons, false))
					{
						colonizablePlanets.Add(planet);
					}
				}

				// The ranking always uses a count of 1 in its food test, whatever the amount being
				// placed.
				this.ComputeBestPlanetsToAccommodatePopulation(starSystem, ref accommodatingPlanets, 1);
				for (int index = 0; index < accommodatingPlanets.Count; index++)
				{
					// AddPopulation returns what did not fit, and the next planet in the ranked
					// order receives that remainder.
					population = accommodatingPlanets[index].AddPopulation(population);
					if (population <= 0)
					{
						break;
					}
				}

				if (colonizeNewPlanet && population > 0)
				{
					// New planets are founded only if colonizeNewPlanet was requested and
					// population is still left over; they are ranked by approval, then raw output.
					this.ComputeBestPlanetsToColonize(starSystem, ref colonizablePlanets);
					for (int index = 0; index < colonizablePlanets.Count; index++)
					{
						Planet planet = colonizablePlanets[index];
						population = planet.Colonize(population);
						if (this.HasLocustAbility())
						{
							this.ActivateLocustOnPlanet(planet);
						}

						// Each new colony gets the same follow-up as a direct colonization: locust
						// status, resource exploitation and achievement checks.
						this.Empire.DepartmentOfCommerce.ExploitResources(planet);
						this.AchievementsColonizingPlanet(planet);
						this.CheckColonizationForSteamAchievement(planet);
						if (population <= 0)
						{
							break;
						}
					}

					// newPlanetColonized becomes true whenever there were candidates, even if the
					// loop above stopped after the first planet.
					if (colonizablePlanets.Count > 0)
					{
						newPlanetColonized = true;
					}
				}

				starSystem.RefreshProperties(false);
				float systemPopulation = starSystem.GetPropertyValue(SimulationObjectProperties.Population);
				float neededGrowth = this.ComputeNeededGrowth(systemPopulation);
				// Raising CurrentGrowth to at least the threshold of the new population keeps
				// UpdateStarSystemPopulation from taking the population straight back. Example:
				// growth 40 with a new threshold of 90 becomes 90.
				starSystem.CurrentGrowth = UnityEngine.Mathf.Max(starSystem.CurrentGrowth, neededGrowth);
				this.ComputeNewGrowth(starSystem, systemPopulation);
				if (newPlanetColonized)
				{
					this.Empire.DepartmentOfTheTreasury.RefreshStarSystemApproval(starSystem);
				}
			}
		}

		/// <returns>Number of population remaining after removing, or 0 if everything was ok.</returns>
		public int RemovePopulationFromStarSystem(StarSystem starSystem, int populationToRemove)
		{
			// Candidates are colonized planets with more than 1 population; planets at 1 or less
			// are not considered. The candidates are ranked so the planet with the least food per
			// population loses first. The return value is whatever could not be removed.
			if (populationToRemove > 0)
			{
				List<Planet> availablePlanets = new List<Planet>();
				for (int index = 0; index < starSystem.Planets.Length; index++)
				{
					if (!starSystem.Planets[index].IsColonized)
					{
						continue;
					}

					float population = starSystem.Planets[index].GetPropertyValue(SimulationObjectProperties.Population);
					if (population <= 1f)
					{
						continue;
					}

					availablePlanets.Add(starSystem.Planets[index]);
				}

				this.ComputeBestPlanetsToLoosePopulation(starSystem, ref availablePlanets, populationToRemove);
				for (int index = 0; index < availablePlanets.Count; index++)
				{
					populationToRemove = availablePlanets[index].RemovePopulation(populationToRemove);
					// AddPopulation's counterpart: RemovePopulation returns what is still left to
					// remove, and the loop stops once that reaches 0.
					if (populationToRemove == 0)
					{
						break;
					}
				}

				starSystem.RefreshProperties(false);
				// Keeps growth the same distance above the threshold. Example: growth 100 above a
				// threshold of 90 gives 10; after the loss the new threshold is 40, so growth
				// becomes 50.
				float growthAboveNeeded = starSystem.CurrentGrowth - starSystem.NeededGrowthForPopulation;
				this.Empire.DepartmentOfTheInterior.ComputeNewGrowth(starSystem);
				starSystem.CurrentGrowth = starSystem.NeededGrowthForPopulation + growthAboveNeeded;
			}

			return populationToRemove;
		}

		public void StartStarSystemEvacuation(StarSystem starSystem)
		{
			// The null argument means no ship is attached when the evacuation starts.
			starSystem.StartEvacuation(null);
		}

		public void StopStarSystemEvacuation(StarSystem starSystem)
		{
			starSystem.StopEvacuation();
		}

		public void PerformStarSystemEvacuation(StarSystem starSystem)
		{
			// If the "EvacuationShipResistanceDesign" design exists, this builds the ship, scales
			// its maximum health by the system's ShipInitialHPBonus, adds experience, puts it in
			// the system hangar and links it into the simulation. It then takes up to the design's
			// colonization module count in population, leaving at least 1 on every planet.
			// PerformEvacuation runs either way, with a null ship when the design is missing.
			IDatatable<ShipDesign> shipDesignDatatable = _Datatables.GetDatatable<IDatatable<ShipDesign>>();
			Diagnostics.Assert(shipDesignDatatable != null);
			ShipDesign shipDesign = null;
			Ship ship = null;
			if (shipDesignDatatable.TryGetValue("EvacuationShipResistanceDesign", out shipDesign))
			{
				ship = this.Empire.DepartmentOfDefense.CreateShip(shipDesign);
				float maxHealth = ship.SimulationObject.GetPropertyBaseValue(SimulationObjectProperties.MaxHealth, 0f);
				maxHealth *= starSystem.GetPropertyValue(SimulationObjectProperties.ShipInitialHPBonus);
				ship.SimulationObject.SetPropertyBaseValue((string)SimulationObjectProperties.MaxHealth, maxHealth);
				this.Empire.DepartmentOfDefense.ShipUpdateExperience(ship, starSystem.GetPropertyValue(SimulationObjectProperties.ShipInitialXP));
				this.Empire.DepartmentOfDefense.AddShipInStarSystemHangar(starSystem, ship);
				this.Empire.SimulationObject.AddObject(ship.SimulationObject);
				ship.RefreshLocalProperties(true);
				// Health is reset after the simulation refresh so the ship starts at the scaled
				// maximum health.
				ship.ResetHealth();

				float populationToEvacuate = shipDesign.GetColonizationModuleCount();
				float evacuatedPopulation = 0f;
				// Each pass takes min(population - 1, what is still needed) from every planet
				// above 1. Example: 4 needed, planets at 3 and 2: the first pass takes 2 and 1 (3
				// total); the second pass takes nothing and stops.
				while (populationToEvacuate > evacuatedPopulation)
				{
					float evacuatedBeforePass = evacuatedPopulation;
					for (int index = 0; index < starSystem.Planets.Length; index++)
					{
						float population = starSystem.Planets[index].GetPropertyValue(SimulationObjectProperties.Population);
						if (population > 1f)
						{
							float takenPopulation = UnityEngine.Mathf.Min(population - 1f, populationToEvacuate - evacuatedPopulation);
							population -= takenPopulation;
							starSystem.Planets[index].SetPropertyBaseValue((string)SimulationObjectProperties.Population, population);
							starSystem.RefreshProperties(false);
							evacuatedPopulation += takenPopulation;
						}
					}

					// Stops once a pass evacuates nothing; without this check the loop would never
					// end once every planet is down to 1 population.
					if (evacuatedPopulation <= evacuatedBeforePass)
					{
						break;
					}
				}
			}

			starSystem.PerformEvacuation(ship);
		}

		#endregion

		#region Object
		protected override void Dispose(bool disposing)
		{
			// References are cleared once; base.Dispose runs on every call.
			if (!this.Disposed)
			{
				this.achievementDatatable = null;
				this.activeFactionTraitEffects = null;
				this.colonyExpansionLimiterNeutral = null;
				this.colonyExpansionLimiterUnderAlly = null;
				this.colonyExpansionLimiterUnderEnnemy = null;
				this.colonyExpansionLimiterUnderMe = null;
				this.gameService = null;
				this.locustSteps = null;
				this.simulationDatatable = null;
				this.starSystems = null;
			}

			base.Dispose(disposing);
		}
		#endregion

		#region Private

		/// <summary>
		/// Check if the player already visit the system.
		/// </summary>
		/// <param name="starSystem">The starsystem to check.</param>
		/// <returns>
		/// Returns true if no other empire than pirates have visited the system, false otherwise.
		/// </returns>
		private bool IsSystemVisitedByPlayer(StarSystem starSystem)
		{
			// Returns true when the visit bits are neither empty nor exactly the pirate empire's
			// bit. Example: pirates alone gives false; pirates plus one other empire gives true.
			// The || stops early on empty bits, so pirates.Bit is read only when some bit is set,
			// and then a pirate empire must exist in the galaxy.
			Empire pirates = null;
			for (int index = 0; index < this.Empire.Galaxy.Empires.Length; index++)
			{
				Empire empire = this.Empire.Galaxy.Empires[index];
				if (empire.EmpirePlayerType == global::Empire.PlayerType.Pirates)
				{
					pirates = empire;
					break;
				}
			}

			return !(starSystem.VisitBits.IsEqual((BitField.Flag)0) || starSystem.VisitBits.IsEqual((BitField.Flag)pirates.Bit));
		}

		/// <summary>
		/// Refreshes the colonization achievements. Two planet classes come from a "a;b" value, and
		/// a single class comes from a second value. The last check compares the share of galaxy
		/// systems owned with a threshold. Example: a threshold of "0.25" is met with 10 of 40
		/// systems owned.
		/// </summary>
		private void AchievementsColonizingPlanet(Planet planet)
		{
			Diagnostics.Assert(AchievementManager.Instance != null);
			AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_NarrativeEvent.FirstColonization, this.Empire, null);
			AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_Tutorial.TutorialEmpireExpansion, null, null);
			float planetClass = planet.SimulationObject.GetPropertyValue((StaticString)"PlanetClass", 0f);

			AchievementDatatableElement_NarrativeEvent narrativeEvent = ((IDatatable<AchievementDatatableElement>)this.achievementDatatable).GetValue((string)AchievementDatatableElement_NarrativeEvent.FirstColonizingPlanetClass3or4) as AchievementDatatableElement_NarrativeEvent;
			Diagnostics.Assert(narrativeEvent != null, "The event FirstColonizingPlanetClass3or4 was not found in the achievement datatable.");
			// The value must hold exactly two ';'-separated numbers; float.Parse throws on
			// anything else.
			string[] planetClasses = narrativeEvent.Value.Split(';');
			Diagnostics.Assert(planetClasses.Length == 2);
			if (planetClass == float.Parse(planetClasses[0]) || planetClass == float.Parse(planetClasses[1]))
			{
				AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_NarrativeEvent.FirstColonizingPlanetClass3or4, this.Empire, null);
			}

			narrativeEvent = ((IDatatable<AchievementDatatableElement>)this.achievementDatatable).GetValue((string)AchievementDatatableElement_NarrativeEvent.FirstColonizingPlanetClass5) as AchievementDatatableElement_NarrativeEvent;
			Diagnostics.Assert(narrativeEvent != null, "The event FirstColonizingPlanetClass5 was not found in the achievement datatable.");
			if (planetClass == float.Parse(narrativeEvent.Value))
			{
				AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_NarrativeEvent.FirstColonizingPlanetClass5, this.Empire, null);
			}

			narrativeEvent = ((IDatatable<AchievementDatatableElement>)this.achievementDatatable).GetValue((string)AchievementDatatableElement_NarrativeEvent.PossessingXPercentGalaxyStar) as AchievementDatatableElement_NarrativeEvent;
			Diagnostics.Assert(narrativeEvent != null, "The event PossessingXPercentGalaxyStar was not found in the achievement datatable.");
			Diagnostics.Assert(!string.IsNullOrEmpty(narrativeEvent.Value));
			// Counts systems owned by this empire only, unlike the explored ratio, which includes
			// allies.
			float ownedRatio = (float)this.starSystems.Count / (float)this.Empire.Galaxy.StarSystems.Length;
			if (ownedRatio >= float.Parse(narrativeEvent.Value))
			{
				AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_NarrativeEvent.PossessingXPercentGalaxyStar, this.Empire, null);
			}
		}

		private void AchievementExplorationSystemExplored()
		{
			AchievementDatatableElement_NarrativeEvent narrativeEvent = ((IDatatable<AchievementDatatableElement>)this.achievementDatatable).GetValue((string)AchievementDatatableElement_NarrativeEvent.KnowingXPercentGalaxyStar) as AchievementDatatableElement_NarrativeEvent;
			Diagnostics.Assert(narrativeEvent != null, "The event TechnoUnlockedWormhole was not found in the achievement datatable.");
			Diagnostics.Assert(!string.IsNullOrEmpty(narrativeEvent.Value));
			// SystemExploredPourcentage includes allies' exploration, which is why
			// Galaxy_DiplomaticStatusChanged calls this again when an alliance forms.
			if (this.SystemExploredPourcentage >= float.Parse(narrativeEvent.Value))
			{
				Diagnostics.Assert(AchievementManager.Instance != null);
				AchievementManager.Instance.RefreshAchievement(AchievementDatatableElement_NarrativeEvent.KnowingXPercentGalaxyStar, this.Empire, null);
			}
		}

		/// <summary>
		/// Names that are not in the simulation datatable are skipped without error.
		/// </summary>
		private void AddDescriptors(SimulationObjectWrapper simulationObjectWrapper, string[] simulationObjectDescriptorNames)
		{
			SimulationObjectDescriptor descriptor;
			for (int index = 0; index < simulationObjectDescriptorNames.Length; index++)
			{
				if (this.simulationDatatable.TryGetValue(simulationObjectDescriptorNames[index], out descriptor))
				{
					simulationObjectWrapper.AddDescriptor(descriptor);
				}
			}
		}

		/// <summary>
		/// Picks one limiter per call. It uses UnderMe when this empire has the highest influence
		/// and UnderAlly when that empire's bit is in this empire's alliance bits. Any other empire
		/// gives UnderEnnemy, and no empire with the highest influence gives Neutral.
		/// </summary>
		private void ApplyStarSystemHighestInfluence(StarSystem starSystem)
		{
			if (starSystem.HighestInfluentEmpire == this.Empire)
			{
				starSystem.SwapDescriptor(this.colonyExpansionLimiterUnderMe, false);
			}
			else if (starSystem.HighestInfluentEmpire != null)
			{
				if (this.Empire.AllianceBits.AnyOn((BitField.Flag)starSystem.HighestInfluentEmpire.Bit))
				{
					starSystem.SwapDescriptor(this.colonyExpansionLimiterUnderAlly, false);
				}
				else
				{
					starSystem.SwapDescriptor(this.colonyExpansionLimiterUnderEnnemy, false);
				}
			}
			else
			{
				starSystem.SwapDescriptor(this.colonyExpansionLimiterNeutral, false);
			}
		}

		/// <summary>
		/// Repeats the per-system influence steps of BeginTurn pass 0 without the colony count; the
		/// two copies must stay in step.
		/// </summary>
		private void ComputeStarSystemsInfluence()
		{
			for (int index = 0; index < this.StarSystems.Count; index++)
			{
				StarSystem starSystem = this.StarSystems[index];
				this.ApplyStarSystemHighestInfluence(starSystem);
				starSystem.RefreshProperties(true);
				this.Empire.DepartmentOfTheTreasury.RefreshStarSystemApproval(starSystem);
				float population = starSystem.GetPropertyValue(SimulationObjectProperties.Population);
				float food = starSystem.GetPropertyValue(SimulationObjectProperties.Food);
				float industry = starSystem.GetPropertyValue(SimulationObjectProperties.Industry);
				float money = starSystem.GetPropertyValue(SimulationObjectProperties.Money);
				float science = starSystem.GetPropertyValue(SimulationObjectProperties.Science);
				float influence = (float)Math.Pow((double)(population * this.frontiersAttributePopulationWeight + (food + industry + money + science) * this.frontiersAttributeOutputWeight), (double)this.frontiersAttributePower);
				starSystem.SetPropertyBaseValue((string)SimulationObjectProperties.Influence, influence);
				starSystem.RefreshProperties(true);
			}
		}

		/// <summary>
		/// popGrowthFactor = 1 + speed factor + difficulty factor. Example: speed 0.5 and a human
		/// difficulty factor of -0.2 give 1.3. Empires that are neither Human nor AI keep a
		/// difficulty factor of 1.
		/// </summary>
		private void ComputePopGrowthFactor()
		{
			Registry registry = this.gameService.GameInfo.Registry;
			Diagnostics.Assert(registry != null);
			float gameSpeedFactor;
			if (!registry.TryGetValue<float>((StaticString)(DepartmentOfTheInterior.DepartmentOfInteriorRegistryPath + "PopGrowthGameSpeedFactor"), out gameSpeedFactor))
			{
				Diagnostics.LogError("PopGrowthGameSpeedFactor not found in Registry.xml");
			}

			float difficultyFactor = 1f;
			if (this.Empire.EmpirePlayerType == global::Empire.PlayerType.Human)
			{
				if (!registry.TryGetValue<float>((StaticString)(DepartmentOfTheInterior.DepartmentOfInteriorRegistryPath + "PopGrowthGameDifficultyHumanFactor"), out difficultyFactor))
				{
					Diagnostics.LogError("PopGrowthGameDifficultyHumanFactor not found in Registry.xml");
				}
			}
			else if (this.Empire.EmpirePlayerType == global::Empire.PlayerType.AI && !registry.TryGetValue<float>((StaticString)(DepartmentOfTheInterior.DepartmentOfInteriorRegistryPath + "PopGrowthGameDifficultyAIFactor"), out difficultyFactor))
			{
				Diagnostics.LogError("PopGrowthGameDifficultyAIFactor not found in Registry.xml");
			}

			// The factor scales every growth threshold through ComputeNeededGrowth, so
			// ComputeNewGrowth has to be run again after it changes.
			this.popGrowthFactor = 1f + gameSpeedFactor + difficultyFactor;
		}

		private void HandlePopulation(StarSystem starSystem, float result)
		{
			// Positive amounts are added without founding new planets. Zero and negative amounts
			// go to removal; 0.4 rounds to 0, and removing 0 does nothing.
			if (result > 0f)
			{
				int populationToAdd = UnityEngine.Mathf.RoundToInt(result);
				this.AddPopulationOnStarSystem(starSystem, populationToAdd, false);
			}
			else
			{
				int populationToRemove = UnityEngine.Mathf.RoundToInt(-result);
				this.RemovePopulationFromStarSystem(starSystem, populationToRemove);
			}
		}

		/// <summary>
		/// Runs the normal colonization, then starts a golden age only when all of these hold: the
		/// system was neutral, the planet is now colonized, the colonizer was an evacuation ship,
		/// it carried improvements, and population was positive. Multiplier = population × bonus
		/// per population. Turns = improvements × turns per improvement, capped. With the defaults,
		/// 3 population gives 0.09. Five improvements give 20 turns, while 12 improvements would
		/// give 48, capped to 40.
		/// </summary>
		private void ColonizePlanetAndStarSystemAuto(Planet planet, int initialPopulation, int starSystemImprovementscount, bool isFleetErrant)
		{
			// Ownership is recorded before colonizing, because colonizing a neutral system binds
			// it to this empire.
			bool wasNeutral = planet.StarSystem.Empire == null;
			this.ColonizePlanetAndStarSystemAuto(planet, initialPopulation, isFleetErrant);
			if (wasNeutral && planet.IsColonized && isFleetErrant && starSystemImprovementscount > 0 && initialPopulation > 0)
			{
				IDatatable<SimulationObjectDescriptor> descriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
				SimulationObjectDescriptor goldenAgeDescriptor = null;
				Diagnostics.Assert(descriptorDatatable != null);
				// The lookup runs inside the assert, and goldenAgeDescriptor is used below, so the
				// lookup call must stay in place.
				Diagnostics.Assert(descriptorDatatable.TryGetValue("GoldenAge", out goldenAgeDescriptor));
				Diagnostics.Assert(planet.StarSystem.GoldenAgeRemainingTurns < 0, "[DepartementOfTheInterior] ColonizePlanetAndStarSystemAuto: StarSystem already under GoldenAge.");
				float fidsMultiplier = initialPopulation * this.goldenAgeFidsBonusPerPop;
				int goldenAgeTurns = starSystemImprovementscount * this.goldenAgeTurnsPerImprovements;
				goldenAgeTurns = Math.Min(goldenAgeTurns, this.goldenAgeTurnsCap);
				planet.StarSystem.GoldenAgeRemainingTurns = goldenAgeTurns;
				planet.StarSystem.AddDescriptor(goldenAgeDescriptor);
				planet.StarSystem.SetPropertyBaseValue("GoldenAgeFidsMultiplier", fidsMultiplier);
				planet.StarSystem.RefreshProperties(false);
			}
		}

		/// <summary>
		/// Refuses a system owned by another empire. Of the colonizability failures, only
		/// "!technoRequirement" blocks; any other reason still lets colonization go ahead. An
		/// uncolonized planet is colonized, while a colonized one simply receives population.
		/// Population that does not fit spreads over the system. A neutral system is then bound to
		/// the empire.
		/// </summary>
		private void ColonizePlanetAndStarSystemAuto(Planet planet, int initialPopulation, bool transferPopulationSurplusOnNewPlanets = false)
		{
			Diagnostics.Assert(planet.StarSystem != null);
			if (planet.StarSystem.Empire != null && this.Empire != planet.StarSystem.Empire)
			{
				Diagnostics.LogWarning("[DepartementOfTheInterior] ColonizePlanetAndStarSystemAuto: cannot colonize the star system.", "The system is already owned by another empire (" + planet.StarSystem.Empire.Index + ").");
				return;
			}

			string failureReasons;
			if (!planet.IsPlanetColonizable(this.Empire, out failureReasons, false) && failureReasons.Contains("!technoRequirement"))
			{
				Diagnostics.LogError("[DepartementOfTheInterior] ColonizePlanetAndStarSystemAuto: planet not colonizable (" + failureReasons + ")");
				return;
			}

			int populationSurplus = 0;
			bool newlyColonized = false;
			if (!planet.IsColonized)
			{
				// Zero population comes from the Colonize construction event, where the system is
				// already owned. One population is moved from the first other colonized planet
				// that has more than 1.
				if (initialPopulation == 0)
				{
					Diagnostics.Assert(planet.StarSystem.Empire != null);
					Diagnostics.Assert(planet.StarSystem.Empire == this.Empire);
					StarSystem starSystem = planet.StarSystem;
					foreach (Planet otherPlanet in starSystem.Planets)
					{
						if (otherPlanet != planet && otherPlanet.IsColonized)
						{
							// The cast truncates, so a planet at 2.9 reads as 2 and still
							// qualifies, since 2 is more than 1.
							int otherPopulation = (int)otherPlanet.SimulationObject.GetPropertyValue(SimulationObjectProperties.Population, 0f);
							if (otherPopulation > 1)
							{
								initialPopulation = 1;
								populationSurplus = planet.Colonize(initialPopulation);
								otherPlanet.SetPropertyBaseValue((string)SimulationObjectProperties.Population, (float)(otherPopulation - initialPopulation));
								break;
							}
						}
					}
				}
				else
				{
					populationSurplus = planet.Colonize(initialPopulation);
				}

				newlyColonized = true;
			}
			else
			{
				populationSurplus = planet.AddPopulation(initialPopulation);
			}

			if (populationSurplus > 0)
			{
				// Population that did not fit on this planet goes to the rest of the system, which
				// already refreshes growth, so the else branch is needed only when no surplus was
				// left.
				this.AddPopulationOnStarSystem(planet.StarSystem, populationSurplus, transferPopulationSurplusOnNewPlanets);
			}
			else if (initialPopulation > 0)
			{
				planet.StarSystem.RefreshProperties(false);
				float systemPopulation = planet.StarSystem.GetPropertyValue(SimulationObjectProperties.Population);
				float neededGrowth = this.ComputeNeededGrowth(systemPopulation);
				// Same rule as in AddPopulationOnStarSystem: growth is raised to at least the new
				// threshold so the new population is not lost next turn.
				planet.StarSystem.CurrentGrowth = UnityEngine.Mathf.Max(planet.StarSystem.CurrentGrowth, neededGrowth);
				this.ComputeNewGrowth(planet.StarSystem, systemPopulation);
			}

			if (initialPopulation > 0)
			{
				if (newlyColonized)
				{
					this.Empire.DepartmentOfTheTreasury.RefreshStarSystemApproval(planet.StarSystem);
				}

				// A neutral system is bound through ColonizeStarSystem, and BindStarSystem applies
				// locust status to all its colonized planets there. For a system already owned,
				// only this planet gets locust status.
				if (planet.StarSystem.Empire == null)
				{
					this.ColonizeStarSystem(planet.StarSystem, planet);
				}
				else if (this.HasLocustAbility())
				{
					this.ActivateLocustOnPlanet(planet);
				}
			}
			else
			{
				Diagnostics.LogWarning("[Planet] Colonization aborted : Initial population must be positive");
			}

			if (planet.IsColonized)
			{
				this.Empire.DepartmentOfCommerce.ExploitResources(planet);
			}

			// Achievement checks run on every call, including refused colonizations with zero
			// population.
			this.AchievementsColonizingPlanet(planet);
			this.CheckColonizationForSteamAchievement(planet);
		}

		private void CheckColonizationForSteamAchievement(Planet planet)
		{
			Player localPlayer = _Services.GetService<ISessionService>().LocalPlayer;
			if (planet.StarSystem.Empire == localPlayer.Empire && planet.SimulationObject.Tags.Contains("PlanetAnomaly01"))
			{
				_Services.GetService<ISteamAchievementService>().ActivateAchievement(SteamAchievementManager.AchievementNames.SYSTEM_CAPTURE_GARDEN.ToString());
			}
		}

		/// <summary>
		/// Binds the system, marks it colonized and adds "StarSystemImprovementColonyBase" if it is
		/// missing, then applies the influence limiter. A system not yet visited is then visited,
		/// which also explores it and reveals its linked neighbours. Listeners are notified of the
		/// addition last. Binding an already-owned system skips all of this.
		/// </summary>
		private bool ColonizeStarSystem(StarSystem starSystem, Planet mainPlanet = null)
		{
			Diagnostics.Assert(starSystem != null);
			if (this.BindStarSystem(starSystem, mainPlanet, false))
			{
				starSystem.Colonize();
				if (!starSystem.ContainsImprovement((StaticString)"StarSystemImprovementColonyBase"))
				{
					ConstructibleElement colonyBase;
					IConstructibleElementDatatable constructibleElementDatatable = _Datatables.GetDatatable<IConstructibleElementDatatable>();
					if (!constructibleElementDatatable.TryGetValue("StarSystemImprovementColonyBase", out colonyBase))
					{
						Diagnostics.LogError("StarSystemImprovementColonyBase not found");
					}

					starSystem.AddImprovement(colonyBase);
					this.ApplyStarSystemHighestInfluence(starSystem);
					starSystem.RefreshProperties(false);
					starSystem.UpdateStarSystemMilitaryStatus();
				}

				this.Empire.RefreshProperties(false);
				if (!starSystem.VisitBits.AllOn((BitField.Flag)this.Empire.Bit))
				{
					this.OnSystemVisited(starSystem, null);
				}

				this.OnStarSystemsCollectionChanged(starSystem, CollectionChangeAction.Add);
			}

			return true;
		}

		private void DepartmentOfIndustry_PlanetColonizationConstructionEvent(object sender, DepartmentOfIndustry.ConstructionEventArgs args, DepartmentOfIndustry.ConstructionEventAction action)
		{
			// Parameters[1] must be the planet. A completed Colonize goes down the zero-population
			// path, which moves one population from another planet in the system. A MoonSurvey
			// explores only the first unexplored moon.
			if (action == DepartmentOfIndustry.ConstructionEventAction.Completed)
			{
				Diagnostics.Assert(args.Parameters.Length >= 2, "[DepartementOfTheInterior] DepartmentOfIndustry_PlanetColonizationConstructionEvent: invalid number of parameters.");
				Planet planet = args.Parameters[1] as Planet;
				Diagnostics.Assert(planet != null, "[DepartmentOfTheInterior] DepartmentOfIndustry_PlanetColonizationConstructionEvent: invalid parameter. The parameter [1] must be the planet.");
				Diagnostics.Assert(planet.StarSystem.Empire == this.Empire, "[DepartmentOfTheInterior] DepartmentOfIndustry_PlanetColonizationConstructionEvent: invalid empire ownership. The planet is not owned by this empire.");
				if (args.ConstructibleElement is ConstructibleElement_PlanetColonization_Colonize)
				{
					this.ColonizePlanetAndStarSystemAuto(planet, 0, false);
				}
				else if (args.ConstructibleElement is ConstructibleElement_PlanetColonization_MoonSurvey)
				{
					for (int index = 0; index < planet.Moons.Length; index++)
					{
						if (!planet.Moons[index].Explored)
						{
							planet.Moons[index].Explore();
							break;
						}
					}
				}

				planet.StarSystem.RefreshProperties(false);
			}
		}

		private void DepartmentOfIndustry_PlanetImprovementConstructionEvent(object sender, DepartmentOfIndustry.ConstructionEventArgs args, DepartmentOfIndustry.ConstructionEventAction action)
		{
			// Both improvement types swap their descriptors onto the planet. TerraFormation also
			// unlocks an achievement for the local player when the planet's new type matches the
			// home system's starting type. The population is then capped to the new maximum; the
			// excess is not moved to other planets.
			if (action == DepartmentOfIndustry.ConstructionEventAction.Completed)
			{
				Diagnostics.Assert(args.Parameters.Length >= 2, "[DepartementOfTheInterior] DepartmentOfIndustry_PlanetImprovementConstructionEvent: invalid number of parameters.");
				Planet planet = args.Parameters[1] as Planet;
				Diagnostics.Assert(planet != null, "[DepartmentOfTheInterior] DepartmentOfIndustry_PlanetImprovementConstructionEvent : invalid parameter. The parameter [1] must be the planet.");
				Diagnostics.Assert(planet.StarSystem.Empire == this.Empire, "[DepartmentOfTheInterior] DepartmentOfIndustry_PlanetImprovementConstructionEvent: invalid empire ownership. The planet is not owned by this empire.");
				if (args.ConstructibleElement is ConstructibleElement_PlanetImprovement_AnomalyReduction)
				{
					this.SwapDescriptors(planet, args.ConstructibleElement.Descriptors);
				}
				else if (args.ConstructibleElement is ConstructibleElement_PlanetImprovement_TerraFormation)
				{
					this.SwapDescriptors(planet, args.ConstructibleElement.Descriptors);
					Player localPlayer = _Services.GetService<ISessionService>().LocalPlayer;
					if (localPlayer != null && this.Empire == localPlayer.Empire)
					{
						SimulationObjectDescriptor planetTypeDescriptor = planet.SimulationObject.GetDescriptorFromType((StaticString)"PlanetType");
						if (planetTypeDescriptor != null && localPlayer.Empire.HomeSystemStartingPlanetType == planetTypeDescriptor.Name)
						{
							_Services.GetService<ISteamAchievementService>().ActivateAchievement(SteamAchievementManager.AchievementNames.NO_PLACE_LIKE_HOME.ToString());
						}
					}
				}

				planet.StarSystem.RefreshProperties(false);
				float population = planet.GetPropertyValue(SimulationObjectProperties.Population);
				float maxPopulation = planet.GetPropertyValue(SimulationObjectProperties.MaxPopulation);
				if (population > maxPopulation)
				{
					// The cap is written after the system refresh, so the system totals keep the
					// old population until the next refresh.
					planet.SimulationObject.SetPropertyBaseValue((string)SimulationObjectProperties.Population, maxPopulation);
				}
			}
		}

		private void DepartmentOfIndustry_PlanetInfrastructureConstructionEvent(object sender, DepartmentOfIndustry.ConstructionEventArgs args, DepartmentOfIndustry.ConstructionEventAction action)
		{
			if (action == DepartmentOfIndustry.ConstructionEventAction.Completed)
			{
				Diagnostics.Assert(args.Parameters.Length >= 2, "[DepartementOfTheInterior] DepartmentOfIndustry_PlanetInfrastructureConstructionEvent: invalid number of parameters.");
				Planet planet = args.Parameters[1] as Planet;
				Diagnostics.Assert(planet != null, "[DepartmentOfTheInterior] DepartmentOfIndustry_PlanetInfrastructureConstructionEvent: invalid parameter. The parameter [1] must be the planet.");
				Diagnostics.Assert(planet.StarSystem.Empire == this.Empire, "[DepartmentOfTheInterior] DepartmentOfIndustry_PlanetInfrastructureConstructionEvent: invalid empire ownership. The planet is not owned by this empire.");
				ConstructibleElement_PlanetInfrastructure infrastructure = args.ConstructibleElement as ConstructibleElement_PlanetInfrastructure;
				if (infrastructure != null)
				{
					// The exploitation type is set before the descriptors are swapped, and
					// BindStarSystem reads it to pick the infrastructure when a system is acquired
					// later.
					planet.ExploitationType = infrastructure.ExploitationType;
				}

				this.SwapDescriptors(planet, args.ConstructibleElement.Descriptors);
				planet.StarSystem.RefreshProperties(false);
			}
		}

		private void DepartmentOfIndustry_SystemImprovementConstructionEvent(object sender, DepartmentOfIndustry.ConstructionEventArgs args, DepartmentOfIndustry.ConstructionEventAction action)
		{
			if (action == DepartmentOfIndustry.ConstructionEventAction.Completed)
			{
				// Parameters[0] must be the star system, unlike the planet events, which read the
				// planet from Parameters[1].
				StarSystem starSystem = args.Parameters[0] as StarSystem;
				Diagnostics.Assert(starSystem != null, "[DepartmentOfTheInterior] DepartmentOfIndustry_SystemImprovementConstructionEvent: invalid Parameter. The parameter [0] must be the star system.");
				Diagnostics.Assert(starSystem.Empire == this.Empire, "[DepartmentOfTheInterior] DepartmentOfIndustry_SystemImprovementConstructionEvent: invalid empire ownership. The star system is not owned by this empire.");
				starSystem.AddImprovement(args.ConstructibleElement);
				starSystem.RefreshProperties(false);
				starSystem.UpdateStarSystemMilitaryStatus();
			}
		}

		private void DepartmentOfIndustry_SystemImprovementEvacuationConstructionEvent(object sender, DepartmentOfIndustry.ConstructionEventArgs args, DepartmentOfIndustry.ConstructionEventAction action)
		{
			// Parameters[0] is read before the action check, so every action (Started, Completed
			// or Cancelled) must carry the system there. A completed evacuation happens only if
			// its prerequisites still hold at completion.
			StarSystem starSystem = args.Parameters[0] as StarSystem;
			Diagnostics.Assert(starSystem != null, "[DepartmentOfTheInterior] DepartmentOfIndustry_SystemImprovementEvacuationConstructionEvent: invalid Parameter. The parameter [0] must be the star system.");
			switch (action)
			{
				case DepartmentOfIndustry.ConstructionEventAction.Started:
					this.StartStarSystemEvacuation(starSystem);
					break;

				case DepartmentOfIndustry.ConstructionEventAction.Completed:
					if (args.ConstructibleElement.CheckPrerequisites(this.Empire, starSystem.SimulationObject))
					{
						this.PerformStarSystemEvacuation(starSystem);
					}

					break;

				case DepartmentOfIndustry.ConstructionEventAction.Cancelled:
					this.StopStarSystemEvacuation(starSystem);
					break;
			}
		}

		/// <summary>
		/// Names that are not in the simulation datatable are skipped without error.
		/// </summary>
		private void SwapDescriptors(SimulationObjectWrapper simulationObjectWrapper, string[] simulationObjectDescriptorNames)
		{
			SimulationObjectDescriptor descriptor;
			for (int index = 0; index < simulationObjectDescriptorNames.Length; index++)
			{
				if (this.simulationDatatable.TryGetValue(simulationObjectDescriptorNames[index], out descriptor))
				{
					simulationObjectWrapper.SwapDescriptor(descriptor, false);
				}
			}
		}

		private void UpdateStarSystemPopulation(StarSystem currentSystem)
		{
			// Rebuilds the thresholds, scales food surplus by the positive or negative growth
			// factor, and adds it to CurrentGrowth. The result is capped at the threshold for the
			// maximum system population. Population then moves one step at a time.
			float population = currentSystem.GetPropertyValue(SimulationObjectProperties.Population);
			float maxSystemPopulation = currentSystem.GetPropertyValue(SimulationObjectProperties.MaxSystemPopulation);
			this.ComputeNewGrowth(currentSystem, population);
			float foodSurplus = currentSystem.GetPropertyValue(SimulationObjectProperties.FoodSurplus);
			float maxGrowth = this.ComputeNeededGrowth(maxSystemPopulation);
			if (foodSurplus > 0f)
			{
				foodSurplus *= currentSystem.GetPropertyValue(SimulationObjectProperties.PositiveGrowthFactor);
			}
			else
			{
				foodSurplus *= currentSystem.GetPropertyValue(SimulationObjectProperties.NegativeGrowthFactor);
			}

			currentSystem.CurrentGrowth = UnityEngine.Mathf.Min(currentSystem.CurrentGrowth + foodSurplus, maxGrowth);
			int populationChange = -1;
			// populationChange starts at -1 only so the loop runs at least once. An empty system
			// or one at its maximum does not step. Growth that crosses several thresholds moves
			// several steps in one turn. Example with thresholds 90 and 160 at population 3:
			// growth 170 gives +1; at 4 the thresholds are 160 and 250, so the loop stops.
			while (populationChange != 0 && population > 0f && population < maxSystemPopulation)
			{
				populationChange = 0;
				if (currentSystem.CurrentGrowth >= currentSystem.NeededGrowthForPopulationPlusOne)
				{
					populationChange = 1;
				}
				else if (currentSystem.CurrentGrowth < currentSystem.NeededGrowthForPopulation)
				{
					populationChange = -1;
				}

				if (populationChange != 0)
				{
					this.HandlePopulation(currentSystem, populationChange);
					population += populationChange;
					this.ComputeNewGrowth(currentSystem, population);
				}
			}

			// One final refresh after all the steps, so the stepped population shows in the
			// system's properties.
			currentSystem.SimulationObject.RefreshProperties();
		}

		private void DepartmentOfInterior_OnTechnologyComplete(object sender, DepartmentOfScience.ResearchCompletedEventArgs args)
		{
			this.RefreshPlanetColonizationBitField();
		}

		/// <summary>
		/// Uses only colonization constructibles that are already unlocked. Planets already flagged
		/// for this empire are skipped, so this method only ever adds flags. A planet is marked
		/// when any element's prerequisites pass, or when the failure flags equal exactly flag 8.
		/// failureReasons and failureFlags carry over from one element to the next.
		/// </summary>
		private void RefreshPlanetColonizationBitField()
		{
			List<ConstructibleElement> unlockedColonizationElements = new List<ConstructibleElement>();
			ConstructibleElement[] colonizationElements = this.Empire.DepartmentOfIndustry.GetConstructibleElementsByCategory((StaticString)"PlanetColonization");
			for (int index = 0; index < colonizationElements.Length; index++)
			{
				if (colonizationElements[index].CheckUnlocked(this.Empire.DepartmentOfScience))
				{
					unlockedColonizationElements.Add(colonizationElements[index]);
				}
			}

			int starSystemCount = this.Empire.Galaxy.StarSystems.Length;
			for (int starSystemIndex = 0; starSystemIndex < starSystemCount; starSystemIndex++)
			{
				StarSystem starSystem = this.Empire.Galaxy.StarSystems[starSystemIndex];
				int planetCount = starSystem.Planets.Length;
				for (int planetIndex = 0; planetIndex < planetCount; planetIndex++)
				{
					Planet planet = starSystem.Planets[planetIndex];
					if (planet.PlanetColonizable.AnyOn((BitField.Flag)this.Empire.Bit))
					{
						continue;
					}

					bool colonizable = false;
					string failureReasons = string.Empty;
					BitField failureFlags = new BitField();
					for (int elementIndex = 0; elementIndex < unlockedColonizationElements.Count; elementIndex++)
					{
						if (unlockedColonizationElements[elementIndex].CheckPrerequisites(this.Empire, planet.SimulationObject, ref failureReasons, ref failureFlags))
						{
							colonizable = true;
							break;
						}

						if (failureFlags.IsEqual((BitField.Flag)8))
						{
							colonizable = true;
							break;
						}
					}

					if (colonizable)
					{
						planet.SetPlanetColonizable(this.Empire);
					}
				}
			}
		}

		/// <summary>
		/// Every colonized planet gets the "PlanetColonizationStatusLocust" descriptor and then the
		/// step descriptor for its current points. Nothing happens if that descriptor is not in the
		/// datatable.
		/// </summary>
		private void ActivateLocustOnStarSystem(StarSystem starSystem)
		{
			IDatatable<SimulationObjectDescriptor> descriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
			SimulationObjectDescriptor locustDescriptor;
			if (descriptorDatatable.TryGetValue("PlanetColonizationStatusLocust", out locustDescriptor))
			{
				foreach (Planet planet in starSystem.Planets)
				{
					if (planet.IsColonized)
					{
						planet.AddDescriptor(locustDescriptor);
						this.ApplyPlanetLocustDescriptor(planet);
					}
				}
			}
		}

		/// <summary>
		/// Removes the locust status descriptor from each colonized planet. Called from
		/// UnbindStarSystem before ownership is cleared.
		/// </summary>
		private void DeactivateLocustOnStarSystem(StarSystem starSystem)
		{
			IDatatable<SimulationObjectDescriptor> descriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
			SimulationObjectDescriptor locustDescriptor;
			if (descriptorDatatable.TryGetValue("PlanetColonizationStatusLocust", out locustDescriptor))
			{
				foreach (Planet planet in starSystem.Planets)
				{
					if (planet.IsColonized)
					{
						planet.RemoveDescriptor(locustDescriptor);
					}
				}
			}
		}

		private void ActivateLocustOnPlanet(Planet planet)
		{
			IDatatable<SimulationObjectDescriptor> descriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
			SimulationObjectDescriptor locustDescriptor;
			// The planet must already be colonized. That is why callers colonize first and apply
			// locust afterwards.
			if (descriptorDatatable.TryGetValue("PlanetColonizationStatusLocust", out locustDescriptor) && planet.IsColonized)
			{
				planet.AddDescriptor(locustDescriptor);
				this.ApplyPlanetLocustDescriptor(planet);
			}
		}

		private void ApplyPlanetLocustDescriptor(Planet planet)
		{
			// Picks the last step whose threshold is at most the planet's points, relying on
			// ascending key order. Example with thresholds 0, 10 and 25: 12 points gives the step
			// at 10. Points below the lowest threshold leave the planet unchanged.
			float locustPoints = planet.SimulationObject.GetPropertyBaseValue((StaticString)"LocustPoints", 0f);
			SimulationObjectDescriptor stepDescriptor = null;
			foreach (KeyValuePair<int, SimulationObjectDescriptor> step in this.locustSteps)
			{
				if (step.Key > locustPoints)
				{
					break;
				}

				stepDescriptor = step.Value;
			}

			if (stepDescriptor != null)
			{
				planet.SwapDescriptor(stepDescriptor, false);
				planet.RefreshProperties(false);
			}
		}

		private void UpdatePlanetLocust(Planet planet)
		{
			// Adds the modified per-turn value (GetPropertyValue) to the stored base points
			// (GetPropertyBaseValue), so bonuses on the rate build up in the base value turn after
			// turn.
			planet.SimulationObject.SetPropertyBaseValue("LocustPoints", planet.SimulationObject.GetPropertyBaseValue((StaticString)"LocustPoints", 0f) + planet.SimulationObject.GetPropertyValue((StaticString)"LocustPointsUpdatePerTurn", 0f));
			this.ApplyPlanetLocustDescriptor(planet);
		}

		private void UpdateStarSystemLocust(StarSystem starSystem)
		{
			if (this.HasLocustAbility())
			{
				foreach (Planet planet in starSystem.Planets)
				{
					if (planet.IsColonized)
					{
						this.UpdatePlanetLocust(planet);
					}
				}
			}
		}

		private float ComputeNeededGrowth(float population)
		{
			// population ^ power × multiplier × popGrowthFactor. Example: power 2, multiplier 10,
			// factor 1.5 and population 4 give 16 × 10 × 1.5 = 240.
			return UnityEngine.Mathf.Pow(population, this.powerSystemPopulation) * this.multiplierSystemPopulation * this.popGrowthFactor;
		}

		private void ComputeBestPlanetsToAccommodatePopulation(StarSystem starSystem, ref List<Planet> availablePlanets, int populationToAccommodateCount = 1)
		{
			// With fewer than two planets there is nothing to order.
			if (availablePlanets.Count <= 1)
			{
				return;
			}

			float neededFood = starSystem.GetPropertyValue(SimulationObjectProperties.FoodPerPop) * populationToAccommodateCount;
			float foodSurplus = starSystem.GetPropertyValue(SimulationObjectProperties.FoodSurplusBeforeConversion);
			// When food surplus covers the food for the new population, planets are ranked by
			// total output per population, highest first, with food per population and then index
			// breaking ties. Otherwise food per population comes first. Example under food
			// shortage: A with 6 food for 3 population (2 each) ranks after B with 4 food for 1
			// population (4 each).
			if (foodSurplus - neededFood >= 0f)
			{
				availablePlanets.Sort((left, right) =>
				{
					// Population is rounded and floored at 1, so a planet at 0 or 0.3 divides by 1
					// instead of 0.
					int leftPopulation = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.RoundToInt(left.GetPropertyValue(SimulationObjectProperties.Population)));
					int rightPopulation = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.RoundToInt(right.GetPropertyValue(SimulationObjectProperties.Population)));
					float leftOutput = left.GetPropertyValue(SimulationObjectProperties.Food) + left.GetPropertyValue(SimulationObjectProperties.Industry) + left.GetPropertyValue(SimulationObjectProperties.Money) + left.GetPropertyValue(SimulationObjectProperties.Science);
					float rightOutput = right.GetPropertyValue(SimulationObjectProperties.Food) + right.GetPropertyValue(SimulationObjectProperties.Industry) + right.GetPropertyValue(SimulationObjectProperties.Money) + right.GetPropertyValue(SimulationObjectProperties.Science);
					leftOutput /= leftPopulation;
					rightOutput /= rightPopulation;
					// Multiplying by -1 reverses CompareTo, so higher values sort first. The final
					// tie on Index keeps the order fixed for equal planets.
					int comparison = -1 * leftOutput.CompareTo(rightOutput);
					if (comparison == 0)
					{
						float leftFood = left.GetPropertyValue(SimulationObjectProperties.Food) / leftPopulation;
						float rightFood = right.GetPropertyValue(SimulationObjectProperties.Food) / rightPopulation;
						comparison = -1 * leftFood.CompareTo(rightFood);
						if (comparison == 0)
						{
							return left.Index.CompareTo(right.Index);
						}
					}

					return comparison;
				});
			}
			else
			{
				availablePlanets.Sort((left, right) =>
				{
					int leftPopulation = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.RoundToInt(left.GetPropertyValue(SimulationObjectProperties.Population)));
					int rightPopulation = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.RoundToInt(right.GetPropertyValue(SimulationObjectProperties.Population)));
					float leftFood = left.GetPropertyValue(SimulationObjectProperties.Food) / leftPopulation;
					float rightFood = right.GetPropertyValue(SimulationObjectProperties.Food) / rightPopulation;
					int comparison = -1 * leftFood.CompareTo(rightFood);
					if (comparison == 0)
					{
						float leftOutput = left.GetPropertyValue(SimulationObjectProperties.Food) + left.GetPropertyValue(SimulationObjectProperties.Industry) + left.GetPropertyValue(SimulationObjectProperties.Money) + left.GetPropertyValue(SimulationObjectProperties.Science);
						float rightOutput = right.GetPropertyValue(SimulationObjectProperties.Food) + right.GetPropertyValue(SimulationObjectProperties.Industry) + right.GetPropertyValue(SimulationObjectProperties.Money) + right.GetPropertyValue(SimulationObjectProperties.Science);
						leftOutput /= leftPopulation;
						rightOutput /= rightPopulation;
						comparison = -1 * leftOutput.CompareTo(rightOutput);
						if (comparison == 0)
						{
							return left.Index.CompareTo(right.Index);
						}
					}

					return comparison;
				});
			}
		}

		/// <summary>
		/// Ranks the lowest food per population first, then the lowest output per population, then
		/// the lower index. The planets that contribute least per population therefore lose it
		/// first.
		/// </summary>
		private void ComputeBestPlanetsToLoosePopulation(StarSystem starSystem, ref List<Planet> availablePlanets, int populationToLooseCount = 1)
		{
			if (availablePlanets.Count <= 1)
			{
				return;
			}

			availablePlanets.Sort((left, right) =>
			{
				int leftPopulation = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.RoundToInt(left.GetPropertyValue(SimulationObjectProperties.Population)));
				int rightPopulation = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.RoundToInt(right.GetPropertyValue(SimulationObjectProperties.Population)));
				float leftFood = left.GetPropertyValue(SimulationObjectProperties.Food) / leftPopulation;
				float rightFood = right.GetPropertyValue(SimulationObjectProperties.Food) / rightPopulation;
				int comparison = leftFood.CompareTo(rightFood);
				if (comparison == 0)
				{
					float leftOutput = left.GetPropertyValue(SimulationObjectProperties.Food) + left.GetPropertyValue(SimulationObjectProperties.Industry) + left.GetPropertyValue(SimulationObjectProperties.Money) + left.GetPropertyValue(SimulationObjectProperties.Science);
					float rightOutput = right.GetPropertyValue(SimulationObjectProperties.Food) + right.GetPropertyValue(SimulationObjectProperties.Industry) + right.GetPropertyValue(SimulationObjectProperties.Money) + right.GetPropertyValue(SimulationObjectProperties.Science);
					leftOutput /= leftPopulation;
					rightOutput /= rightPopulation;
					comparison = leftOutput.CompareTo(rightOutput);
					if (comparison == 0)
					{
						return left.Index.CompareTo(right.Index);
					}
				}

				return comparison;
			});
		}

		/// <summary>
		/// Ranks highest approval first, then the highest sum of food, industry, money and science
		/// read with false as the second argument, then the lower index.
		/// </summary>
		private void ComputeBestPlanetsToColonize(StarSystem starSystem, ref List<Planet> availablePlanets)
		{
			if (availablePlanets.Count <= 1)
			{
				return;
			}

			availablePlanets.Sort((left, right) =>
			{
				int comparison = -1 * left.GetPropertyValue(SimulationObjectProperties.Approval).CompareTo(right.GetPropertyValue(SimulationObjectProperties.Approval));
				if (comparison == 0)
				{
					float leftOutput = left.GetPropertyValue(SimulationObjectProperties.Food, false) + left.GetPropertyValue(SimulationObjectProperties.Industry, false) + left.GetPropertyValue(SimulationObjectProperties.Money, false) + left.GetPropertyValue(SimulationObjectProperties.Science, false);
					float rightOutput = right.GetPropertyValue(SimulationObjectProperties.Food, false) + right.GetPropertyValue(SimulationObjectProperties.Industry, false) + right.GetPropertyValue(SimulationObjectProperties.Money, false) + right.GetPropertyValue(SimulationObjectProperties.Science, false);
					comparison = -1 * leftOutput.CompareTo(rightOutput);
					if (comparison == 0)
					{
						return left.Index.CompareTo(right.Index);
					}
				}

				return comparison;
			});
		}

		/// <summary>
		/// Pairs the ';'-separated limits and descriptor names by position. If the lengths differ,
		/// the shorter list wins and a warning is logged. Each limit becomes ceil(limit ×
		/// coefficient). Example: "0;10;25" with 1.5 gives 0, 15 and 38 (37.5 rounded up). Unknown
		/// descriptors are skipped, and when two limits scale to the same key, the later one wins.
		/// </summary>
		private void ParseLocustSteps(string limits, string descriptors, float limitsCoef, ref SortedDictionary<int, SimulationObjectDescriptor> steps)
		{
			string[] limitValues = limits.Split(';');
			string[] descriptorNames = descriptors.Split(';');
			// The dictionary is cleared first, so a refresh replaces the steps rather than adding
			// to them.
			steps.Clear();
			int stepCount = limitValues.Length;
			if (limitValues.Length != descriptorNames.Length)
			{
				Diagnostics.LogWarning("[DepartmentOfTheInterior] TryParseSteps : Limit length and descriptor length are not equals.");
				stepCount = UnityEngine.Mathf.Min(limitValues.Length, descriptorNames.Length);
			}

			IDatatable<SimulationObjectDescriptor> descriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
			SimulationObjectDescriptor descriptor;
			int limit = 0;
			for (int index = 0; index < stepCount; index++)
			{
				// int.Parse throws on an entry that is not a number, and nothing here catches it.
				limit = int.Parse(limitValues[index]);
				limit = UnityEngine.Mathf.CeilToInt(limit * limitsCoef);
				if (descriptorDatatable.TryGetValue(descriptorNames[index], out descriptor))
				{
					if (steps.ContainsKey(limit))
					{
						steps[limit] = descriptor;
					}
					else
					{
						steps.Add(limit, descriptor);
					}
				}
			}
		}

		private void RefreshLocustSteps()
		{
			Registry registry = this.gameService.GameInfo.Registry;
			string limits = registry.GetValue((StaticString)DepartmentOfTheInterior.LocustLimitsKey);
			string descriptors = registry.GetValue((StaticString)DepartmentOfTheInterior.LocustDescriptorsKey);
			// The coefficient falls back to 1, so the registry limits are used unscaled.
			float limitsCoef = registry.GetValue<float>((StaticString)DepartmentOfTheInterior.LocustLimitsCoefKey, 1f);
			this.ParseLocustSteps(limits, descriptors, limitsCoef, ref this.locustSteps);
		}

		private void RefreshGoldenAgeRegistryValues()
		{
			// Reads the three golden age values again without logging missing keys; the
			// constructor is the place that reports them.
			Registry registry = this.gameService.GameInfo.Registry;
			registry.TryGetValue<float>((StaticString)(DepartmentOfTheInterior.DepartmentOfInteriorRegistryPath + "GoldenAge/FidsBonusPerPop"), out this.goldenAgeFidsBonusPerPop);
			registry.TryGetValue<int>((StaticString)(DepartmentOfTheInterior.DepartmentOfInteriorRegistryPath + "GoldenAge/TurnsPerImprovements"), out this.goldenAgeTurnsPerImprovements);
			registry.TryGetValue<int>((StaticString)(DepartmentOfTheInterior.DepartmentOfInteriorRegistryPath + "GoldenAge/TurnsCap"), out this.goldenAgeTurnsCap);
		}

		private void Galaxy_DiplomaticStatusChanged(object sender, Empire empire, Empire otherEmpire, DiplomaticStatusDatatableElement oldStatus, DiplomaticStatusDatatableElement newStatus)
		{
			// Forming an alliance can raise the explored ratio, which counts allies' exploration,
			// so the achievement is checked again.
			if (newStatus.Name == DiplomaticStatusDatatableElement.Alliance)
			{
				this.AchievementExplorationSystemExplored();
			}
		}

		private void Galaxy_InvasionStarted(Empire currentOwner, Empire invader, StarSystem starSystem)
		{
			// Warns this empire at most once per system per turn; the ignore list is cleared in
			// BeginTurn pass 0. The mail parameters are "systemIndex,invaderIndex".
			if (currentOwner == this.Empire && !this.invasionEventIgnoreList.Contains(starSystem.Index))
			{
				string mailParameters = string.Format("{0},{1}", starSystem.Index, invader.Index);
				Mail mail = new Mail(this.Empire.Index, this.Empire.Index, "Event.WarningInvasionStarted", mailParameters);
				this.Empire.Player.PlayerController.Mailbox.Send(mail);
				this.invasionEventIgnoreList.Add(starSystem.Index);
			}
		}

		#endregion

		#region Private attributes

		/// <summary>
		/// Prefix for every registry key this class reads.
		/// </summary>
		private const string DepartmentOfInteriorRegistryPath = "/Game/Empire/Agencies/DepartmentOfTheInterior/";

		private const string LocustLimitsCoefKey = DepartmentOfTheInterior.DepartmentOfInteriorRegistryPath + "PlanetLocustSteps/LimitsCoef";

		private const string LocustLimitsKey = DepartmentOfTheInterior.DepartmentOfInteriorRegistryPath + "PlanetLocustSteps/Limits";

		private const string LocustDescriptorsKey = DepartmentOfTheInterior.DepartmentOfInteriorRegistryPath + "PlanetLocustSteps/Descriptors";

		private float EfficientStockStrategicScoreBonusPerDeposit;

		private List<DepartmentOfTheInterior.ActiveFactionTraitEffect> activeFactionTraitEffects;

		/// <summary>
		/// A SortedDictionary keeps the scaled thresholds in ascending order, which
		/// GetLocustNextStepValue and ApplyPlanetLocustDescriptor both depend on.
		/// </summary>
		private SortedDictionary<int, SimulationObjectDescriptor> locustSteps = new SortedDictionary<int, SimulationObjectDescriptor>();

		private List<StarSystem> starSystems = new List<StarSystem>();

		private Dictionary<StaticString, int> planetCountPerType = new Dictionary<StaticString, int>();

		private int overallPlanetCount;

		private IGameService gameService;

		private IDatatable<SimulationObjectDescriptor> simulationDatatable;

		private IAchievementElementDatatable achievementDatatable;

		private float multiplierSystemPopulation;

		/// <summary>
		/// Stays at 1 until ComputePopGrowthFactor runs from RefreshGameSpeedAndDifficulty.
		/// </summary>
		private float popGrowthFactor = 1f;

		private float powerSystemPopulation;

		private float previousGrowth;

		/// <summary>
		/// Used when the registry has no Frontiers/Power value; with the weights below it gives the
		/// square root of the weighted sum.
		/// </summary>
		private float frontiersAttributePower = 0.5f;

		private float frontiersAttributePopulationWeight = 1f;

		private float frontiersAttributeOutputWeight = 0.125f;

		/// <summary>
		/// Golden age defaults, kept when the registry has no value: 0.03 multiplier per
		/// population, 4 turns per improvement and at most 40 turns.
		/// </summary>
		private float goldenAgeFidsBonusPerPop = 0.03f;

		private int goldenAgeTurnsPerImprovements = 4;

		private int goldenAgeTurnsCap = 40;

		private StaticString aiStarSystemAssignationDefault = "AIStarSystemAssignationNone";

		/// <summary>
		/// One of these four is chosen each turn by ApplyStarSystemHighestInfluence.
		/// </summary>
		private SimulationObjectDescriptor colonyExpansionLimiterUnderMe;

		private SimulationObjectDescriptor colonyExpansionLimiterUnderAlly;

		private SimulationObjectDescriptor colonyExpansionLimiterUnderEnnemy;

		private SimulationObjectDescriptor colonyExpansionLimiterNeutral;

		//Star systems already warned about an invasion this turn
		private readonly List<int> invasionEventIgnoreList = new List<int>();

		/// <summary>
		/// Backing field of NumberOfSuccessfulLandInvasionsThisTurn; writing it directly skips the
		/// achievement check in the setter.
		/// </summary>
		private int numberOfSuccessfulLandInvasionsThisTurn;

		#endregion

		#region Private classes
		/// <summary>
		/// An active trait effest handle by the interrior.
		/// </summary>
		private class ActiveFactionTraitEffect
		{
			/// <summary>
			/// OccurrenceCount starts at 1 because creating the entry counts as the first
			/// application of the effect's descriptors.
			/// </summary>
			public ActiveFactionTraitEffect()
			{
				OccurrenceCount = 1;
			}

			public ActiveFactionTraitEffect(StaticString name, int remainingTurns)
			{
				Name = name;
				RemainingTurns = remainingTurns;
				OccurrenceCount = 1;
			}

			/// <summary>
			/// Used by ReadXml to restore the saved countdown and stack count.
			/// </summary>
			public ActiveFactionTraitEffect(StaticString name, int remainingTurns, int occurrenceCount)
			{
				Name = name;
				RemainingTurns = remainingTurns;
				OccurrenceCount = occurrenceCount;
			}

			public StaticString Name { get; set; }

			public int RemainingTurns { get; set; }

			public int OccurrenceCount { get; set; }
		}
		#endregion

		public class SystemExploredEventArgs
		{
			public SystemExploredEventArgs(StarSystem starSystem)
			{
				// Carries the system that was just explored to SystemExplored listeners.
				this.StarSystem = starSystem;
			}

			public StarSystem StarSystem { get; private set; }
		}

		public class SystemVisitedEventArgs
		{
			public SystemVisitedEventArgs(StarSystem starSystem)
			{
				// Carries the system that was just visited to SystemVisited listeners.
				this.StarSystem = starSystem;
			}

			public StarSystem StarSystem { get; private set; }
		}

		#region Delegates
		public delegate void SystemExplorationEventHandler(object sender, DepartmentOfTheInterior.SystemExploredEventArgs e);

		public delegate void SystemVisitEventHandler(object sender, DepartmentOfTheInterior.SystemVisitedEventArgs e);
		#endregion
	}
}
