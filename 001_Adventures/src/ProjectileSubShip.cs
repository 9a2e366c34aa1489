/*
 * Flies a sub-ship projectile toward a per-projectile point near SubShipThread's impact target, or
 * straight along DefaultDirection when it is set to miss. Start sets up timing and a randomized
 * lifetime. When the impact transform is gone, it destroys the projectile as a miss before flight
 * begins; otherwise it starts the "Flight" coroutine. A missing projectile also gathers its
 * fadable materials, which FSM_Flight fades once FadingStartTime has passed. Each projectile ends
 * by calling Destroy and then reporting to SubShipThread.OnProjectileDestruction whether it hit.
 * SpawnHitPrefab places the impact effect, with an optional sound, at the same offset.
 */
using System.Collections;
using UnityEngine;
using System.Collections.Generic;

public class ProjectileSubShip : Projectile
{
    public BattleSubShipThread SubShipThread { get; set; }
    public SubShipModule.SubShipReflection  SubShipReflection { get; set; }
    public Vector3 TargetOffset { get; set; }
    public Vector3 DefaultDirection { get; set; }
    public float FadingLifeTimeRatio = 0.6f;
    /// <summary>
    /// With the default ratio of 0.6 and a lifetime of 10, fading begins 6 seconds after Start.
    /// </summary>
    public float FadingStartTime { get { return LifeTime * FadingLifeTimeRatio; } }
    /// <summary>
    /// A fraction of LifeTime, not seconds: 0.25 lets Start stretch or shrink the lifetime by up to
    /// 25%.
    /// </summary>
    public float LifeTimeAbsoluteDelayMax = 0.25f;
    public bool PlaySoundAtImpact { get; set; }

    public override void Destroy(Transform attachement = null)
    {
        base.Destroy(attachement);
    }

    /// <summary>
    /// Does not call base.Start, so LifeTime keeps whatever was assigned before Start instead of
    /// the base default of 10, and Thread stays unused.
    /// </summary>
    protected override void Start()
    {
        ITimeService timeService = _Services.GetService<ITimeService>();
        Timer = timeService.Timers[1];
        StartTime = Timer.Value;

        weaponClass = SubShipThread.Salvo.BattleSimulationSubShip.SubShipClass;
        moduleName = SubShipThread.Salvo.BattleSimulationSubShip.SubShipModule.Name;

        // For example, a lifetime of 8 with a random factor of -0.1 becomes 7.2; the overall range
        // is 6 to 10.
        LifeTime += LifeTime * UnityEngine.Random.Range(-LifeTimeAbsoluteDelayMax,LifeTimeAbsoluteDelayMax);

        TargetOffset = Random.insideUnitSphere;

        // the behavior of FSM_Flight needs a target
        // if we have no targetTransform (the subSHip was destroyede before
        // the projectiles reach their targetTransform
        // then destroy the projectile without any particle effect and
        // consider it as it has missed (ie is has not hit ;)
        if (SubShipThread.ImpactTransform != null)
        {
            // the offset has to be orthogonal (in the plane perpendicular to the torpedoEnd->Target vector)
            // to avoid the projectiles to pass to the other side of the target and came back (would be bad)
            TargetOffset = Vector3.Cross(SubShipThread.ImpactTransform.forward,
                                         Vector3.Cross(TargetOffset, SubShipThread.ImpactTransform.forward));
            // The perpendicular part of a unit-sphere sample has length at most 1, so the offset
            // stays within ImpactOffsetRadius of the impact point.
            TargetOffset *= SubShipThread.ImpactOffsetRadius;

            StartCoroutine(FiniteStateMachine("Flight"));
        }
        else
        {
            // Forcing a miss means FSM_Destruction spawns no hit effect, and the material
            // collection below runs for this projectile.
            DoesHit = false;
            Destroy();
            SubShipThread.OnProjectileDestruction(this,false);
        }

        if (!DoesHit)
        {
            // Only missing projectiles fade, so hitting ones skip collecting materials.
            materialsToFade = new List<Material>();
            MeshRenderer meshModel = GetComponentInChildren<MeshRenderer>();
            // Renderer.materials returns instances owned by this renderer, so fading them leaves
            // other projectiles untouched.
            for (int i = 0; i < meshModel.materials.Length; i++)
            {
                if (meshModel.materials[i].HasProperty("_TintColor"))
                {
                    materialsToFade.Add(meshModel.materials[i]);
                }
            }

            TrailRenderer trailRenderer = GetComponentInChildren<TrailRenderer>();
            if (trailRenderer != null)
            {
                for (int i = 0; i < trailRenderer.materials.Length; i++)
                {
                    if (trailRenderer.materials[i].HasProperty("_TintColor"))
                    {
                        materialsToFade.Add(trailRenderer.materials[i]);
                    }
                }
            }

            ParticleEmitter[] particleEmitters = GetComponentsInChildren<ParticleEmitter>();

            for (int i = 0; i < particleEmitters.Length; i++)
            {
                for (int j = 0; j < particleEmitters[i].renderer.materials.Length; j++)
                {
                    // Particle materials are matched on FadeAttenuation, and UpdateFading drives
                    // that property instead of a tint alpha.
                    if (particleEmitters[i].renderer.materials[j].HasProperty("FadeAttenuation"))
                    {
                        materialsToFade.Add(particleEmitters[i].renderer.materials[j]);
                    }
                }
            }
        }
    }

    // States

    protected override IEnumerator FSM_Flight()
    {
        while (!destroyed)
        {
            if (!Timer.Paused)
            {
                float time = Time;
                if (LifeTime <= time)
                {
                    // Expiry always counts as a miss, even for a projectile that was meant to hit.
                    Destroy();
                    SubShipThread.OnProjectileDestruction(this,false);
                }
                else if (DoesHit)
                {
                    // ImpactPosition is read every frame, so the projectile keeps homing on a
                    // moving target.
                    Vector3 targetPosition = SubShipThread.ImpactPosition + TargetOffset;
                    Vector3 directionWanted = (targetPosition - myTransform.position);
                    float remainingDistance = directionWanted.magnitude;
                    directionWanted = Vector3.Normalize(directionWanted);

                    float currentSpeed = SubShipReflection.Speed;
                    // Capping the step at the remaining distance prevents overshoot; for example,
                    // a speed of 20 with a delta of 0.05 moves 1 unit, but only 0.8 when 0.8
                    // remains.
                    float distanceToReachThisFrame = Mathf.Min(currentSpeed * Timer.Delta, remainingDistance);

                    myTransform.position += directionWanted * distanceToReachThisFrame;
                    myTransform.rotation = Quaternion.LookRotation(directionWanted, myTransform.up);

                    remainingDistance -= distanceToReachThisFrame;

                    // Within 0.5 units after this step counts as arrival; this is the only place a
                    // hit is reported.
                    if (remainingDistance < 0.5f)
                    {
                        Destroy();
                        SubShipThread.OnProjectileDestruction(this,true);
                    }
                }
                else
                {
                    float currentSpeed = SubShipReflection.Speed;
                    myTransform.position = myTransform.position + DefaultDirection * currentSpeed * Timer.Delta;
                    myTransform.rotation = Quaternion.LookRotation(DefaultDirection, myTransform.up);

                    if (time >= FadingStartTime)
                    {
                        // The ratio is divided by the full LifeTime, not by the fading span, so it
                        // reaches only 0.4 at expiry; for example, at 8 seconds into a 10-second
                        // life it is 0.2.
                        float fadingRatio = (time - FadingStartTime) / LifeTime;

                        UpdateFading(fadingRatio);
                    }
                }
            }
            yield return null;
        }
    }

    protected override void SpawnHitPrefab()
    {
        if (SubShipThread != null)
        {
            GameObject hitEffect = Instantiate(HitPrefab) as GameObject;

            if (hitEffect != null)
            {
                if (PlaySoundAtImpact)
                {
                    ISoundService soundService = _Services.GetService<ISoundService>();
                    Diagnostics.Assert(null != soundService);

                    string sound;
                    if (SubShipThread.Target.Directed)
                    {
                        sound = "BattleScenes/Weapons/Bombers/Bombers_Torpedo_Impact_Focus_01";
                    }
                    else
                    {
                        sound = "BattleScenes/Weapons/Bombers/Bombers_Torpedo_Impact_01";
                    }

                    soundService.PlaySound(sound, myTransform.position);
                }

                AutoDestructParticule autoDestructParticule = hitEffect.AddComponent<AutoDestructParticule>();
                Diagnostics.Assert(autoDestructParticule != null, "[Projectile] FSM_Destruction : autoDestructParticule instance is null.");
                // The effect is parented to the impact transform at TargetOffset so that it
                // follows the target.
                hitEffect.transform.parent = SubShipThread.ImpactTransform;
                hitEffect.transform.localPosition = TargetOffset;
                hitEffect.transform.localRotation = Quaternion.identity;
            }
        }
    }

    /// <summary>
    /// Filled in Start only for missing projectiles; UpdateFading is reached only on that same
    /// path.
    /// </summary>
    List<Material> materialsToFade;

    private void UpdateFading(float fadingRatio)
    {
        for (int i = 0; i < materialsToFade.Count; i++)
        {
            if (materialsToFade[i] != null)
            {
                if (materialsToFade[i].HasProperty("_TintColor"))
                {
                    Color color = materialsToFade[i].GetColor("_TintColor");
                    // The reduction compounds because each frame scales the current alpha again,
                    // so tint fades faster than the linear ratio.
                    color.a = color.a * (1 - fadingRatio);
                    materialsToFade[i].SetColor("_TintColor", color);
                }
                else if (materialsToFade[i].HasProperty("FadeAttenuation"))
                {
                    // FadeAttenuation is set directly, not compounded, so it goes from 1 down to
                    // about 0.6 by expiry.
                    materialsToFade[i].SetFloat("FadeAttenuation", 1- fadingRatio);
                }
            }
        }
    }
}
