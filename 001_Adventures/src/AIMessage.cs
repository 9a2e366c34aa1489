/// <summary>
/// A message that a layer leaves on a blackboard. The blackboard ages it once per turn and drops
/// it when its time-out runs out.
/// </summary>
public class AIMessage
{
	#region Nested types
	public enum AIMessageType
	{
		Alert,
		Order,
		Request
	}
	#endregion

	#region Fields
	private readonly object[] parameters;
	#endregion

	#region Constructors
	/// <summary>
	/// A null parameter array gives a message without parameters.
	/// </summary>
	public AIMessage(AILayer sender, StaticString key, AIMessage.AIMessageType type, int timeOut, int turnLeft, params object[] parameters)
	{
		this.Sender = sender;
		this.Key = key;
		this.Type = type;
		this.TimeOut = timeOut;
		this.TurnLeft = turnLeft;
		this.parameters = parameters ?? new object[0];
	}
	#endregion

	#region Properties
	public AILayer Sender { get; private set; }

	public StaticString Key { get; private set; }

	public AIMessage.AIMessageType Type { get; private set; }

	public int TimeOut { get; set; }

	/// <summary>
	/// Turns left before what the message is about must be done.
	/// </summary>
	public int TurnLeft { get; private set; }
	#endregion

	#region Methods
	public uint GetParametersCount()
	{
		return (uint)this.parameters.Length;
	}

	public object GetParameter(uint index)
	{
		Diagnostics.Assert(index < this.parameters.Length, "[AIMessage] GetParameter: index out of range.");
		return this.parameters[index];
	}
	#endregion
}
