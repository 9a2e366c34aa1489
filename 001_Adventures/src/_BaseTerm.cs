using System;

/// <summary>
/// La classe représentant un terme, c'est à dire une clause d'un contrat.
/// </summary>
public abstract class _BaseTerm:Term
{
	#region Constructor & Destructor
	/// <summary>
	/// Initializes a new instance of the <see cref="_BaseTerm"/> class.
	/// </summary>
	public _BaseTerm ()
	{
	}
	
	/// <summary>
	/// Initializes a new instance of the <see cref="_BaseTerm"/> class.
	/// </summary>
	/// <param name='local'>
	/// The local <see cref="Empire"/> contractor.
	/// </param>
	/// <param name='remote'>
	/// The remote <see cref="Empire"/> contractor.
	/// </param>
	public _BaseTerm (Empire local, Empire remote) : base (local, remote)
	{
		
	}
	#endregion

	#region Properties
	/// <summary>
	/// This is the single numeric payload that Encode and Decode carry.
	/// </summary>
	[System.Xml.Serialization.XmlIgnore]
	public float Value { get; set; }

	[System.Xml.Serialization.XmlIgnore]
	public override string Text
	{
		get { return Value.ToString(); }
		set
		{
			float cost = 0.0f;
			if (float.TryParse(value, out cost))
			{
				Value = cost;
			}
		}
	}
	#endregion

	#region Methods
	/// <summary>
	/// Decode the terms from the specified parameters.
	/// </summary>
	/// <param name="parameters">Parameters.</param>
	public override void Decode(params Object[] parameters)
	{
		base.Decode(parameters);

		// Should have received a Type !
		if (null != parameters)
		{
			Diagnostics.Assert(parameters[0] is string);
			this.Value = float.Parse(parameters[0] as string);
			if (1 < parameters.Length)
			{
				Diagnostics.LogWarning("[_BaseTerm] Decode: ignoring exceeding parameters...");
			}
		}
		else
		{
			Diagnostics.LogError("[_BaseTerm] Decode: invalid null parameters.");
			this.Value = 0.0f;
		}
	}

	/// <summary>
	/// Decode the terms from the specified parameters.
	/// </summary>
	/// <param name="parameters">Parameters.</param>
	public override void Decode(string parameters)
	{
		base.Decode(parameters);
		float value;
		// When the string is empty or unparsable, the previous Value is kept.
		if (!string.IsNullOrEmpty(parameters) && float.TryParse(parameters, out value))
			this.Value = value;
	}

	/// <summary>
	/// Encode this instance.
	/// </summary>
	public override string Encode()
	{
		// The "R" format round-trips the float exactly through saves.
		return string.Format("{0}", this.Value.ToString("R"));
	}
	#endregion
}
