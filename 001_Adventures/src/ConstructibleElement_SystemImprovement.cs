using System.Xml.Serialization;

/// <summary>
/// 
/// </summary>
[XmlRoot("SystemImprovement")]
[XmlType("SystemImprovement")]
public class ConstructibleElement_SystemImprovement : ConstructibleElement
{

    #region Constructors
    public ConstructibleElement_SystemImprovement(string name) : base(name)
    {
		this.Category = "StarSystemImprovement";
    }
   
    public ConstructibleElement_SystemImprovement()
    {
        // Default constructor used by derived class to set the category.
        // see InfrastructureSlot constructor to understand why this ambigous constructor is still here.
		this.Category = "StarSystemImprovement";
    }
    #endregion


	#region Methods

	/// <summary>
	/// The element counts as unique only if it is unique in every child object of the system.
	/// `failure` keeps only the message from the last child checked.
	/// </summary>
	protected override bool CheckIsUnique(Empire owner, SimulationObject context, out string failure)
	{
		failure = string.Empty;
		
		bool check = true;
        for (int i = 0; i < context.Objects.Count; i++)
        {
			check &= base.CheckIsUnique(owner, context.Objects[i], out failure);
        }

		return check;
	}
	#endregion
}
