/*
 * Checks whether the human players agree on a per-turn state hash, and raises SyncStatusChanged
 * when that verdict changes. Update keeps trying to subscribe to the game service's TurnBegun
 * event until the service exists and reports Ready. After that, each turn start runs
 * GetSyncStatus, which compares the "hash" value each human player's Player returns from
 * GetRichPresence. The last status is kept in currentStatus, which starts at NoHash, and the event
 * fires only on a change, so listeners see transitions rather than one call per turn.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class DesyncDetector : MonoBehaviour
{
    public enum SyncStatus
    {
        Synced,
        Desynced,
        NoHash,
        WrongTurn
    }

    public delegate void SyncStatusChangedHandler(SyncStatus newStatus);

    public event SyncStatusChangedHandler SyncStatusChanged;

    public static DesyncDetector Instance { get; set; }

    public SyncStatus CurrentSyncStatus
    {
        get { return currentStatus; }
    }

    private void Awake()
    {
        Instance = this;
    }

    private void Update()
    {
        // Binding is retried every frame because the game service may be absent or not Ready yet;
        // bond stops the retries once the handler is subscribed.
        if (!bond) Bind();
    }

    private void OnApplicationQuit()
    {
        if (bond) Unbind();
    }

    private void Bind()
    {
        if (_Services.GetService<IGameService>() != null && _Services.GetService<IGameService>().Ready)
        {
            _Services.GetService<IGameService>().TurnBegun += GameService_TurnBegun;
            bond = true;
        }
    }

    private void Unbind()
    {
        _Services.GetService<IGameService>().TurnBegun -= GameService_TurnBegun;
        bond = false;

    }

    private void GameService_TurnBegun(IGameService gameService)
    {
        SyncStatus status = GetSyncStatus();

        if (status != currentStatus)
        {
            currentStatus = status;

            if(SyncStatusChanged != null)
            {
            SyncStatusChanged(status);
            }
        }
    }

    private SyncStatus GetSyncStatus()
    {
        bool result = true;
        IGameService game = _Services.GetService<IGameService>();

        if (game == null)
        {
            return SyncStatus.NoHash;
        }

        turns.Clear();
            
        string lastHashTurn = string.Empty;
        string hashvalue = string.Empty;
        bool hashesAreDifferentThanLastTurn = false;

        for (int i = 0; i < game.Game.Galaxy.Empires.Length; i++)
        {
            if (game.Game.Galaxy.Empires[i].Player != null)
            {
                string s = game.Game.Galaxy.Empires[i].Player.GetRichPresence("hash");

                if (!String.IsNullOrEmpty(s))
                {
                    if (game.Game.Galaxy.Empires[i].EmpirePlayerType == Empire.PlayerType.Human)
                    {
                        // The turn is the text before the first '-', so "12-x" gives "12"; a value
                        // with no '-' is used whole.
                        this.turns.Add(s.Split('-')[0]);

                        // The first human hash found becomes the reference, and every later one is
                        // compared to it ordinally.
                        if (string.IsNullOrEmpty(hashvalue))
                        {
                            hashvalue = s;
                            lastHashTurn = s.Split('-')[0];
                        }
                        else if (string.CompareOrdinal(hashvalue, s) != 0)
                            hashesAreDifferentThanLastTurn |= result;
                    }
                }
            }
        }

        if (string.IsNullOrEmpty(hashvalue))
        {
            return SyncStatus.NoHash;
        }

        // The turn check comes before the hash check, so "12-x" against "13-x" gives WrongTurn,
        // while "12-x" against "12-y" gives Desynced.
        if (this.turns.FindAll(s => string.CompareOrdinal(s, lastHashTurn) == 0).Count != this.turns.Count)
        {
            return SyncStatus.WrongTurn;
        }

        return hashesAreDifferentThanLastTurn ? SyncStatus.Desynced : SyncStatus.Synced;
    }

    private bool bond = false;
    private SyncStatus currentStatus = SyncStatus.NoHash;
    private List<string> turns = new List<string>();
}
