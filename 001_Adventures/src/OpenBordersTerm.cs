/*
 * Symmetric open borders treaty term, offered once per pair of empires and, for AI empires with
 * Amas, priced from the pressure recorded for this treaty. When the contract begins, each side
 * with an AI_Empire controller gets an OpenBordersTreaty attitude modifier toward the other, keyed
 * by the contract index, and OnEnd removes the same modifiers, so the two calls must stay paired.
 */
using System;
using System.Linq;


using UnityEngine;

    public class OpenBordersTerm : Term {

        public OpenBordersTerm() {
            Symetric = true;
            Category = "Treaty";
        }

        public OpenBordersTerm(Empire local, Empire remote) : base(local, remote) {
            Symetric = true;
        }


        /// <summary>
        /// Always offers exactly one clone, whatever the empires.
        /// </summary>
        public override Term[] BuildPossibleTermsFor(Empire empire, Empire other) {
            OpenBordersTerm term = (OpenBordersTerm)Clone();
            return new Term[1] { term };
        }

        public override bool CheckPrerequisites(Empire instigator, Empire debtor, Empire creditor, bool ignoreDiplomaticConditions = false, Term[] selection = null) {
            // Refused if the debtor already holds an open borders term with the creditor.
            bool alreadyExist = debtor.DepartmentOfForeignAffairs.ContainsTerm(creditor, Term.OpenBordersTerm);
            return (!alreadyExist && base.CheckPrerequisites(instigator, debtor, creditor, ignoreDiplomaticConditions, selection));
        }

        public override bool IsStillValid(Empire instigator, Empire debtor, Empire creditor) {
            // Ongoing validity uses only the base check, without the duplicate test.
            return base.CheckPrerequisites(instigator, debtor, creditor, false);
        }

        public override float GetPriceFor(Empire referenceEmpire) {
            return ComputePrice(0f, referenceEmpire);
        }

        protected override void InitializeValuesFromTemplate(Term template) {
            base.InitializeValuesFromTemplate(template);
            OpenBordersTerm typedTemplate = template as OpenBordersTerm;
            Diagnostics.Assert(null != typedTemplate);
        }

        protected override void OnBegin(DepartmentOfForeignAffairs.Contract contract) {
            base.OnBegin(contract);
            // Push an open border modifier for the 2 empires
            AI_Empire AIController = contract.InstigatorEmpire.EmpireAI as AI_Empire;
            if (AIController != null) {
                AIController.AttitudeLayer.PushModifier(contract.OtherEmpire, AttitudeModifierDatatableElement.OpenBordersTreaty, false, contract.Index);
            }
            AIController = contract.OtherEmpire.EmpireAI as AI_Empire;
            if (AIController != null) {
                AIController.AttitudeLayer.PushModifier(contract.InstigatorEmpire, AttitudeModifierDatatableElement.OpenBordersTreaty, false, contract.Index);
            }
        }

        protected override void OnEnd(DepartmentOfForeignAffairs.Contract contract) {
            base.OnEnd(contract);
            // Remove the open border modifier for the 2 empires
            AI_Empire AIController = contract.InstigatorEmpire.EmpireAI as AI_Empire;
            if (AIController != null) {
                AIController.AttitudeLayer.RemoveModifier(contract.OtherEmpire, AttitudeModifierDatatableElement.OpenBordersTreaty, contract.Index);
            }
            AIController = contract.OtherEmpire.EmpireAI as AI_Empire;
            if (AIController != null) {
                AIController.AttitudeLayer.RemoveModifier(contract.InstigatorEmpire, AttitudeModifierDatatableElement.OpenBordersTreaty, contract.Index);
            }
        }

        /// <summary>
        /// Without an AI_Master or its Amas, falls back to base pricing. Otherwise ratio is
        /// clamp((pressure/threshold)^HyperbolaCoef × 0.5, 0.25, 0.75) and the price is
        /// Lerp(PriceMin, PriceMax, 1 - ratio); pressure equal to threshold gives 0.5, the
        /// midpoint, and no AI_Empire leaves ratio 0, giving PriceMax.
        /// </summary>
        protected override float ComputePrice(float price, Empire referenceEmpire) {
            AI_Master master = referenceEmpire.AI as AI_Master;
            if (master == null || null == master.Amas) {
                return base.ComputePrice(price, referenceEmpire);
            }

            float ratio = 0f;
            AI_Empire AI = referenceEmpire.EmpireAI as AI_Empire;

            if (null != AI) {
                Empire otherEmpire = referenceEmpire == Contractors[0] ? Contractors[1] : Contractors[0];
                float pressure = master.Amas.GetFinalValueOfAgent(Name, otherEmpire);
                // Threshold read from the personality registry, 0.5 when absent.
                float treshold = referenceEmpire.PersonalityController.GetRegistryValue<float>("/Game/AI/Ministers/DiplomacyMinister/AmasTreatyThreshold", 0.5f);
                float weight = 0.5f; // Overall weight on treaty total appreciation
                ratio = Mathf.Clamp(Mathf.Pow(pressure / treshold, HyperbolaCoef) * weight, 0.25f, 0.75f);
            }

            //Note : price is not use so we override it
            float finalPrice = Mathf.Lerp(PriceMin, PriceMax, 1.0f - ratio);
            return finalPrice;
        }
    }


