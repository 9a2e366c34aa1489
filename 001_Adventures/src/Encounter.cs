/*
 * Models one battle at a star system between an attacking side and a defending side, built from a
 * mail whose body names the encounter, the orbit, the empires and the fleets. The constructor
 * parses the body, and any exception raised along the way marks the encounter Broken with a WhoAmI
 * of -1 instead of propagating. Lock must come before Unlock. Lock registers the encounter on the
 * orbit, sets each empire's encounter bit, interrupts the fleets, stamps the network time and
 * creates PendingEncounters. Unlock reverses these steps, and only when the encounter is locked.
 */
using System;
using System.Collections.Generic;

public class Encounter
{
    // MEMBERS
    public const int Attacker = 0;
    /// <summary>
    /// Attacker and Defender are the positions of the two sides in Actors, and Side mirrors them.
    /// </summary>
    public const int Defender = 1;

    public enum Mode
    {
        Undefined,
        Interactive,
        Simulated
    } ;

    /// <summary>
    /// The side of an actor, as its index in Actors.
    /// </summary>
    public enum Side
    {
        Attacker = Encounter.Attacker,
        Target = Encounter.Defender
    }

    /// <summary>
    /// Represents a fighting consortium.
    /// </summary>
    public class Actor
    {
        public Empire Empire
        {
            get;
            private set;
        }

        /// <summary>
        /// Maps each fleet of the side to its text from the mail: empty for the attacker's single
        /// fleet, and the whole comma entry for each defender fleet.
        /// </summary>
        public Dictionary<Fleet, string> Fleets
        {
            get;
            set;
        }

        public Mode Mode
        {
            get;
            set;
        }

        public Actor(Empire empire)
        {
            this.Empire = empire;
            this.Mode = Mode.Undefined;
        }
    } ;

    /// <summary>
    /// The body holds three parts split by ';': "id,orbit,attacker,defender", then the attacker's
    /// fleet index, then defender entries separated by '&amp;', each with three comma fields whose
    /// first is a fleet index. For "e1,3,0,2;5;4,a,b", the orbit is star system 3, empire 0 attacks
    /// with its fleet 5, and empire 2 defends with its fleet 4.
    /// </summary>
    public Encounter(Mail mail)
    {
        const bool Ready = true;
        Diagnostics.Assert(null != mail);

        IGameService gameService = _Services.GetService<IGameService>();
        Diagnostics.Assert(null != gameService);
        Diagnostics.Assert(Ready == gameService.Ready);
        try
        {
            // Parse the mail.
            this.Actors = new Actor[2];
            string[] encounterParaList = mail.Body.Split( new char[] { ';' } );
            Diagnostics.TAssert(3 == encounterParaList.Length);
            Diagnostics.TAssert(String.IsNullOrEmpty(encounterParaList[0]) == false);
            string[] splittedEncounter = encounterParaList[0].Split( new char[] { ',' } );
            this.ID = splittedEncounter[0];
            int orbitID = Int32.Parse( splittedEncounter[1] );
            Diagnostics.TAssert(0 <= orbitID && orbitID < gameService.Game.Galaxy.StarSystems.Length);
            this.Orbit = gameService.Game.Galaxy.StarSystems[orbitID];
            int attacker = Int32.Parse( splittedEncounter[2] );
            Diagnostics.TAssert(0 <= attacker && attacker < gameService.Game.Galaxy.Empires.Length);
            this.Actors[0] = new Actor(gameService.Game.Galaxy.Empires[attacker]);
            int defender = Int32.Parse( splittedEncounter[3] );
            Diagnostics.TAssert(0 <= defender && defender < gameService.Game.Galaxy.Empires.Length);
            this.Actors[1] = new Actor(gameService.Game.Galaxy.Empires[defender]);
            Diagnostics.TAssert(String.IsNullOrEmpty(encounterParaList[1]) == false);
            int attackerfleetID = Int32.Parse( encounterParaList[1] );
            Diagnostics.TAssert(0 <= attackerfleetID && attackerfleetID < this.Actors[0].Empire.DepartmentOfDefense.Fleets.Count);
            this.Actors[0].Fleets = new Dictionary<Fleet, string>();
            this.Actors[0].Fleets.Add(this.Actors[0].Empire.DepartmentOfDefense.Fleets[attackerfleetID], String.Empty);
            Diagnostics.TAssert(String.IsNullOrEmpty(encounterParaList[2]) == false);
            string[] defenderFleetIDList = encounterParaList[2].Split( new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries );
            Diagnostics.TAssert(defenderFleetIDList.Length != 0);
            this.Actors[1].Fleets = new Dictionary<Fleet, string>();
            foreach (string defenderFleetID in defenderFleetIDList)
            {
                string[] splittedDefenderFleet = defenderFleetID.Split( new char[] { ',' } );
                Diagnostics.TAssert(3 == splittedDefenderFleet.Length);
                int fleetID = Int32.Parse( splittedDefenderFleet[0] );
                Fleet fleet = this.Actors[1].Empire.DepartmentOfDefense.Fleets[fleetID];
                this.Actors[1].Fleets.Add( fleet, defenderFleetID );
            }
            // WhoAmI becomes the side whose empire index equals the mail's recipient, so each
            // client knows which side it plays.
            this.WhoAmI = -1;
            for (int actor = 0; actor < this.Actors.Length; ++actor)
            {
                if (this.Actors[actor].Empire.Index == mail.To)
                {
                    this.WhoAmI = actor;
                    break;
                }
            }
            Diagnostics.TAssert(-1 != this.WhoAmI);
        }
        catch
        {
            this.Broken = true;
            this.WhoAmI = -1;
        }
    }

    public bool Active
    {
        get; set;
    }

    public Actor[] Actors
    {
        get; private set;
    }

    public bool Broken
    {
        get; private set;
    }

    public bool Host
    {
        get; set;
    }

    public string ID
    {
        get; private set;
    }

    public bool Locked
    {
        get; private set;
    }

    public StarSystem Orbit
    {
        get; private set;
    }

    /// <summary>
    /// Stays null until Lock creates it.
    /// </summary>
    public List<string> PendingEncounters
    {
        get; private set;
    }

    public Coroutine Processor
    {
        get; set;
    }

    public string Status
    {
        get; set;
    }

    public double Time
    {
        get; set;
    }

    /// <summary>
    /// Set from the network service time when the encounter is locked.
    /// </summary>
    public double TimeStamp
    {
        get; private set;
    }

    public int WhoAmI
    {
        get; set;
    }

    public BattleManager BattleManager
    {
        get; set;
    }

    public BattleReport BattleReport
    {
        get; set;
    }

    /// <summary>
    /// Must not be called twice, since the encounter may appear only once in the orbit's list.
    /// </summary>
    public void Lock()
    {
        const bool Ready = true;
        Diagnostics.Assert(false == this.Locked);
        this.Locked = true;

        Diagnostics.Assert(null != this.Orbit);
        Diagnostics.Assert(false == this.Orbit.Encounters.Contains(this));
        this.Orbit.Encounters.Add(this);
        for (int actor = 0; actor < this.Actors.Length; ++actor)
        {
            Diagnostics.Assert(null != this.Actors[actor].Empire);
            // The bit marks the orbit as holding an encounter for that empire; Unlock clears it
            // only when no other encounter there still involves the empire.
            this.Orbit.EncounterBits.SetOn((BitField.Flag)this.Actors[actor].Empire.Bit);

            foreach (Fleet fleet in this.Actors[actor].Fleets.Keys)
            {
                // Fleets are interrupted here while engaged, and Unlock releases them again.
                fleet.Empire.DepartmentOfTransportation.InteruptFleet(fleet);
            }
        }
        INetworkManagementService networkManagementService = _Services.GetService<INetworkManagementService>();
        Diagnostics.Assert(null != networkManagementService);
        Diagnostics.Assert(Ready == networkManagementService.Ready);
        this.TimeStamp = networkManagementService.Time;

        this.PendingEncounters = new List<string>();
    }

    public void Unlock()
    {
        // Calling Unlock on an encounter that is not locked does nothing.
        if (true == this.Locked)
        {
            this.Locked = false;
            Diagnostics.Assert(null != this.Orbit);
            Diagnostics.Assert(true == this.Orbit.Encounters.Contains(this));
            this.Orbit.Encounters.Remove(this);
            
            // Every encounter still on the orbit was added by Lock and so has a PendingEncounters
            // list; this encounter's ID is dropped from each of them.
            foreach (Encounter encounter in this.Orbit.Encounters)
            {
                encounter.PendingEncounters.Remove(this.ID);
            }

            for (int actor = 0; actor < this.Actors.Length; ++actor)
            {
                Empire empire = this.Actors[actor].Empire;
                Diagnostics.Assert(null != empire);
                bool unset = true;
                foreach (Encounter encounter in this.Orbit.Encounters)
                {
                    if (encounter.Actors[0].Empire == empire)
                    {
                        unset = false;
                        break;
                    }
                    else if (encounter.Actors[1].Empire == empire)
                    {
                        unset = false;
                        break;
                    }
                }
                if (true == unset)
                {
                    this.Orbit.EncounterBits.SetOff((BitField.Flag)empire.Bit);
                }
                foreach (Fleet fleet in this.Actors[actor].Fleets.Keys)
                {
                    fleet.Empire.DepartmentOfTransportation.ReleaseFleet(fleet);
                }
            }

            // Clearing Processor drops the reference to the resolution coroutine.
            this.Processor = null;
        }
    }
}
