/*
 * Defines empire improvement elements that tag their Category when built and compare equal by
 * Name; the colonization subtype overwrites the tag after the base constructor sets it.
 */
using System;

public class EmpireImprovement :
		BaseElement,
		IEquatable<EmpireImprovement>
{
	public EmpireImprovement() : base()
	{
		Category = "EmpireImprovement";
	}
	
	public EmpireImprovement(string name) : base(name)
	{
		Category = "EmpireImprovement";
	}
	
	public bool Equals(EmpireImprovement other)
	{
		// Category is not compared, so a colonization improvement equals a plain one with the same
		// Name.
		return this == other || (!ReferenceEquals(other, null) && Name == other.Name);
	}
}
public class EmpireImprovement_Colonization :
		EmpireImprovement
{
	public EmpireImprovement_Colonization() : base()
	{
		Category = "EmpireImprovement_Colonization";
	}
	
	public EmpireImprovement_Colonization(string name) : base(name)
	{
		Category = "EmpireImprovement_Colonization";
	}
}
