/*
 * Flies a projectile each frame until its life ends, then plays its destruction and removes the
 * object. Start reads the shot's path data from Thread when one is set and launches the "Flight"
 * coroutine. FSM_Flight either follows Thread's interpolated path or, with no Thread, moves
 * straight ahead at Reflection.Speed. Destroy sets the destroyed flag, which ends the flight loop,
 * and posts "Destruction", the name matching FSM_Destruction. That routine spawns the hit effect
 * only when DoesHit is true, then waits for particles to die out before destroying the object.
 */
using System.Collections;
using UnityEngine;


public class Projectile : _Behaviour
{
    public Object HitPrefab;
    protected StaticString weaponClass;
    protected StaticString moduleName;
    protected Transform myTransform;

    protected bool destroyed;

    /// <summary>
    /// Copied from Thread in Start so the hit effect can still be attached after Thread is cleared
    /// during flight.
    /// </summary>
    private Transform dummyTarget;
    private BattleShip battleShipTarget;
    public bool WaitForParticlesExtinction = true;

    public bool Destroyed { get { return destroyed; } }

    public bool DoesHit { get; set; }

    public float LifeTime { get; internal set; }

    public WeaponModule.WeaponReflection Reflection { get; set; }

    public float StartTime { get; internal set; }

    public Thread Thread { get; set; }

    public Timer Timer { get; internal set; }
    
    /// <summary>
    /// Seconds elapsed on the shared timer since Start; it stops advancing while that timer is
    /// paused.
    /// </summary>
    protected float Time { get { return this.Timer.Value - StartTime; } }

    public virtual void Destroy(Transform attachement = null)
    {
        // The guard makes repeated calls harmless, so only the first call posts the state change.
        if (!destroyed)
        {
            destroyed = true;
            PostStateChange("Destruction", attachement);
        }
    }

    /// <summary>
    /// Scales speed only on the straight-line path used when Thread is null.
    /// </summary>
    private float speedModifier = 1f;

    protected override void Awake()
    {
        base.Awake();
        DoesHit = false;
        myTransform = gameObject.transform;
    }

    protected virtual void Start()
    {
        ITimeService timeService = _Services.GetService<ITimeService>();
        // StartTime and every later Time reading use this one timer, so it must be set before the
        // coroutine begins.
        Timer = timeService.Timers[1];
        StartTime = Timer.Value;
        LifeTime = 10f;
        if (Thread != null)
        {
            // The 25% margin lets the Duration check in FSM_Flight end a threaded shot first; for
            // example, a duration of 4 gives a lifetime of 5.
            LifeTime = Thread.Duration * 1.25f;
            dummyTarget = Thread.TargetTransform;
            battleShipTarget = Thread.Target;
        }
        speedModifier = Random.Range(0.8f, 1.2f);
        StartCoroutine(FiniteStateMachine("Flight"));
        if (Thread != null)
        {
            weaponClass = Thread.Salvo.BattleSimulationWeapon.WeaponClass;
            moduleName = Thread.Salvo.BattleSimulationWeapon.WeaponModule.Name;
        }
    }

    // States

    protected virtual IEnumerator FSM_Destruction(params object[] parameters)
    {
        if (DoesHit)
        {
            SpawnHitPrefab();
        }

        if (WaitForParticlesExtinction)
        {
            // Turning emission off lets particles already spawned fade out naturally instead of
            // vanishing.
            ParticleEmitter[] particleEmitters = GetComponentsInChildren<ParticleEmitter>();
            for (int index = 0; index < particleEmitters.Length; index++)
            {
                particleEmitters[index].emit = false;
            }
            LifeTime = 0f;

            TrailRenderer[] trailRenderers = GetComponentsInChildren<TrailRenderer>();
            for (int index = 0; index < trailRenderers.Length; ++index)
            {
            }

            // Yields frame by frame until every emitter has no live particles left.
            for (int index = 0; index < particleEmitters.Length; index++)
            {
                while (0 != particleEmitters[index].particleCount)
                {
                    yield return null;
                }
            }
            while (0f < LifeTime)
            {
                LifeTime -= Timer.Delta;
                yield return null;
            }
        }

        // Reached only after every emitter is empty, or at once when WaitForParticlesExtinction is
        // false.
        _GameObject.Destroy(gameObject);
    }

    protected virtual IEnumerator FSM_Flight()
    {
        while (!destroyed)
        {
            if (!Timer.Paused)
            {
                float time = Time;
                if (LifeTime <= time)
                {
                    // The rest of this frame's movement still runs; the loop exits on its next
                    // check of destroyed.
                    Destroy();
                }
                float elapsedTime = Timer.Delta;
                if (Thread == null)
                {
                    Vector3 referencePosition = (myTransform.position + myTransform.forward * Reflection.Speed * speedModifier * elapsedTime);
                    Track(referencePosition);
                }
                else
                {
                    try
                    {
                        Vector3 referencePosition = Thread.LerpByTime(time);
                        Track(referencePosition);

                        if (Thread.Duration <= time)
                        {
                            // Clearing Thread here means later calls to Track no longer use
                            // OffsetTargetPosition as a fallback.
                            Thread = null;
                            Destroy();
                        }
                    }
                    catch
                    {
                        // With Thread cleared, later frames move in a straight line using
                        // Reflection.Speed.
                        Thread = null;
                    }
                }
            }
            yield return null;
        }
    }

    protected virtual void Track(Vector3 position)
    {
        Vector3 reference = position - myTransform.position;
        float mag = reference.sqrMagnitude;
        // Turns toward the new point only when it differs from the current position, because there
        // is no direction to face for a zero offset.
        if (0f < mag)
        {
            myTransform.LookAt(position);
        }
        else if (Thread != null)
        {
            myTransform.LookAt(Thread.OffsetTargetPosition);
        }
        myTransform.position = position;
    }

    // Utils

    protected virtual void SpawnHitPrefab()
    {
        // The effect is skipped when there is no target anchor, no prefab, or the target ship is
        // already destroyed.
        if (dummyTarget != null && HitPrefab != null && !battleShipTarget.Destroyed)
        {
            GameObject hitEffect = Instantiate(HitPrefab) as GameObject;
            if (hitEffect != null)
            {
                ISoundService soundService = _Services.GetService<ISoundService>();
                Diagnostics.Assert(null != soundService);

                string sound;
                if (battleShipTarget.Directed)
                {
                    // Directed targets use the "Focus" sound set; both paths are built from the
                    // weapon class and module name read in Start.
                    sound = "BattleScenes/Environment/Impacts_Focus/" + (string)weaponClass + "_Focus/" + (string)moduleName + "_Impact_Focus";
                }
                else
                {
                    sound = "BattleScenes/Environment/Impacts/" + (string)weaponClass + "/" + (string)moduleName + "_Impact";
                }

                soundService.PlaySound(sound, myTransform.position);


                AutoDestructParticule autoDestructParticule = hitEffect.AddComponent<AutoDestructParticule>();
                Diagnostics.Assert(autoDestructParticule != null, "[Projectile] FSM_Destruction : autoDestructParticule instance is null.");
                // Parenting at zero local offset keeps the effect on the target as it moves.
                hitEffect.transform.parent = dummyTarget;
                hitEffect.transform.localPosition = Vector3.zero;
                hitEffect.transform.localRotation = Quaternion.identity;
            }
        }

    }


}
