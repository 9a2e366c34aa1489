/*
 * Exposes the running game, its info and the turn flow: five turn-cycle events, a read-only
 * end-turn timer with suspended and in-progress flags, and an EndTurn call.
 */
using System;

public interface IGameService : IService
{
	event GameManager.EventHandler EndTurnTimerStarted;

	event GameManager.EventHandler TurnBegun;

	event GameManager.EventHandler TurnFinishing;

	event GameManager.EventHandler TurnEnding;

	event GameManager.EventHandler TurnEnded;

	float EndTurnTimer
	{
		get;
	}

	bool EndTurnTimerSuspended
	{
		get;
	}

	bool EndTurnTimerInProgress
	{
		get;
	}

	Game Game
	{
		get;
	}

	bool IsGameSet
	{
		get;
	}

	GameInfo GameInfo
	{
		get;
	}

	void EndTurn();
}
