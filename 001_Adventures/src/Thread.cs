/*
 * Traces a curved path from a weapon, or a stored start, toward a target. LerpByTime normalises
 * time by Duration, and LerpByPercent nests two lerps with TargetPosition as the middle control
 * point and the offset target position as the end point.
 */
using UnityEngine;

public class Thread {	
	
	private Vector3 from;
	
	private Vector3 to;
	
	public Thread (){}
	
	public BattleShipWeapon BattleShipWeapon {
		get;
		set;
	}
		
	public float Duration {
		get;
		set;
	}
	

	public Vector3 Offset {
		get;
		set;
	}
	
	public Vector3 OffsetTargetPosition {
		get {
			// The offset is applied along the target's own axes, so it follows the target's
			// rotation.
			return this.TargetTransform.position + (this.TargetTransform.right * this.Offset.x) + (this.TargetTransform.up * this.Offset.y) + (this.TargetTransform.forward * this.Offset.z);
		}
	}
	
	
	private Vector3 From {
		get {
			// With a weapon set, each read refreshes from the weapon's current position, so the
			// start point follows it.
			if(null != this.BattleShipWeapon) {
				this.from = this.BattleShipWeapon.transform.position;
			}
			return this.from;
		}
		set {
			this.from = value;
		}
	}

	public BattleSimulation_Salvo Salvo {
		get;
		set;
	}
	
	public BattleShip Target {
		get;
		set;
	}
	
	public Vector3 TargetPosition {
		get;
		set;
	}
	
	public Transform TargetTransform {
		get;
		set;	
	}

	private Vector3 To {
		get {
			return this.TargetPosition;
		}
	}
	
	public void Shutdown() {
		this.BattleShipWeapon = null;
		this.Salvo = null;
		this.Target = null;
	}
	
	/**
	 * Returns the position of the thread based in given time between [0... duration] 
	 */
	public Vector3 LerpByTime (float time)
	{
		// Clamped to [0,1]: with a Duration of 2, time 1 gives 0.5 and time 5 gives 1.
		time = System.Math.Min(1.0f, System.Math.Max(0.0f, time/this.Duration));
		return this.LerpByPercent(time);
	}

	
	/**
	* Returns the position of the thread based in the percentage of the path between [0... 1] 
	*/
	public Vector3 LerpByPercent (float time)
	{
		// At 0 this returns From and at 1 the offset target; at 0.5 it gives 0.5 From + 0.25 To +
		// 0.25 offset target.
		var ret = this.OffsetTargetPosition;
		ret = Vector3.Lerp(this.To, ret, time);
		ret = Vector3.Lerp(this.From, ret, time);
		return ret;
	}
}
