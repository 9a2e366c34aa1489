using System;
using UnityEngine;

/// <summary>
/// The assault runs bombers may fly on this ship: each goes along its path dummies and aims at
/// its impact dummies.
/// </summary>
public class BattleAssaultSequenceController : MonoBehaviour
{
	public BattleAssaultSequenceController.AssaultSequence[] AssaultSequences = new BattleAssaultSequenceController.AssaultSequence[0];

	#region Methods

	public BattleAssaultSequenceController.AssaultSequence GetRandomAssaultSequence()
	{
		if (0 == this.AssaultSequences.Length)
		{
			return null;
		}
		return this.AssaultSequences[UnityEngine.Random.Range(0, this.AssaultSequences.Length)];
	}

	#endregion

	[Serializable]
	public class AssaultSequence
	{
		public Transform[] ImpactDummies = new Transform[0];

		public Transform[] PathDummies = new Transform[0];
	}
}
