/// <summary>
/// A moon of a planet. It may hide a temple, whose descriptors reach the moon's simulation object
/// once a survey has explored it.
/// </summary>
public class Moon
{
	#region Constructors

	public Moon(int index)
	{
		this.Index = index;
	}

	#endregion

	#region Properties

	public int Index { get; private set; }

	public string Name { get; set; }

	public SimulationObject SimulationObject { get; set; }

	public SimulationObjectDescriptor[] Temples { get; set; }

	public bool Explored { get; private set; }

	#endregion

	#region Methods

	/// <summary>
	/// Exploring twice does nothing more; the temples are added once.
	/// </summary>
	public void Explore()
	{
		if (this.Explored)
		{
			return;
		}

		this.Explored = true;
		if (this.Temples != null && this.SimulationObject != null)
		{
			for (int index = 0; index < this.Temples.Length; index++)
			{
				if (this.Temples[index] != null)
				{
					this.SimulationObject.AddDescriptor(this.Temples[index]);
				}
			}
		}
	}

	#endregion
}
