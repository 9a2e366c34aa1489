using System.Collections.Generic;

/// <summary>
/// A shot as played in the battle: the shot's actors are bound to the realization actors of the
/// same name, then its channels run on the shot's own clock until its duration is over.
/// </summary>
public class RealizationShot
{
	#region Fields

	private float time;

	#endregion

	public RealizationShot(Shot shot, BattleEvent battleEvent, float startTime)
	{
		Diagnostics.Assert(null != shot);
		this.Shot = shot;
		this.BattleEvent = battleEvent;
		this.StartTime = startTime;
		this.EndTime = startTime + (shot.IsInfinite ? float.MaxValue : shot.MaxDuration);
		this.Actors = new List<RealizationActor>();
	}

	#region Properties

	public List<RealizationActor> Actors { get; private set; }

	public BattleEvent BattleEvent { get; private set; }

	public float EndTime { get; private set; }

	public bool IsEnded { get; set; }

	public Shot Shot { get; private set; }

	public float StartTime { get; private set; }

	#endregion

	#region Methods

	public void Load()
	{
		foreach (ActorProvider actorProvider in this.Shot.ActorProviders)
		{
			RealizationActor actor = this.Actors.Find(match => (string)match.Name == actorProvider.Name);
			actorProvider.ActorTransform = (null != actor) ? actor.Transform : null;
			actorProvider.IsRightSided = (null != actor) && actor.IsRightSided;
		}

		this.time = 0f;
		this.IsEnded = false;
		this.Shot.Load();

		// The entity of the event is the one filmed now.
		if (null != this.BattleEvent && null != this.BattleEvent.BattleEntity)
		{
			this.BattleEvent.BattleEntity.Directed = true;
		}
	}

	public void Update(float deltaTime)
	{
		this.time += deltaTime;
		this.Shot.Update(this.time);
		if (this.time >= this.EndTime - this.StartTime)
		{
			this.IsEnded = true;
		}
	}

	public void ProcessEnding()
	{
		this.IsEnded = true;
		foreach (ActorProvider actorProvider in this.Shot.ActorProviders)
		{
			actorProvider.ActorTransform = null;
		}
		if (null != this.BattleEvent && null != this.BattleEvent.BattleEntity)
		{
			this.BattleEvent.BattleEntity.Directed = false;
		}
	}

	#endregion
}
