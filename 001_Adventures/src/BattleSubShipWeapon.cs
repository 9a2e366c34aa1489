using System;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// A gun of a craft, at its dummy: once given a thread, it fires at the module's rate of fire for
/// the firing duration; its shots touch in the proportion of the salvo's shots that touch.
/// </summary>
[Serializable]
public class BattleSubShipWeapon
{
	public Transform Dummy;

	public Object ProjectilePrefab;

	private float firingDuration;
	private float firingMaxDuration;
	private float nextShotCountdown;

	#region Properties

	public float RateOfFire { get; set; }

	public BattleSquadronSubShip SubShip { get; set; }

	public SubShipModule SubShipModule { get; set; }

	public BattleSubShipThread Thread { get; set; }

	#endregion

	#region Methods

	public bool IsFiringFinished()
	{
		// Firing ends only when its time is spent and every projectile of the thread has landed.
		return this.firingDuration >= this.firingMaxDuration && (null == this.Thread || 0 >= this.Thread.ProjectilesInFlight);
	}

	public void LoadPrefabs()
	{
		if (null == this.ProjectilePrefab)
		{
			this.ProjectilePrefab = Resources.Load("Prefabs/Projectiles/" + (string)this.SubShipModule.Name);
		}
	}

	public void PrepareFire(float firingMaxDuration)
	{
		this.firingDuration = 0f;
		this.firingMaxDuration = firingMaxDuration;
		// The first shot comes at a random point within one period, so guns of equal rate do not
		// fire together. At a rate of 2, it comes within 0.5s.
		this.nextShotCountdown = (0f < this.RateOfFire) ? UnityEngine.Random.Range(0f, 1f / this.RateOfFire) : 0f;
	}

	public void UpdateFiring(float deltaTime)
	{
		// A rate of zero or below returns here, before the division by the rate.
		if (null == this.Thread || this.firingDuration >= this.firingMaxDuration || 0f >= this.RateOfFire)
		{
			return;
		}

		this.firingDuration += deltaTime;
		this.nextShotCountdown -= deltaTime;
		// A long frame fires several shots. Adding a period keeps the remainder: at a rate of 10
		// and a 0.25s frame, 2 or 3 shots fire.
		while (0f >= this.nextShotCountdown && this.firingDuration < this.firingMaxDuration)
		{
			this.Fire();
			this.nextShotCountdown += 1f / this.RateOfFire;
		}
	}

	private void Fire()
	{
		if (null == this.ProjectilePrefab || null == this.Dummy)
		{
			return;
		}

		GameObject gameObject = _GameObject.Instantiate(this.ProjectilePrefab) as GameObject;
		if (null == gameObject)
		{
			return;
		}
		gameObject.transform.position = this.Dummy.position;
		gameObject.transform.rotation = this.Dummy.rotation;

		ProjectileSubShip projectile = gameObject.GetComponent<ProjectileSubShip>();
		if (null == projectile)
		{
			projectile = gameObject.AddComponent<ProjectileSubShip>();
		}
		BattleSimulation_SubShipSalvo salvo = this.Thread.Salvo;
		// A salvo with no shots makes every projectile miss.
		float touchRatio = (0 < salvo.ShotsCount) ? (float)salvo.ShotsThatTouchCount / salvo.ShotsCount : 0f;
		projectile.SubShipThread = this.Thread;
		projectile.SubShipReflection = this.SubShipModule.Reflection;
		projectile.DefaultDirection = this.Dummy.forward;
		projectile.DoesHit = UnityEngine.Random.value < touchRatio;
		// The count is read before the increment below, so only a hit fired while nothing is in
		// flight plays the sound.
		projectile.PlaySoundAtImpact = projectile.DoesHit && 0 == this.Thread.ProjectilesInFlight;
		// Lifetime is distance over speed, so 300 units at a speed of 150 gives 2s. A speed of
		// zero or below gives 1s.
		projectile.LifeTime = (0f < this.SubShipModule.Reflection.Speed) ? Vector3.Distance(this.Dummy.position, this.Thread.ImpactPosition) / this.SubShipModule.Reflection.Speed : 1f;
		this.Thread.ProjectilesInFlight++;
	}

	#endregion
}
