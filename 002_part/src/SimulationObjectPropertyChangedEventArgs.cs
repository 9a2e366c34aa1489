using System;

/// <summary>
/// Raised by SimulationObjectWrapper when the base value of one of its properties changes.
/// </summary>
public class SimulationObjectPropertyChangedEventArgs : EventArgs
{
	#region Constructors

	public SimulationObjectPropertyChangedEventArgs(SimulationObjectProperty property)
	{
	}

	#endregion
}
