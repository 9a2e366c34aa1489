/// <summary>
/// What a traversal offers to its add-ins while it visits mapping nodes.
/// </summary>
public interface ISimulationObjectTraversal
{
	#region Properties

	InterpreterContext InterpreterContext { get; }

	#endregion
}
