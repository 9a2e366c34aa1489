using System;
using System.Xml.Serialization;

/// <summary>
/// Loads what ships are made of: hulls, modules (each kind of module is its own element), ship
/// designs, ship levels and the AI's ship design templates.
/// </summary>
public class ShipDatabase : _Database
{
	private HullDatatable hulls = new HullDatatable();
	private ModuleDatatable modules = new ModuleDatatable();
	private Datatable<ShipDesign> shipDesigns = new Datatable<ShipDesign>();
	private ShipDesignTemplateDatatable shipDesignTemplates = new ShipDesignTemplateDatatable();
	private Datatable<ShipLevel> shipLevels = new Datatable<ShipLevel>();

	protected override void LoadDatatables()
	{
		this.hulls.DeserializeFromTargetRepository("Hull");
		this._Datatables.AddDatatable<HullDatatable>(this.hulls);

		// A new module class must be added to this array. Otherwise its elements are not read as
		// modules.
		Type[] moduleTypes = new Type[] {typeof(WeaponModule), typeof(DefenseModule), typeof(SupportModule), typeof(SpecialModule), typeof(SubShipModule), typeof(PointDefenseModule)};
		XmlAttributes attributes = new XmlAttributes();
		// Overrides the Elements member of SerializableList<Module>. A plain Module element stays
		// a Module, and each subclass is read from an element named after its class.
		attributes.XmlElements.Add(new XmlElementAttribute("Module", typeof(Module)));
		foreach (Type moduleType in moduleTypes)
			attributes.XmlElements.Add(new XmlElementAttribute(moduleType.Name, moduleType));
		this.modules.Overrides = new XmlAttributeOverrides();
		this.modules.Overrides.Add(typeof(SerializableList<Module>), "Elements", attributes);
		// Lets the serializer know the derived module classes, which it could not find from the
		// list's element type alone.
		this.modules.ExtraTypes = moduleTypes;
		this.modules.DeserializeFromTargetRepository("Module");
		this._Datatables.AddDatatable<ModuleDatatable>(this.modules);

		this.shipDesigns.DeserializeFromTargetRepository("ShipDesign");
		// Each design is loaded before its datatable is registered. Hulls and modules are already
		// registered by this point.
		foreach (ShipDesign shipDesign in this.shipDesigns.GetValues())
			shipDesign.Load();
		this._Datatables.AddDatatable<IDatatable<ShipDesign>>(this.shipDesigns);
		this.shipLevels.DeserializeFromTargetRepository("ShipLevel");
		this._Datatables.AddDatatable<IDatatable<ShipLevel>>(this.shipLevels);
		this.shipDesignTemplates.DeserializeFromTargetRepository("ShipDesignTemplate");
		this._Datatables.AddDatatable<ShipDesignTemplateDatatable>(this.shipDesignTemplates);
	}
}
