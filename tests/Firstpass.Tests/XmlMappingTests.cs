using System.IO;
using UnityEngine;
using Xunit;

public class XmlMappingTests
{
	private const string MappingsXml =
		"<Mappings>\n" +
		"  <Mapping Category=\"Ship\">\n" +
		"    <Variation Weights=\"0,1\"/>\n" +
		"    <GameObject Name=\"Hull$(Variation)\" Prefab=\"Ships/Hull$(Variation)\" Condition=\"$(Size) gt 2\">\n" +
		"      <Transform UniformScale=\"2\"/>\n" +
		"    </GameObject>\n" +
		"    <Fallback><GameObject Prefab=\"Ships/Default\"/></Fallback>\n" +
		"  </Mapping>\n" +
		"  <Mapping Category=\"Ship\"><Node Name=\"Second\"/></Mapping>\n" +
		"  <Mapping Category=\"Planet\"><Node/></Mapping>\n" +
		"  <Mapping><Node/></Mapping>\n" +
		"</Mappings>\n";

	/// <summary>
	/// Builds a bare object named by the given path and reports success, so no prefab has to exist.
	/// </summary>
	private static bool CreateFromPath(string path, ref GameObject gameObject)
	{
		gameObject = new GameObject(path);
		return true;
	}

	[Fact]
	public void Resolve_ReturnsTheMappingsOfACategoryAndTheirNodesBuildTheObject()
	{
		string path = Path.Combine(Path.GetTempPath(), "firstpass-mappings-" + System.Guid.NewGuid().ToString("N") + ".xml");
		File.WriteAllText(path, MappingsXml);
		XmlMappingCollection collection = new XmlMappingCollection();
		try
		{
			collection.Deserialize(path);
		}
		finally
		{
			File.Delete(path);
		}

		// An unknown category gives null, not an empty array.
		Assert.Null(collection.Resolve("Station"));
		Assert.Single(collection.Resolve("Planet"));
		XmlMapping[] ships = collection.Resolve("Ship");
		// Both "Ship" mappings are kept, in file order.
		Assert.Equal(2, ships.Length);
		Assert.Equal("Second", ships[1].Nodes[0].Name);
		XmlMapping mapping = ships[0];
		Assert.IsType<XmlVariationNode>(mapping.Nodes[0]);
		XmlGameObjectNode hull = Assert.IsType<XmlGameObjectNode>(mapping.Nodes[1]);
		Assert.Equal("Ships/Hull$(Variation)", hull.Prefab);
		// The infix condition is stored in postfix order: operands first, then the operator.
		Assert.Equal(new[] { "$(Size)", "2", "gt" }, hull.InfixTransformedCondition);
		Assert.IsType<XmlFallbackNode>(mapping.Nodes[2]);

		// Traversed for a ship of size 3: the variation picks "B" (weights 0 and 1), the condition
		// holds, the hull is created through the hook and scaled, and the fallback is skipped.
		SimulationObjectDescriptor descriptor = new SimulationObjectDescriptor("ClassShip", "Class");
		descriptor.PropertyDescriptors.Add(new SimulationObjectPropertyDescriptor("Size", 3f));
		SimulationObjectTraversal traversal = new SimulationObjectTraversal();
		traversal.SimulationObject = new SimulationObject("Ship", descriptor);
		traversal.SimulationObject.UpdateProperties();
		GameObjectAddIn.Hook += CreateFromPath;
		try
		{
			traversal.Traverse(mapping.Nodes, null);
		}
		finally
		{
			// The hook is a static event; leaving it attached would affect later tests.
			GameObjectAddIn.Hook -= CreateFromPath;
		}

		Assert.Equal("HullB", traversal.GameObject.name);
		Assert.Equal(new Vector3(2f, 2f, 2f), traversal.GameObject.transform.localScale);
		// The chosen variation stays in the traversal's interpreter context after the traversal.
		Assert.Equal("B", traversal.InterpreterContext.Evaluate("$(Variation)"));
	}
}
