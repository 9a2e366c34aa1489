/*
 * A Garnison tagged Escort whose rally point is the orbit of the allied fleet passed in.
 */
using UnityEngine;

public class Escort : Garnison 
{
    public const string EscortTag = "Escort";

    public Escort(Empire owner, DefenseZone defenseZone, Fleet allied) 
        : base(owner, EscortTag, allied.Orbit, false)
    {
        
    }

    public override string Name
    {
        get
        {
            return EscortTag;
        }
    }
}
