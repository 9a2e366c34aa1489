/*
 * Tracks a melee zone at a fixed point where squadrons of opposing fleets meet, grouped per fleet
 * with a running count. The constructor calls Load, which creates a scene object with a box
 * collider under the given parent; that object's transform is later turned to match the zone's
 * attack rotation. ComputeNextAttackDirection must run before
 * GetAttackStartingPositionForSquadron, because it sets AttackBaseDirection and
 * AttackBaseRotation. The first call derives the direction from the fleets' positions, and later
 * attacks reverse and randomly turn it. Each squadron then starts on an arc at Radius from the
 * zone, on the side that belongs to its fleet.
 */
using System.Collections.Generic;
using UnityEngine;

public class BattleSquadronFightingZone
{
	private BattleView battleView;

	private bool hasBeenInitialized;

    /// <summary>
    /// Shared by all zones and copied into Radius only at construction, so changing it affects only
    /// zones created afterwards.
    /// </summary>
    public static float DefaultRadius = 350.0f;

	/// <summary>
	/// Width in degrees of each squadron's angular band: the squadron at list index n gets an angle
	/// in [n*ArcBaseAngle, (n+1)*ArcBaseAngle).
	/// </summary>
	public float ArcBaseAngle = 10;

	/// <summary>
	/// Degree ranges for the random turn between attacks; they are cast to int before Random.Range,
	/// so fractions are dropped and the maximum is exclusive.
	/// </summary>
	public float AttackDirectionVariationHAngleMin = 60;
	public float AttackDirectionVariationHAngleMax = 120;
	public float AttackDirectionVariationVAngleMin = 30;
	public float AttackDirectionVariationVAngleMax = 80;
	
	// ------------------------------------------------------------------------------------------

	/// <summary>
	/// Construct a new Fighting Zone at the specified position
	/// </summary>
	/// <param name="position">The 3D position of the zone (in space)</param>
	public BattleSquadronFightingZone(Vector3 position, Transform parent, BattleView view)
	{
		// Position and Radius must be set before Load, which reads them to place and size the
		// scene object.
		Position = position;
		Radius = DefaultRadius;
		InvolvedSquadrons = new Dictionary<BattleFleet, List<BattleSquadron>>();
		AttackBaseDirection = Vector3.zero;

		InvolvedSquadronsCount = 0;
		SquadronsThatRequestedPositionCount = 0;
		PerformedAttacksCount = 0;
		
		hasBeenInitialized = false;

		Load(parent);

		// Assigned after Load, which does not use it; ComputeNextAttackDirection reads its fleets.
		battleView = view;
	}
	
	public int Index
    {
        get;
        set;
    }

	public Vector3 Position
    {
        get;
        set;
    }

	public float Radius
    {
        get;
        set;
    }

	/// <summary>
	/// One list per fleet; RemoveSquadron drops a fleet's key once its list empties, so every key
	/// present has at least one squadron.
	/// </summary>
	public Dictionary<BattleFleet, List<BattleSquadron>> InvolvedSquadrons
    {
        get;
        private set;
    }

	public int InvolvedSquadronsCount
    {
        get;
        set;
    }

	public int SquadronsThatRequestedPositionCount
    {
        get;
        set;
    }

	/// <summary>
	/// Only the constructor sets this in this class; ComputeNextAttackDirection treats zero as
	/// "first attack".
	/// </summary>
	public int PerformedAttacksCount
    {
        get;
        set;
    }

	public Vector3 AttackBaseDirection
    {
        get;
        set;
    }

	public Quaternion AttackBaseRotation
    {
        get;
        private set;
    }

	public GameObject FakeGameObject
    {
        get;
        set;
    }

	public Transform FakeTransform
    {
        get;
        set;
    }
	
	public void AddSquadron(BattleSquadron squadron)
    {
		// Adding the same squadron twice lists it twice and counts it twice.
		Diagnostics.Assert(squadron.BattleFleet != null);

        if (!InvolvedSquadrons.ContainsKey(squadron.BattleFleet))
        {
            InvolvedSquadrons.Add(squadron.BattleFleet, new List<BattleSquadron>());
        }

        InvolvedSquadrons[squadron.BattleFleet].Add(squadron);
		InvolvedSquadronsCount++;
    }

    public void RemoveSquadron(BattleSquadron squadron)
    {
		Diagnostics.Assert(squadron.BattleFleet != null);

        if (InvolvedSquadrons.ContainsKey(squadron.BattleFleet))
        {
		    InvolvedSquadrons[squadron.BattleFleet].Remove(squadron);
			InvolvedSquadronsCount--;

			if (InvolvedSquadrons[squadron.BattleFleet].Count == 0)
			{
				InvolvedSquadrons.Remove(squadron.BattleFleet);
			}
        }
    }

	public bool IsFree()
    {
		return (InvolvedSquadronsCount == 0);
    }

	public void ComputeNextAttackDirection()
	{
		Vector3 attackDirection = Vector3.zero;
		Vector3 axisAttachDirection = Vector3.zero;
		Quaternion newAttackDirectionRotation = Quaternion.identity;

		if (PerformedAttacksCount == 0)
		{
			if (!hasBeenInitialized)
			{
				// Get the pseudo normal
				Vector3 normal = Vector3.zero;

				int normalCont = 0;
				// Fleets with an even index contribute the negated direction from the zone to
				// their center. Example: zone at origin, fleet 0 at (0,0,-10), fleet 1 at (0,0,10)
				// gives (0,0,1)+(0,0,1), so the attack runs from fleet 0 toward fleet 1.
				for (int i = 0; i < battleView.BattleFleets.Length; i++) {
                    
                    // The fleet 0 is (apparently) always behind the fleet 1
                    float direction = 1.0f;
                    if (i % 2 == 0)
                    {
                        direction = -1.0f;
                    }
                    
                    Vector3 battleFleetDirection = Vector3.Normalize(battleView.BattleFleets[i].SquadronsCenter.position - Position);
                              
                        normal += battleFleetDirection * direction;
                        normalCont++;
          
                }
                
                // Dividing by the count does not change the direction once normalized; only the
                // sum matters.
                normal /= normalCont;
                attackDirection = Vector3.Normalize(normal);
                axisAttachDirection = Vector3.up;
                newAttackDirectionRotation = Quaternion.LookRotation(attackDirection, axisAttachDirection);

				hasBeenInitialized = true;
			}
			else
			{
				// Once initialized, a zone whose attack count is back to zero reuses the stored
				// direction instead of recomputing it from the fleets.
				newAttackDirectionRotation = AttackBaseRotation;
				attackDirection = AttackBaseDirection;
			}
		}
		else
		{
			// Precise attack angle
			attackDirection = -AttackBaseDirection;
			// Keeps the previous up axis so the reversed direction does not roll.
			axisAttachDirection = AttackBaseRotation * Vector3.up;
			
			newAttackDirectionRotation = Quaternion.LookRotation(attackDirection, axisAttachDirection);
			
			Vector3 rotationAxis = newAttackDirectionRotation * Vector3.right;
			
			// Arc attack angle
			// Horizontal angle
			int multiplyHAngle = Random.Range(0, 2);
			if (multiplyHAngle == 0)
			{
				multiplyHAngle = -1;
			}
			// One random sign is used for both angles. Example: with the defaults,
			// Random.Range(60,120) yields 60 to 119 degrees, and the sign makes that -119 to 119
			// excluding the gap between them.
			float hAngle = multiplyHAngle * Random.Range((int)AttackDirectionVariationHAngleMin, (int)AttackDirectionVariationHAngleMax);
			
			// Vertical angle
			float vAngle = multiplyHAngle * Random.Range((int)AttackDirectionVariationVAngleMin, (int)AttackDirectionVariationVAngleMax);
			
			Quaternion hRotation = Quaternion.AngleAxis(hAngle, Vector3.up);
			Quaternion vRotation = Quaternion.AngleAxis(vAngle, Vector3.right);
			
			// Right-multiplying applies the turns about the rotation's own local up and right
			// axes, not the world axes.
			newAttackDirectionRotation = newAttackDirectionRotation * hRotation;
			newAttackDirectionRotation = newAttackDirectionRotation * vRotation;
			
			attackDirection =  newAttackDirectionRotation * Vector3.forward;
		}

		AttackBaseDirection = attackDirection;
		AttackBaseRotation = newAttackDirectionRotation;

		// FakeTransform is created in Load, so this needs Load to have run.
		FakeTransform.rotation = AttackBaseRotation;
	}
	
	public Vector3 GetAttackStartingPositionForSquadron(BattleSquadron squadron, out Quaternion rotation)
    {
		rotation = Quaternion.identity;

		Vector3 squadronPositionOffset = Vector3.zero;

		// Find the index
		int tileIndex = squadron.BattleFleet.Index;
		
		// Stays 0 when the squadron is not found; no break, so the last matching entry wins.
		int battleSquadronIndexInTile = 0;
		foreach (KeyValuePair<BattleFleet, List<BattleSquadron>> kvp in InvolvedSquadrons)
		{
			if (squadron.BattleFleet == kvp.Key)
			{
				for (int i = 0; i < kvp.Value.Count; i++)
				{
					if (kvp.Value[i] == squadron)
					{
						battleSquadronIndexInTile = i;
					}
				}
			}
		}
		
		// Get a random angle
		int hAngleMultiplier = Random.Range(0, 2);
		if (hAngleMultiplier == 0)
		{
			hAngleMultiplier = -1;
		}
		
		int vAngleMultiplier = Random.Range(0, 2);
		if (vAngleMultiplier == 0)
		{
			vAngleMultiplier = -1;
		}

		// Example: with ArcBaseAngle 10 and index 2, Random.Range(20,30) gives 20 to 29 degrees,
		// so later squadrons in a fleet spread further from the base direction.
		float hAngle = hAngleMultiplier * Random.Range((int)(ArcBaseAngle * battleSquadronIndexInTile), (int)(ArcBaseAngle * (battleSquadronIndexInTile + 1)));
		float vAngle = vAngleMultiplier * Random.Range((int)(ArcBaseAngle * battleSquadronIndexInTile), (int)(ArcBaseAngle * (battleSquadronIndexInTile + 1)));
		
		// The axes are taken in the attack frame, so the spread follows the current attack
		// rotation.
		Quaternion hQuaternion = Quaternion.AngleAxis(hAngle, AttackBaseRotation * Vector3.up); 
		Quaternion vQuaternion = Quaternion.AngleAxis(vAngle, AttackBaseRotation * Vector3.right);
		
		Vector3 directionVec = hQuaternion * AttackBaseDirection;
		directionVec = vQuaternion * directionVec;
		
		// Fleet index 0 starts on one side and every other fleet on the mirrored side, so opposing
		// fleets approach from opposite ends.
		if (tileIndex == 0)
		{
			squadronPositionOffset = directionVec;
		}
		else
		{
			squadronPositionOffset = -directionVec;
		}
		
		// The start point is Position - offset * Radius, so looking along the offset faces the
		// zone center.
		rotation = Quaternion.LookRotation(squadronPositionOffset, AttackBaseRotation * Vector3.up);
		
		Vector3 attackStartingPosition = Position - squadronPositionOffset * Radius;
		
		return attackStartingPosition;
	}

	public void Load(Transform parent)
	{
		FakeGameObject = new GameObject("MeleeFightingZone");
		FakeTransform = FakeGameObject.transform;
		FakeTransform.position = Position;
		FakeTransform.parent = parent;
		BoxCollider boxcollider = FakeGameObject.AddComponent<BoxCollider>();
		// The collider is only sized if AddComponent returned one.
		if (boxcollider != null)
		{
			boxcollider.extents = new Vector3(Radius / 2, Radius / 2, Radius / 2);
		}
	}

	public void Unload()
	{
		InvolvedSquadrons.Clear();
		// The scene object is destroyed but the property still refers to it, so FakeTransform must
		// not be used after this.
		GameObject.Destroy(FakeGameObject);
	}
}
