using System.Collections.Generic;

/// <summary>
/// A region of the galaxy, as the generator describes it: a colour that tags its star systems, the
/// number of stars it was made with, and whether an empire starts in it.
/// </summary>
public class Region
{
	#region Constructors

	public Region(int index)
		: this(index, 0)
	{
	}

	public Region(int index, int numStars)
	{
		this.Index = index;
		this.NumStars = numStars;
		this.StarSystems = new List<StarSystem>(numStars);
	}

	#endregion

	#region Properties

	public int Index { get; private set; }

	public int NumStars { get; private set; }

	public int Red { get; set; }

	public int Green { get; set; }

	public int Blue { get; set; }

	public List<StarSystem> StarSystems { get; private set; }

	public bool IsInhabited { get; set; }

	public StarSystem HomeSystem { get; set; }

	#endregion

	#region Methods

	public bool HasColor(int red, int green, int blue)
	{
		return this.Red == red && this.Green == green && this.Blue == blue;
	}

	#endregion
}
