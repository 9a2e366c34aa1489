using System.IO;
using Xunit;

public class DatatableTests
{
	private const string DescriptorsXml =
		"<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
		"<Datatable>\n" +
		"  <SimulationDescriptor Name=\"ClassPlanet\" Type=\"Class\">\n" +
		"    <SimulationPropertyDescriptors>\n" +
		"      <SimulationPropertyDescriptor Name=\"Food\" Value=\"10\" MinValue=\"Negative\"/>\n" +
		"    </SimulationPropertyDescriptors>\n" +
		"    <SimulationModifierDescriptors>\n" +
		"      <SimulationModifierDescriptor TargetProperty=\"Food\" Path=\"ClassPlanet\" Value=\"2\" OperationType=\"Multiplication\"/>\n" +
		"    </SimulationModifierDescriptors>\n" +
		"  </SimulationDescriptor>\n" +
		"  <SimulationDescriptor Name=\"PlanetTypeArid\" Type=\"PlanetType\" Serializable=\"false\"/>\n" +
		"  <SimulationDescriptor Name=\"PlanetTypeArid\" Type=\"PlanetTypeLater\"/>\n" +
		"</Datatable>\n";

	[Fact]
	public void Deserialize_ReadsElementsFromXmlAndAnswersLookups()
	{
		// The unique name keeps concurrent runs from sharing one file; the finally block deletes
		// it.
		string path = Path.Combine(Path.GetTempPath(), "firstpass-descriptors-" + System.Guid.NewGuid().ToString("N") + ".xml");
		File.WriteAllText(path, DescriptorsXml);
		try
		{
			Datatable<SimulationObjectDescriptor> datatable = new Datatable<SimulationObjectDescriptor>();
			SimulationObjectDescriptor[] read = datatable.Deserialize(path);

			// All three elements come back from Deserialize, but the table stores one entry per
			// name.
			Assert.Equal(3, read.Length);
			// The later element of the same name replaces the earlier one.
			Assert.Equal(2, datatable.GetValues().Length);
			Assert.Equal("PlanetTypeLater", (string)datatable.GetValue("PlanetTypeArid").Type);
			Assert.True(datatable.Contains("ClassPlanet"));

			SimulationObjectDescriptor planet;
			Assert.True(datatable.TryGetValue("ClassPlanet", out planet));
			Assert.Equal("Class", (string)planet.Type);
			Assert.Equal("Food", (string)planet.PropertyDescriptors[0].Name);
			Assert.Equal(10f, planet.PropertyDescriptors[0].Value);
			// MinValue "Negative" reads as float.MinValue, so Food may go below zero.
			Assert.Equal(float.MinValue, planet.PropertyDescriptors[0].MinValue);
			SimulationObjectPropertyModifierDescriptor modifier = planet.PropertyModifierDescriptors[0];
			Assert.Equal(SimulationObjectPropertyModifierDescriptor.OperationTypes.Multiplication, modifier.OperationType);
			Assert.Equal("ClassPlanet", modifier.SerializablePath);

			// The descriptors work once read: a planet doubles its food.
			SimulationObject simulationObject = new SimulationObject("Planet", planet);
			simulationObject.UpdateProperties();
			// The Multiplication modifier on path ClassPlanet doubles the base: 10 × 2 = 20.
			Assert.Equal(20f, simulationObject.GetPropertyValue("Food"));
		}
		finally
		{
			File.Delete(path);
		}
	}

	[Fact]
	public void Lookups_OfAMissingNameOrFile_GiveDefaults()
	{
		Datatable<LocalizationDatatableElement> datatable = new Datatable<LocalizationDatatableElement>();
		// Only the named element of the two is stored.
		datatable.Deserialize(new[] { new LocalizationDatatableElement("%Hello", "Hello"), new LocalizationDatatableElement(StaticString.Empty, "unnamed") });
		LocalizationDatatableElement fallback = new LocalizationDatatableElement("%Fallback", "?");

		Assert.Single(datatable.GetValues());
		Assert.Equal("Hello", (string)datatable.GetValue("%Hello").Value);
		// A missing name gives null, or the given default, and no exception.
		Assert.Null(datatable.GetValue("%Missing"));
		Assert.Same(fallback, datatable.GetValue("%Missing", fallback));
		LocalizationDatatableElement element;
		Assert.False(datatable.TryGetValue("%Missing", out element));
		// A missing file gives null instead of throwing.
		Assert.Null(datatable.Deserialize(Path.Combine(Path.GetTempPath(), "firstpass-no-such-file.xml")));
	}
}
