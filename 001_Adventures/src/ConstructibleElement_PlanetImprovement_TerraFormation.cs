/*
 * A terraformation improvement that unlocks only when the element named in its ColonizeDependance
 * XML attribute is also available.
 */
using System.Xml;
using System.Xml.Serialization;
using Cyrotor;

/// <summary>
/// 
/// </summary>
public class ConstructibleElement_PlanetImprovement_TerraFormation : ConstructibleElement_PlanetImprovement
{
    #region Constructors

    public ConstructibleElement_PlanetImprovement_TerraFormation()
    {
    }
    #endregion

    #region Properties

    [XmlAttribute]
    public string ColonizeDependance { get; set; }
    #endregion
	
	#region Methods
	public override bool CheckUnlocked(DepartmentOfScience departmentOfScience)
	{
		// The && operator short-circuits, so the science lookup runs only after the inherited
		// unlock check has already passed.
		return base.CheckUnlocked(departmentOfScience) && departmentOfScience.IsElementAvailable(this.ColonizeDependance);
	}
	#endregion
}
