/*
 * Makes AI diplomacy decisions from the Amas instance held by the AI_Master parent, instead of
 * only from the base minister's own rules. AnswerAllianceRequest compares two Amas agent values to
 * decide whether to follow an ally's request. ComputePossibleTermsForEmpire walks the behaviors
 * stored for the other empire; for Offer and Cancel it turns each Amas treaty into a Term
 * instance, checks its prerequisites, scores it and collects it. IsTermValid lets an offered term
 * through only when Amas accepts it, and limits exchanges to four categories. WriteOuterXml writes
 * the direct base type's name as the element's Class attribute.
 */
using UnityEngine;
using System.Collections.Generic;
using Cyrotor;
using System;
using System.Xml;

public class DiplomacyMinisterWithAmas : DiplomacyMinister
{
    public DiplomacyMinisterWithAmas(AI_Master parent)
		: base(parent)
    {
        // Every method below casts Empire.AI to AI_Master and reads its Amas without a null check,
        // so this assertion is the only guard.
        Diagnostics.Assert(parent.Amas != null, "DiplomacyMinisterWithAmas must only be used with an amas !");
    }
	
	/// <summary>
	/// Accepts when the readiness value for the associated term toward externalEmpire beats the
	/// LeaveAllianceTerm value by more than 0.2. For example, 0.7 and 0.4 differ by 0.3, which
	/// gives true with a score of 10. Values of 0.5 and 0.4 differ by 0.1, which gives false with a
	/// score of 0.
	/// </summary>
	public virtual bool AnswerAllianceRequest(Empire ally, Empire externalEmpire, StaticString associatedTermName, out float responseScore)
    {
		// check if this ally is still useful
		AI_Master AIParent = this.Empire.AI as AI_Master;

		float leaveAlliceAmasValue = AIParent.Amas.GetFinalValueOfAgent("LeaveAllianceTerm");
		float externalReadinessToAlliceAmasValue = AIParent.Amas.GetFinalValueOfAgent(associatedTermName.ToString(), externalEmpire);
		
		// response strategy : follow the ally plan if any benefit (or lose the less)
		if (externalReadinessToAlliceAmasValue - leaveAlliceAmasValue > 0.2f)
        {
			responseScore = 10f;
			return true;
		}
		responseScore = 0f;
		return false;
    }
	
    protected override void ComputePossibleTermsForEmpire(DiplomaticRelation relationWithOtherEmpire, ref List<PossibleTerm> possibleTermsList)
    {
		// This reads the per-empire behavior list by the other empire's Index, so that list must
		// be filled for this index before this runs.
		List<DiplomaticBehaviorDatatableElement> behaviors = validBehaviorsByEmpire[relationWithOtherEmpire.Other.Index];

        for (int i = 0; i < behaviors.Count; i++)
        {
            DiplomaticBehaviorDatatableElement behavior = behaviors[i];
            switch (behavior.Action)
            {

                case DiplomaticBehaviorDatatableElement.DiplomaticAction.Exchange:
                    {
                        // Tradable terms are appended with the other empire as the first empire
                        // argument and this empire as the second.
                        this.GetTradableTerms(ref possibleTermsList, relationWithOtherEmpire.Other, this.Empire, false);
                    }
                    break;
                case DiplomaticBehaviorDatatableElement.DiplomaticAction.BreakFinishedContract:
                    {
                        this.BreakFinishedContracts(relationWithOtherEmpire.Other);
                    }
                    break;
				case DiplomaticBehaviorDatatableElement.DiplomaticAction.BreakOneSidedContract:
                    {
						// Same call as the BreakFinishedContract case, but with the extra flag set
						// to true.
						this.BreakFinishedContracts(relationWithOtherEmpire.Other, true);
                    }
                    break;

                case DiplomaticBehaviorDatatableElement.DiplomaticAction.Offer:
                case DiplomaticBehaviorDatatableElement.DiplomaticAction.Cancel:
                    {
					    IGameService gameService = Services.GetService<IGameService>();
						int playerTurn = gameService.GameInfo.Turn;
						
						AI_Master AIParent = this.Empire.AI as AI_Master;
						Amas amasInstance = AIParent.Amas;
						
						// iterate over possible actions (automatically adapted to the empire state)
						bool isSpecialTerm = false;
						foreach (AgentComputed action in amasInstance.ValidTreatyList)
						{
							// DebugName is taken as the term name. An agent with a null
							// ValueTarget passes the target filter below for every empire. Names
							// without "Term", and names that contain "ColdWar", are skipped.
							string termName = (string)action.DebugName;
							// hack check if the current term deals with the targeted empire
							if (relationWithOtherEmpire == null ||
							    (action.ValueTarget != null && relationWithOtherEmpire.Other.Index != action.ValueTarget.Index) ||
							    !termName.Contains("Term") || termName.Contains("ColdWar"))
							{
								continue;
							}
							
							// GetType is called with throwOnError set to true, so an unresolvable
							// Type name throws here instead of returning null. The new instance
							// loads its template values before its prerequisites are checked.
							Type type = Type.GetType(action.Type.ToString(), true);
							Term term = Activator.CreateInstance(type) as Term;
							Diagnostics.Assert(null != term);

							term.InitializeValuesFromTemplate();

							if (!term.CheckPrerequisites(this.Empire, relationWithOtherEmpire.Other, this.Empire))
							{
								continue;
							}
							
							// hack for warTerm
							if (term is DeclareWarTerm)
							{
								// ask the MilitaryMinister to prepare itself to war, if we are not already there
								AI_Master AIParent2 = this.Empire.AI as AI_Master;
								// The alert is posted only when the military minister is not
								// already at war with that empire, so repeated passes do not flood
								// the blackboard.
								if (!AIParent2.MilitaryMinister.IsOnGoingWar(relationWithOtherEmpire.Other))
								{
									AIMessage message = new AIMessage(this, AI_Master.Message.PrepareWarAlert, AIMessage.AIMessageType.Alert, 5, 5, new object[] { relationWithOtherEmpire.Other });
                                    Parent.AIBlackboard.AddMessage(message);
								}
								
								// prevent bugged directions from Amas at war and peace
								isSpecialTerm = false;
								// The break leaves the whole treaty loop. The war term is never
								// added to the list, and treaties after it in ValidTreatyList are
								// not considered in this pass.
								break;
							}
							
							// hack anounce all special terms
							if (term is DiplomaticStatusTerm || term is CooperationAgreementTerm || term is OpenBordersTerm)
							{
								// Special terms list this empire first and the other empire
								// second; every other term uses the reverse order. Special terms
								// are kept whatever their score.
								term.Contractors = new Empire[] { this.Empire, relationWithOtherEmpire.Other };
								isSpecialTerm = true;
							}
							else
							{
								term.Contractors = new Empire[] { relationWithOtherEmpire.Other, this.Empire };
							}

							// get Amas based score
							string minReasons = string.Empty;
							// A negative score drops an ordinary term but not a special one. For
							// example, a score of -0.5 keeps an OpenBordersTerm and discards any
							// other term.
							float score = this.ComputeTermScore(term, ref minReasons, true);
							if (isSpecialTerm || (score >= 0f))
							{
								possibleTermsList.Add(new PossibleTerm(term, score, minReasons));
							}
							// The flag is reset so a special term does not let the next, ordinary
							// term skip the score check.
							isSpecialTerm = false;
						}
					}
                    break;
                default:
                    break;
            }
        }
    }
	
	//use terms from behaviors data table
    protected override bool IsTermValid(Term askedTerm, DiplomaticRelation relationWithOtherEmpire, ref int minInvalidConditions, ref string minReasons, Empire contractor = null)
    {
        // Scans every behavior in the datatable, not the per-empire list, and stops at the first
        // one that makes the term valid. Across the matched behaviors, minReasons and
        // minInvalidConditions keep the behavior with the fewest failing conditions.
        DiplomaticBehaviorDatatableElement[] behaviors = behaviorsDatatable.GetValues();
        bool result = false;

        for(int i = 0; i < behaviors.Length; i++)
        {
            DiplomaticBehaviorDatatableElement behavior = behaviors[i];
            switch (behavior.Action)
            {
                case DiplomaticBehaviorDatatableElement.DiplomaticAction.Offer:
                    {
                        Diagnostics.Assert((StaticString)null != behavior.Term);
                        Term term = termDatatable.GetValue((string)behavior.Term);
                        Diagnostics.Assert(null != term);
                        if (askedTerm.Name.Equals(term.Name))
                        {
						    AI_Master AIParent = this.Empire.AI as AI_Master;
                            // For an offer, only the Amas check and the HaveWaitingPeriod
                            // conditions decide validity; the other conditions only feed the
                            // reason string.
                            result |= AIParent.Amas.CheckOffer(term, contractor, false) && behavior.CheckWaitingPeriod(this.Empire, relationWithOtherEmpire, true);
                            int numberOfInvalidConditions;
                            string invalidConditions = behavior.GetInvalidConditionsString(this.Empire, relationWithOtherEmpire, true, out numberOfInvalidConditions);
                            invalidConditions += ":";
                            // Example: minInvalidConditions comes in as 3, and a behavior fails
                            // only HaveWaitingPeriod. minReasons becomes "HaveWaitingPeriod::" and
                            // the minimum becomes 1.
                            if (numberOfInvalidConditions < minInvalidConditions)
                            {
                                minReasons = invalidConditions;
                                minInvalidConditions = numberOfInvalidConditions;
                            }
                        }
                    }
                    break;
                case DiplomaticBehaviorDatatableElement.DiplomaticAction.Exchange:
                    {
						// only authorize simple exchange such as dust, tech, system or resource to the Amas
                        if (askedTerm.Category == (StaticString)"Dust" || askedTerm.Category == (StaticString)"Tech" 
						 || askedTerm.Category == (StaticString)"System" || askedTerm.Category == (StaticString)"Resource")
						{
							// For an exchange of one of the four allowed categories, every
							// condition of the behavior must hold.
							result |= behavior.CheckConditions(this.Empire, relationWithOtherEmpire, true);
							int numberOfInvalidConditions;
							string invalidConditions = behavior.GetInvalidConditionsString(this.Empire, relationWithOtherEmpire, true, out numberOfInvalidConditions);
							invalidConditions += ":";
							if (numberOfInvalidConditions < minInvalidConditions)
							{
								minReasons = invalidConditions;
								minInvalidConditions = numberOfInvalidConditions;
							}
                        }
					}
                    break;
                default:
                    break;
            }
            if (result)
                break;
        }

        return result;
    }
	
	/// <summary>
	/// This is left empty, so the base minister's science orientation never runs for this subclass.
	/// </summary>
	protected override void ScienceOrientation()
    {
	}
	
	// variant of the serialization
	public override void WriteOuterXml(XmlWriter writer, string elementName = null)
    {
        Diagnostics.Assert(null != writer);
        // The element name falls back to "AI_Layer". Class records the runtime type's direct base,
        // which is DiplomacyMinister for an instance of this class itself.
        writer.WriteStartElement(!string.IsNullOrEmpty(elementName) ? elementName : "AI_Layer");

        Type baseType = this.GetType().BaseType;
        if (baseType != null)
        {
            writer.WriteAttributeString("Class", baseType.ToString());
        }
        writer.WriteAttributeString("Enable", this.Enable.ToString());

        this.WriteXml(writer);

        writer.WriteEndElement();
    }
}
