/// <summary>
/// An influence together with the agent it comes from.
/// </summary>
public class InteractionTrend<TInfluenceOwner, TInfluence> : IInteraction<TInfluenceOwner, TInfluence>
{
	#region Constructors

	public InteractionTrend(TInfluenceOwner influenceOwner, TInfluence influence)
	{
		this.InfluenceOwner = influenceOwner;
		this.Influence = influence;
	}

	#endregion

	#region Properties

	public TInfluenceOwner InfluenceOwner { get; set; }

	public TInfluence Influence { get; set; }

	#endregion
}
