using System;

//**********************************************************
// Role: gère le pas (delta) d'un adaptative value tracker. Le pas vaut DeltaMin * 2^(n-1) pour
// le pas géométrique n, de 1 à NbGeometricSteps, le dernier couvrant toute la plage. Un
// changement de direction ou un feedback neutre fait descendre le pas; il ne remonte qu'au
// deuxième feedback de suite dans la même direction.
//**********************************************************
public class DeltaManager
{
	#region Fields
	private Direction lastDirection = Direction.NONE;
	private decimal range;
	private int sameDirectionCount;
	private int step = 1;
	#endregion

	#region Constructors
	public DeltaManager(double deltaMin, decimal range)
	{
		if (double.IsNaN(deltaMin) || deltaMin <= 0) throw new ArgumentException("deltaMin must be positive");
		this.reconfigure(deltaMin, range);
	}
	#endregion

	#region Properties
	//----------------------------------------------------------------
	//Role: la vue avancée du même delta manager
	//----------------------------------------------------------------
	public DeltaManager AdvancedDM
	{
		get { return this; }
	}

	public double Delta
	{
		get { return this.getDeltaForStep(this.step); }
	}

	public double DeltaMin { get; private set; }

	public int GeometricStepNumber
	{
		get { return this.step; }
		set { this.step = Math.Max(1, Math.Min(this.NbGeometricSteps, value)); }
	}

	public int NbGeometricSteps { get; private set; }
	#endregion

	#region Methods
	public void adjustDelta(Direction direction)
	{
		int nextSameDirectionCount;
		this.step = this.getNextStep(direction, out nextSameDirectionCount);
		this.sameDirectionCount = nextSameDirectionCount;
		this.lastDirection = direction;
	}

	//----------------------------------------------------------------
	//Role: le pas qu'adjustDelta donnerait pour cette direction, sans rien changer
	//----------------------------------------------------------------
	public double getDeltaIf(Direction direction)
	{
		int nextSameDirectionCount;
		return this.getDeltaForStep(this.getNextStep(direction, out nextSameDirectionCount));
	}

	//----------------------------------------------------------------
	//Role: change le pas minimal et la plage; le nombre de pas géométriques est tel que le
	//dernier couvre la plage entière, et le pas courant y est ramené.
	//----------------------------------------------------------------
	public void reconfigure(double deltaMin, decimal range)
	{
		this.DeltaMin = deltaMin;
		this.range = Math.Max(0m, range);
		double ratio = (double) this.range / deltaMin;
		this.NbGeometricSteps = (ratio > 1.0) ? (int) Math.Ceiling(Math.Log(ratio, 2.0)) + 1 : 1;
		this.GeometricStepNumber = this.step;
	}

	public void resetState()
	{
		this.lastDirection = Direction.NONE;
		this.sameDirectionCount = 0;
		this.step = 1;
	}

	private double getDeltaForStep(int geometricStep)
	{
		double delta = this.DeltaMin * Math.Pow(2.0, geometricStep - 1);
		return (0m < this.range) ? Math.Min(delta, (double) this.range) : delta;
	}

	private int getNextStep(Direction direction, out int nextSameDirectionCount)
	{
		nextSameDirectionCount = 0;
		if (Direction.NONE == direction || (Direction.NONE != this.lastDirection && direction != this.lastDirection))
			return Math.Max(1, this.step - 1);
		if (direction != this.lastDirection)
			return this.step;

		nextSameDirectionCount = this.sameDirectionCount + 1;
		return (2 <= nextSameDirectionCount) ? Math.Min(this.NbGeometricSteps, this.step + 1) : this.step;
	}
	#endregion
}
