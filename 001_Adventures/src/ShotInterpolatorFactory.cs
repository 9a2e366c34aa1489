/*
 * Creates interpolators by type name from registered prototypes: the empty string gives the plain
 * kind and "Orbital" the orbital one. Each call clones a new instance, and an unknown,
 * case-mismatched name yields null.
 */
using System.Collections.Generic;

public class ShotInterpolatorFactory {
	
	private Dictionary<string, ShotInterpolator> factories = new Dictionary<string, ShotInterpolator>();
	
	public ShotInterpolatorFactory ()
	{
		this.factories.Add(string.Empty, new ShotInterpolator());
		this.factories.Add("Orbital", new ShotInterpolator_Orbital());
	}

	
	public ShotInterpolator GetInterpolatorInstance (string interpolatorType)
	{
		ShotInterpolator proto;
		if (this.factories.TryGetValue(interpolatorType, out proto)) {
			return proto.Clone();
		}
		Diagnostics.LogError("Cannot create an interpolator of type "+ interpolatorType);
		return null;
	}
}
