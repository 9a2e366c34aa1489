using System.Collections.Generic;

/// <summary>
/// The influences an agent receives, one per agent they come from, in the order they were added.
/// </summary>
public class InfluenceModule<TInfluenceOwner, TInfluenceValue> : IInfluenceModule<TInfluenceOwner, TInfluenceValue>
{
	#region Fields

	private readonly List<TInfluenceOwner> owners = new List<TInfluenceOwner>();
	private readonly Dictionary<TInfluenceOwner, TInfluenceValue> influences = new Dictionary<TInfluenceOwner, TInfluenceValue>();

	#endregion

	#region Methods

	/// <summary>
	/// A second influence from the same owner replaces the first.
	/// </summary>
	public void Add(TInfluenceOwner influenceOrigin, TInfluenceValue influenceValue)
	{
		if (!this.influences.ContainsKey(influenceOrigin))
		{
			this.owners.Add(influenceOrigin);
		}

		this.influences[influenceOrigin] = influenceValue;
	}

	/// <summary>
	/// The influence of that owner, or the default value when it has none.
	/// </summary>
	public TInfluenceValue GetInfluence(TInfluenceOwner influenceOrigin)
	{
		TInfluenceValue influenceValue;
		this.influences.TryGetValue(influenceOrigin, out influenceValue);
		return influenceValue;
	}

	/// <summary>
	/// Fills the list with the owners, in the order their influences were added.
	/// </summary>
	public void GetInfluenceOwnerList(ref List<TInfluenceOwner> influenceOwners)
	{
		if (influenceOwners == null)
		{
			influenceOwners = new List<TInfluenceOwner>();
		}

		influenceOwners.Clear();
		influenceOwners.AddRange(this.owners);
	}

	#endregion
}
