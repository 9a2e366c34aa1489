using System;
using System.Collections;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// BattleShipWeapon.
/// An instance of <see cref="_Behaviour"/> to handle salvoes.
/// </summary>
public class BattleShipWeapon : _Behaviour
{
  #region Properties
  /// <summary>
  /// Get or set the battle ship
  /// </summary>
  public BattleShip BattleShip { get; set; }

  /// <summary>
  /// Get the weapon
  /// </summary>
  public BattleSimulation_Weapon Weapon
  {
    get
    {
      return weapon;
    }
    set
    {
      // Prefabs reload only on a change to a non-null weapon. Setting null leaves the loaded
      // prefabs and muzzle flash in place.
      if (value != weapon)
      {
        weapon = value;
        if (weapon != null) LoadPrefabs(null);
      }
    }
  }

  /// <summary>
  /// Get or set the count
  /// </summary>
  public int Count { get; set; }

  /// <summary>
  /// Get or set the index
  /// </summary>
  public int Index { get; set; }

  /// <summary>
  /// Gets the muzzle flash.
  /// </summary>
  /// <value>The muzzle flash.</value>
  public GameObject MuzzleFlash { get; private set; }

  /// <summary>
  /// Gets the muzzle flash emitters.
  /// </summary>
  /// <value>The muzzle flash emitters.</value>
  public ParticleSystem[] MuzzleFlashEmitters { get; private set; }

  /// <summary>
  /// Gets the muzzle flash light.
  /// </summary>
  /// <value>The muzzle flash light.</value>
  public MuzzleFlashLight MuzzleFlashLight { get; private set; }

  /// <summary>
  /// Gets the flash muzzle prefab.
  /// </summary>
  /// <value>The flash muzzle prefab.</value>
  /// <remarks>
  /// Prefab is an abstract placeholder asset for a Unity GameObject and its components. 
  /// It can be instantiated to create a game object that has those components.
  /// </remarks>
  public Object MuzzleFlashPrefab { get; private set; }
  /// <summary>
  /// Gets the projectile prefab.
  /// </summary>
  /// <value>The projectile prefab.</value>
  /// <remarks>
  /// Prefab is an abstract placeholder asset for a Unity GameObject and its components. 
  /// It can be instantiated to create a game object that has those components.
  /// </remarks>
  public Object ProjectilePrefab { get; private set; }

  /// <summary>
  /// Gets the timer.
  /// </summary>
  /// <value>The timer.</value>
  public Timer Timer { get; private set; }

  #endregion
  #region Constructors

  /// <summary>
  /// Initializes a new instance of the <see cref="BattleShipWeapon"/> class.
  /// </summary>
  public BattleShipWeapon()
  {
  }

  #endregion

  #region BattleShipWeapon implementation

  /// <summary>
  /// Ceases the fire.
  /// </summary>
  /// <param name="thread">Thread.</param>
  public void CeaseFire(Thread thread = null)
  {
    // Clearing the thread and counters stops InternalUpdate from firing.
    this.thread = null;
    threadFireCounter = 0;
    threadFireTimer = 0.0f;
  }

  /// <summary>
  /// Loads the prefabs.
  /// </summary>
  public void LoadPrefabs(string alteration = null)
  {
    Diagnostics.Assert(null != Weapon);
    Diagnostics.Assert(null != Weapon.WeaponModule);
    Diagnostics.Assert(null != Weapon.WeaponModule.Reflection);

    // Projectile
    var prefabPath = Weapon.WeaponModule.Reflection.ProjectilesPrefabs.Find(alteration);
    // If the path loads nothing, the module-name path is tried. If both fail, ProjectilePrefab
    // keeps its previous value, and an empty path tries neither.
    if (!string.IsNullOrEmpty(prefabPath))
    {
      var projectilePrefab = Resources.Load(prefabPath);
      if (null == projectilePrefab)
      {
        projectilePrefab = Resources.Load("Prefabs/Projectiles/" + (string)Weapon.WeaponModule.Name);
      }

      if (null != projectilePrefab)
      {
        ProjectilePrefab = projectilePrefab;
      }
    }

    // Muzzle flash
    if (Weapon.WeaponModule.Reflection.MuzzleFlashPrefab != null)
    {
      prefabPath = Weapon.WeaponModule.Reflection.MuzzleFlashPrefab.Path;
      var muzzleFlashPrefab = Resources.Load(prefabPath);
      if (null != muzzleFlashPrefab)
      {
        // The same prefab keeps the existing instance. A new one replaces the old immediately, so
        // only one muzzle flash is ever attached.
        if (muzzleFlashPrefab != MuzzleFlashPrefab)
        {
          MuzzleFlashPrefab = muzzleFlashPrefab;

          if (null != MuzzleFlash)
          {
            _GameObject.DestroyImmediate(MuzzleFlash);
            MuzzleFlash = null;
          }

          MuzzleFlash = _GameObject.Instantiate(MuzzleFlashPrefab) as GameObject;
          if (null != MuzzleFlash)
          {
            MuzzleFlash.transform.parent = transform;
            MuzzleFlash.transform.localPosition = Vector3.zero;
            MuzzleFlash.transform.localRotation = Quaternion.identity;
            MuzzleFlashEmitters = MuzzleFlash.GetComponentsInChildren<ParticleSystem>();
            if (MuzzleFlashEmitters != null)
            {
              foreach (ParticleSystem t in MuzzleFlashEmitters)
              {
                // Emission stays off until FlashMuzzle switches it on.
                t.enableEmission = false;
              }
            }
            MuzzleFlashLight = MuzzleFlash.GetComponentInChildren<MuzzleFlashLight>();
          }
        }
      }
    }
  }

  /// <summary>
  /// Opens the fire.
  /// </summary>
  /// <param name="thread">Thread.</param>
  /// <param name="delay">Delay.</param>
  public void OpenFire(Thread thread, float delay = 0.0f)
  {
    // A disabled weapon or a null thread is ignored and leaves the current thread untouched.
    if (!enabled)
    {
      return;
    }

    if (thread == null)
    {
      return;
    }

    try
    {
      if (this.thread != null)
      {
        // Any running salvo is stopped before the new one takes over.
        CeaseFire(this.thread);
      }

      Diagnostics.Assert(null != Weapon);
      Diagnostics.Assert(null != Weapon.WeaponModule);
      Diagnostics.Assert(null != Weapon.WeaponModule.Reflection);

      this.thread = thread;

      // The salvo fires at least Count shots: Count 2 with 3 projectiles per salvo gives 3.
      threadFireCounter = Math.Max(Count, Weapon.WeaponModule.Reflection.NumberOfProjectilesPerSalvo);
      // The first shot waits for the delay, and later ones are BoardSideFireDelay apart.
      threadFireTimer = delay;

      var target = this.thread.Target;

      // Extrapolate the firing based on the current flight speed and assumed flight time : 
      // The projectile is expected to touch the ship one thread duration from now
      float projectedDistance = target.FlightDistance + 1.0f * (target.BattleFleet.FlightSpeed * this.thread.Duration);

      // Retrieve the coordinates of the extrapolated position
      Vector3 position;
      Quaternion rotation;
      // Aim point: FlightDistance 100, FlightSpeed 5 and Duration 4 give a spline distance of 120.
      target.BattleFleet.BattleSpline.ArcSplinePosition(projectedDistance, out position, out rotation);

      // Apply the BattleShip's formation position

      var formationPosition = Vector3.Scale(target.FormationPosition.GetPosition(), target.BattleFleet.BattleFormation.Formation.AxisRatio);

      // Only the x and y formation offsets are applied, both in the spline's rotated frame.
      position += rotation * Vector3.up * formationPosition.y;
      position += rotation * Vector3.right * formationPosition.x;
      
      this.thread.TargetPosition = position;
    }
    catch
    {
      // Any exception drops the thread, so the counter and timer set above never lead to a shot.
      this.thread = null;
    }
  }

  /// <summary>
  /// Unload this instance.
  /// </summary>
  public void Unload()
  {
    // Weapon is cleared through its setter, which does not reload anything for null.
    BattleShip = null;
    thread = null;
    Weapon = null;
  }

  #endregion

  #region Private members

  private BattleSimulation_Weapon weapon;

  private Thread thread;

  private float threadFireCounter;
  private float threadFireTimer;

  private _AudioSource audioSource;

  #endregion

  #region Internal Methods

  /// <summary>
  /// Internals the update.
  /// </summary>
  /// <param name="elapsedTime">Elapsed time.</param>
  internal virtual void InternalUpdate(float elapsedTime)
  {
    if (thread != null)
    {
      // A zero or negative elapsed time never advances the salvo.
      if (0 < elapsedTime)
      {
        threadFireTimer -= elapsedTime;
        if (0 >= threadFireTimer)
        {
          // One shot per update at most. Because the delay is added rather than assigned, a
          // backlog fires on the following updates.
          Fire();
        }
      }
    }
  }

  /// <summary>
  /// Raises the disabled event.
  /// </summary>
  protected virtual void OnDisabled()
  {
    CeaseFire(null);
  }

  /// <summary>
  /// Start this instance.
  /// </summary>
  protected override IEnumerator Start()
  {
    yield return StartCoroutine(base.Start());

    ITimeService timeService = _Services.GetService<ITimeService>();
    // Timer is exposed for others, and InternalUpdate uses the elapsed time its caller passes.
    Timer = timeService.Timers[1];

    // Fire plays through this source, so firing relies on Start having finished.
    audioSource = gameObject.AddComponent<_AudioSource>();
  }

  #endregion

  #region Private Members

  /// <summary>
  /// Fire this instance.
  /// </summary>
  private void Fire()
  {
    if (thread == null)
    {
      return;
    }

    if (null == thread.Target)
    {
      CeaseFire(null);
      return;
    }

    if (0 < threadFireCounter)
    {
      var weaponClass = (string)thread.Salvo.BattleSimulationWeapon.WeaponClass;
      var weaponModuleName = (string)thread.Salvo.WeaponModule.Name;
      string audioPath; 
      // Directed ships use the Focus set. Class X with module Y gives
      // "BattleScenes/Weapons_Focus/X_Focus/Y_Shot_Focus" instead of
      // "BattleScenes/Weapons/X/Y_Shot".
      if (this.BattleShip.Directed)
      {
        audioPath = "BattleScenes/Weapons_Focus/" + weaponClass + "_Focus/" + weaponModuleName + "_Shot_Focus";
      }
      else
      { 
        audioPath = "BattleScenes/Weapons/" + weaponClass + "/" + weaponModuleName + "_Shot";
      }
      audioSource.Orientation = BattleShip.BattleFleet.Orientation;

      // Play one note, with default resource (computed in 3D)
      // Note that it will get volume correction from Fleet and incursion
      
      audioSource.Play(
        audioPath,
        _AudioSource.PlayingMode.Normal);

      // The counter drops even if no projectile spawns, so a missing prefab still uses up the
      // salvo's shots.
      var projectile = SpawnProjectile();
      if (null != projectile)
      {
        FlashMuzzle();

        // The projectile will hit : lock it 
        if (thread.Salvo.WillTouch)
        {
          Diagnostics.Assert(null != thread.Target);
          Diagnostics.Assert(null != thread.Target.BattleShipDefenses);

          // The target's defenses are handed only projectiles of touching salvoes, and they decide
          // whether to track them.
          thread.Target.BattleShipDefenses.Lock(projectile);
        }
      }

      threadFireCounter--;
      if (0 < threadFireCounter)
      {
        Diagnostics.Assert(Weapon.WeaponModule.Reflection.BoardSideFireDelay >= 0);
        // Adding keeps any overshoot from this update in the timing of the next shot.
        threadFireTimer += Weapon.WeaponModule.Reflection.BoardSideFireDelay;
      }
    }
  }

  /// <summary>
  /// Flashs the muzzle.
  /// </summary>
  private void FlashMuzzle()
  {
    // Without emitters the light doesn't flash either.
    if (MuzzleFlashEmitters != null)
    {
      if (thread != null)
      {
        // The flash points at the extrapolated TargetPosition, not at the ship's current position.
        MuzzleFlash.transform.forward = Vector3.Normalize(thread.TargetPosition - transform.position);
      }

      for (int i = 0; i < MuzzleFlashEmitters.Length; i++)
      {
        MuzzleFlashEmitters[i].enableEmission = true;
        MuzzleFlashEmitters[i].Play();
      }

      if (null != MuzzleFlashLight)
      {
        MuzzleFlashLight.Flash();
      }
    }
  }

  /// <summary>
  /// Spawns the projectile.
  /// </summary>
  /// <returns>The projectile.</returns>
  private Projectile SpawnProjectile()
  {
    if (null == ProjectilePrefab)
    {
      return null;
    }

    var projectileGO = _GameObject.Instantiate(ProjectilePrefab) as GameObject;
    if (null != projectileGO)
    {
      var projectile = projectileGO.GetComponentInChildren<Projectile>();

      if (null != projectile)
      {
        projectile.Reflection = Weapon.WeaponModule.Reflection;
        // Thread must be set before Lock, whose defenses assert it is non-null.
        projectile.Thread = thread;
        projectile.transform.position = transform.position;
        projectile.transform.forward = transform.forward;

        Renderer laserShader = projectile.GetComponent<Renderer>();
         if (laserShader != null && laserShader.material != null)
         {
          laserShader.material.SetVector("_wsStart", transform.position);
           laserShader.material.SetVector("_wsLaserDir", Vector3.Normalize(thread.TargetPosition - transform.position));
         }
        
        return projectile;
      }

      // An instance without a Projectile component is destroyed at once, and the shot spawns
      // nothing.
      _GameObject.DestroyImmediate(projectileGO);
    }

    return null;
  }

  #endregion
}
