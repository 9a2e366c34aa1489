using System.Linq;
using Xunit;

[Collection("Game")]
public class FleetTests
{
	[Fact]
	public void AModuleFitsOnlyWithinTheHullsWeightAndSpecialSlots()
	{
		GameHost.Start();
		ModuleDatatable modules = _Datatables.GetDatatable<ModuleDatatable>();
		ShipDesign design = new ShipDesign();
		Assert.True(design.SwapHull("HullSmall"));
		Ship ship = design.CreateShip();
		Assert.True(design.AddModule(ship, modules.GetValue("ModuleWeaponLaser")));
		Assert.True(design.AddModule(ship, modules.GetValue("ModuleDefenseShield")));
		// The small hull has no special slot.
		Assert.False(design.AddModule(ship, modules.GetValue("ModuleSpecialTroops")));
		Assert.True(design.AddModule(ship, modules.GetValue("ModuleSupportEngine")));
		// 20 of 20: a second laser is over the hull's weight.
		Assert.False(design.AddModule(ship, modules.GetValue("ModuleWeaponLaser")));
		Assert.Equal(20f, ship.GetPropertyValue(SimulationObjectProperties.Weight));
		Assert.Equal(new[] { "ModuleDefenseShield,1", "ModuleSupportEngine,1", "ModuleWeaponLaser,1" }, design.XmlSerializableModules.OrderBy(module => module).ToArray());
		// The engine adds to the hull's speed; the cost is the hull's and the modules'.
		Assert.Equal(5f, ship.GetPropertyValue(SimulationObjectProperties.Speed));
		Assert.Equal(60f, design.GetCost());
	}
}
