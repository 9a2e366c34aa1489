/// <summary>
/// A point defense module of a ship: each round its guns fire on the squadrons assailing the ship.
/// </summary>
public class BattleSimulation_PointDefense
{
	#region Fields

	private readonly System.Random battleSimulationRandom;
	private ShipModule shipModule;

	#endregion

	public BattleSimulation_PointDefense(System.Random battleSimulationRandom)
	{
		this.battleSimulationRandom = battleSimulationRandom;
	}

	#region Properties

	public BattleSimulation_Ship BattleSimulationShip { get; private set; }

	public PointDefenseModule PointDefenseModule { get; private set; }

	#endregion

	#region Methods

	public void Load(ShipModule shipModule, BattleSimulation_Ship owner)
	{
		this.shipModule = shipModule;
		this.BattleSimulationShip = owner;
		this.PointDefenseModule = shipModule.Module as PointDefenseModule;
	}

	public void Unload()
	{
		this.shipModule = null;
		this.BattleSimulationShip = null;
		this.PointDefenseModule = null;
	}

	/// <summary>
	/// Every gun of the module rolls its accuracy and, on a hit, a damage between its minimum and
	/// maximum.
	/// </summary>
	public BattleSimulation_PointDefenseSalvo Fire(BattleSimulation_SubShip target)
	{
		SimulationObject simulationObject = this.shipModule.SimulationObject;
		float accuracy = simulationObject.GetPropertyValue(SimulationObjectProperties.Accuracy, 1f);
		float damageMin = simulationObject.GetPropertyValue(SimulationObjectProperties.DamageMin, 0f);
		float damageMax = simulationObject.GetPropertyValue(SimulationObjectProperties.DamageMax, 0f);
		int count = (int)simulationObject.GetPropertyValue(SimulationObjectProperties.EffectiveCount, 1f);

		BattleSimulation_PointDefenseSalvo salvo = new BattleSimulation_PointDefenseSalvo();
		salvo.Instigator = this;
		for (int index = 0; index < count; index++)
		{
			if ((float)this.battleSimulationRandom.NextDouble() < accuracy)
			{
				salvo.Damage += damageMin + (float)this.battleSimulationRandom.NextDouble() * (damageMax - damageMin);
			}
		}
		target.IncomingPointDefenseSalvos.Add(salvo);
		return salvo;
	}

	#endregion
}
