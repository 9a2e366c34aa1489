using System.Globalization;
using UnityEngine;
using Xunit;

public class SimulationObjectTests
{
	/// <summary>
	/// Priority defaults to 0, so a modifier created without one is applied in the first pass.
	/// </summary>
	private static SimulationObjectPropertyModifierDescriptor Modifier(string path, string target, string value, SimulationObjectPropertyModifierDescriptor.OperationTypes operation, float priority = 0f)
	{
		SimulationObjectPropertyModifierDescriptor modifier = new SimulationObjectPropertyModifierDescriptor(path, target, value, operation);
		modifier.Priority = priority;
		return modifier;
	}

	[Fact]
	public void UpdateProperties_AppliesTheModifiersOfParentAndChildren()
	{
		SimulationObjectDescriptor empireClass = new SimulationObjectDescriptor("ClassEmpire", "Class");
		// Compound: the empire's Food starts at 0 and takes its children's values, which the 118
		// below requires.
		empireClass.PropertyDescriptors.Add(new SimulationObjectPropertyDescriptor("Food", 0f, 0f, float.MaxValue, SimulationObjectPropertyDescriptor.SimulationObjectPropertyBitField.Compound));
		empireClass.PropertyDescriptors.Add(new SimulationObjectPropertyDescriptor("FoodBonus", 0.5f));
		// Every planet of the empire gets +2, then +FoodBonus percent in a later priority.
		empireClass.PropertyModifierDescriptors.Add(Modifier("ClassEmpire/ClassPlanet", "Food", "2", SimulationObjectPropertyModifierDescriptor.OperationTypes.Addition));
		// Priority 1 applies the percent after the priority-0 addition and multiplication: 36 ×
		// 1.5 = 54.
		empireClass.PropertyModifierDescriptors.Add(Modifier("ClassEmpire/ClassPlanet", "Food", "$(FoodBonus)", SimulationObjectPropertyModifierDescriptor.OperationTypes.Percent, 1f));

		SimulationObjectDescriptor planetClass = new SimulationObjectDescriptor("ClassPlanet", "Class");
		planetClass.PropertyDescriptors.Add(new SimulationObjectPropertyDescriptor("Food", 10f));
		planetClass.PropertyDescriptors.Add(new SimulationObjectPropertyDescriptor("Workers", 3f));
		// A planet multiplies its food by its workers, and gives 5 to the empire above it.
		planetClass.PropertyModifierDescriptors.Add(Modifier("ClassPlanet", "Food", "$(Workers)", SimulationObjectPropertyModifierDescriptor.OperationTypes.Multiplication));
		// "../" reaches the parent, so each attached planet adds 5 to the empire.
		planetClass.PropertyModifierDescriptors.Add(Modifier("../ClassEmpire", "Food", "5", SimulationObjectPropertyModifierDescriptor.OperationTypes.Addition));

		SimulationObject empire = new SimulationObject("Empire", empireClass);
		SimulationObject planet1 = new SimulationObject("Planet1", planetClass);
		SimulationObject planet2 = new SimulationObject("Planet2", planetClass);
		empire.AddObject(planet1);
		empire.AddObject(planet2);
		empire.UpdateProperties();

		// (10 + 2) * 3 = 36, then +50% = 54 on each planet; the empire sums them and adds 5 + 5.
		Assert.Equal(54f, planet1.GetPropertyValue("Food"));
		Assert.Equal(54f, planet2.GetPropertyValue("Food"));
		Assert.Equal(118f, empire.GetPropertyValue("Food"));

		// Detached, a planet keeps only its own modifier and the empire loses its share.
		empire.RemoveObject(planet2);
		empire.UpdateProperties();
		// Once removed, the planet is no longer reached by the empire's update and must be updated
		// itself.
		planet2.UpdateProperties();
		// Planet 2 alone: 10 × 3 = 30. The empire keeps 54 + 5 = 59.
		Assert.Equal(30f, planet2.GetPropertyValue("Food"));
		Assert.Equal(59f, empire.GetPropertyValue("Food"));

		// A bound value is read live: more workers, more food.
		planet1.SetPropertyBaseValue("Workers", 4f);
		empire.UpdateProperties();
		// (10 + 2) × 4 = 48, then +50% = 72; the empire has 72 + 5 = 77.
		Assert.Equal(72f, planet1.GetPropertyValue("Food"));
		Assert.Equal(77f, empire.GetPropertyValue("Food"));
	}

	[Fact]
	public void UpdateProperties_ReadsDecimalValuesLikeTheDataUnderACommaDecimalCulture()
	{
		CultureInfo culture = CultureInfo.CurrentCulture;
		// de-DE uses a comma as the decimal separator, so parsing by the current culture would
		// misread "0.5" and "99.5".
		CultureInfo.CurrentCulture = new CultureInfo("de-DE");
		try
		{
			Datatable<SimulationObjectDescriptor> datatable = new Datatable<SimulationObjectDescriptor>();
			datatable.Deserialize(new TextAsset(
				"<Datatable>\n" +
				"  <SimulationDescriptor Name=\"ClassPlanet\" Type=\"Class\">\n" +
				"    <SimulationPropertyDescriptors>\n" +
				"      <SimulationPropertyDescriptor Name=\"Food\" Value=\"10\"/>\n" +
				"      <SimulationPropertyDescriptor Name=\"Approval\" Value=\"100\" MaxValue=\"99.5\"/>\n" +
				"    </SimulationPropertyDescriptors>\n" +
				"    <SimulationModifierDescriptors>\n" +
				"      <SimulationModifierDescriptor TargetProperty=\"Food\" Path=\"ClassPlanet\" Value=\"0.5\" OperationType=\"Percent\"/>\n" +
				"    </SimulationModifierDescriptors>\n" +
				"  </SimulationDescriptor>\n" +
				"</Datatable>\n"));
			SimulationObject planet = new SimulationObject("Planet", datatable.GetValue("ClassPlanet"));
			planet.UpdateProperties();

			// "0.5" is +50%, not +500%, and the ceiling is 99.5, not 995.
			Assert.Equal(15f, planet.GetPropertyValue("Food"));
			Assert.Equal(99.5f, planet.GetPropertyValue("Approval"));
		}
		finally
		{
			// The culture is process-wide for this thread; restoring it keeps other tests
			// unaffected.
			CultureInfo.CurrentCulture = culture;
		}
	}
}
