/*
 * Creates a Unity GameObject for a simulation object. Instantiate options and an interpreter
 * context are optional, and the type string defaults to null.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IViewMappingService : IService
{
	GameObject Instantiate(SimulationObject simulationObject, string type = null);

	GameObject Instantiate(SimulationObject simulationObject, _GameObject.InstantiateOption options, string type = null);

	GameObject Instantiate(SimulationObject simulationObject, _GameObject.InstantiateOption options, InterpreterContext context, string type = null);
}
