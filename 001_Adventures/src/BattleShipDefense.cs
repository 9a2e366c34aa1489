/*
 * One defense unit on a ship, keeping a list of the projectiles it watches. While enabled, it asks
 * Track each frame how to handle them. Watch adds a projectile and re-enables the component, and
 * Update drops destroyed or handled projectiles, disabling the component once the list is empty so
 * that an idle unit gets no updates. The base Lock and Track return Withdraw and Busy;
 * BattleShipDefenses adds subclasses by weapon class name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

public class BattleShipDefense : _Behaviour
{
    /// <summary>
    /// In BattleShipDefenses.Lock, DealtWith and Ignore end the search for a unit, and any other
    /// answer sends this unit to the back of the queue. In Update, DealtWith destroys the
    /// projectile and Busy stops the frame's loop.
    /// </summary>
    public enum Response
    {
        Busy,
        DealtWith,
        Ignore,
        Tracking,
        Withdraw,
    }

    /// <summary>
    /// Set in Start to the half-diagonal of the nearest collider's bounds.
    /// </summary>
    public float Range;
    public BattleShip BattleShip { get; set; }
    public BattleSimulation_Defense Defense { get; set; }
    public ReadOnlyCollection<Projectile> Projectiles { get { return projectiles.AsReadOnly(); } }
    private List<Projectile> projectiles = new List<Projectile>(); // each defense unit has a queue of them

    public virtual Response Lock(Projectile projectile)
    {
        return Response.Withdraw;
    }

    public void Unload()
    {
        this.BattleShip = null;
        this.Defense = null;
        projectiles.Clear();
    }

    protected virtual void ReleaseWatch(Projectile projectile)
    {
        if (projectiles.Contains(projectile))
        {
            if (null != projectile)
            {
            }
            projectiles.Remove(projectile);
        }
    }

    /// <summary>
    /// Walks up the parents until a collider is found: extents (3,4,0) give a Range of 5.
    /// </summary>
    protected override IEnumerator Start()
    {
        yield return StartCoroutine(base.Start());

        Transform parent = transform;
        Collider collider = parent.gameObject.GetComponent<Collider>();
        while ((null == collider) && (null != parent.parent))
        {
            parent = parent.parent;
            collider = parent.gameObject.GetComponent<Collider>();
        }

        Diagnostics.Assert(null != collider);
        this.Range = collider.bounds.extents.magnitude;
    }

    protected virtual Response Track(Projectile projectile)
    {
        return Response.Busy;
    }

    /// <summary>
    /// At most one projectile is released per frame because of the break after each release.
    /// Projectiles without a Thread are skipped, and Tracking or Withdraw answers move on to the
    /// next one.
    /// </summary>
    protected virtual void Update()
    {
        for (int i = 0; i < Projectiles.Count; ++i)
        {
            Projectile projectile = Projectiles[i];

            if (null == projectile)
            {
                ReleaseWatch(projectile);
                break;
            }

            if (projectile.Destroyed)
            {
                ReleaseWatch(projectile);
                break;
            }

            if (projectile.Thread == null)
            {
                continue;
            }

            Response response = this.Track(projectile);
            if (Response.DealtWith == response)
            {
                projectile.Destroy();
                ReleaseWatch(projectile);
                break;
            }

            if (Response.Ignore == response)
            {
                ReleaseWatch(projectile);
                break;
            }

            if (Response.Busy == response)
            {
                break;
            }
        }

        if (0 == Projectiles.Count)
        {
            this.enabled = false;
        }
    }

    /// <summary>
    /// Adding an already watched projectile does nothing, and the component is re-enabled so that
    /// Update resumes.
    /// </summary>
    protected void Watch(Projectile projectile)
    {
        Diagnostics.Assert(null != projectile);

        if (false == projectiles.Contains(projectile))
        {
            projectiles.Add(projectile);

            if (false == this.enabled)
            {
                this.enabled = true;
            }
        }
    }
}
