using System.Collections;
using UnityEngine;

/// <summary>
/// Builds the game objects that show simulation objects, from the mappings of the repository
/// target "ViewMapping". The mapping category is the type asked for, else the name of the
/// simulation object's class descriptor; the first mapping that gives an object wins.
/// </summary>
public class ViewMapper : _Manager, IService, IViewMappingService
{
	#region Fields
	public const string RepositoryTarget = "ViewMapping";
	public static StaticString ClassDescriptorType = new StaticString("Class");

	private readonly XmlMappingCollection mappings = new XmlMappingCollection();
	#endregion

	#region Constructors
	public ViewMapper()
	{
		this.Name = new StaticString("ViewMapper");
	}
	#endregion

	#region Properties
	bool IService.Ready
	{
		get { return base.Ready; }
	}
	#endregion

	#region Methods
	public GameObject Instantiate(SimulationObject simulationObject, string type = null)
	{
		return this.Instantiate(simulationObject, _GameObject.InstantiateOption.None, null, type);
	}

	public GameObject Instantiate(SimulationObject simulationObject, _GameObject.InstantiateOption options, string type = null)
	{
		return this.Instantiate(simulationObject, options, null, type);
	}

	/// <summary>
	/// Returns null when no mapping of the category gives an object.
	/// </summary>
	public GameObject Instantiate(SimulationObject simulationObject, _GameObject.InstantiateOption options, InterpreterContext context, string type = null)
	{
		string category = string.IsNullOrEmpty(type) ? (string) simulationObject.GetDescriptorNameFromType(ViewMapper.ClassDescriptorType) : type;
		XmlMapping[] categoryMappings = this.mappings.Resolve(category);
		if (null == categoryMappings)
			return null;

		SimulationObjectTraversal traversal = new SimulationObjectTraversal {SimulationObject = simulationObject};
		foreach (XmlMapping mapping in categoryMappings)
		{
			traversal.Traverse(mapping.Nodes, context);
			if (null != traversal.GameObject)
				return traversal.GameObject;
		}
		return null;
	}

	protected override IEnumerator BindServices()
	{
		foreach (Modification.Xml.Repository.File file in Modification.FindFilesFor(ViewMapper.RepositoryTarget))
		{
			string path = file.IsModFile ? Modification.Current.Path + file.Path : Application.Path.PublicDirectory + file.Path;
			this.mappings.Deserialize(Application.Path.GetFullPath(path));
		}

		_Services.AddService<IViewMappingService>(this);
		return base.BindServices();
	}
	#endregion

	#region Nested types
	public enum Type
	{
		BattleAction,
		BattleViewStar,
		FleetOverlapEffect,
		Moon,
		Planet,
		PlanetColonizationPod,
		PlanetPopulation,
		PlanetSpaceStation,
		Star
	}
	#endregion
}
