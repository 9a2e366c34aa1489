/*
 * Fills a planet information panel for the planet the caller puts in CurrentPlanet. LoadGame finds
 * the outputs container and, for each property name in a registry value, adds one prefab row,
 * storing that row's symbol and value controls in two arrays that share its index. Refresh writes
 * symbols and formatted values into those rows and, unless SimpleMode is set, fills the name,
 * special quality, colonization status, infrastructure, type, anomaly or wonder, and resource.
 * UnloadGame clears the planet and arrays and destroys the rows, so Refresh needs LoadGame to have
 * run and CurrentPlanet to be set.
 */
using System;
using System.Linq;
using UnityEngine;

public class PlanetInfoPanel : MonoBehaviour
{
	/// <summary>
	/// LoadGame overwrites this with the AGEcontrol found on this same object.
	/// </summary>
	public AGEcontrol PanelControl;
	public AGEcontrol PlanetOutputsContainer;
	public AGEcontrol PlanetName;
	public AGEcontrol PlanetSpecial;
	public AGEcontrol PlanetStatus;
	public AGEcontrol PlanetInfrastructure;
	public AGEcontrol PlanetType;
	public AGEcontrol PlanetAnomaly;
	public AGEcontrol PlanetResource;
	public Transform PlanetOutputLeftPrefab;
	public Transform PlanetOutputRightPrefab;
	/// <summary>
	/// The first three colors are applied to PlanetStatus and the last two to PlanetInfrastructure
	/// by Refresh.
	/// </summary>
	public Color ColonizedColor;
	public Color ColonizableColor;
	public Color UncolonizableColor;
	public Color InfrastructureColor;
	public Color NoInfrastructureColor;

	#region Multiplayer
	/// <summary>
	/// A spectator panel can be a simplified version: we do not display the special, anomaly, resource
	/// etc...
	/// </summary>
	public bool SimpleMode;
	#endregion

	/// <summary>
	/// Index i of this array and of PlanetOutputSymbols refers to the i-th registry property name;
	/// both are null before LoadGame and after UnloadGame.
	/// </summary>
	public AGEcontrol[] PlanetOutputValues
	{
		get
		{
			return this.planetOutputValues;
		}
	}

	public AGEcontrol[] PlanetOutputSymbols
	{
		get
		{
			return this.planetOutputSymbols;
		}
	}

	public Planet CurrentPlanet
	{
		get;
		set;
	}

	/// <summary>
	/// Passed to GetPropertyValue for every output value in Refresh.
	/// </summary>
	public bool CanEdit
	{
		get;
		set;
	}

	public void LoadGame()
	{
		this.PanelControl = this.GetComponent<AGEcontrol>();

		// Search for the matching child, if none have been specified.
		if (this.PlanetOutputsContainer == null)
		{
			// GetComponentsInChildren also returns this object's own controls; if several names
			// end with "Outputs", the last one returned wins.
			AGEcontrol[] components = this.GetComponentsInChildren<AGEcontrol>();
			foreach (AGEcontrol c in components)
			{
				if (c.name.EndsWith("Outputs"))
				{
					this.PlanetOutputsContainer = c;
				}
			}
		}

		// Create the outputs.
		IGameService gameService = _Services.GetService<IGameService>();
		string outputsProperty = gameService.GameInfo.Registry.GetValue("/View/Gui/Screens/PlanetScreen/OutputProperties");
		// Each semicolon-separated name becomes one output row, so three names give three rows.
		this.outputProperties = outputsProperty.Split(';');
		this.planetOutputSymbols = new AGEcontrol[this.outputProperties.Length];
		this.planetOutputValues = new AGEcontrol[this.outputProperties.Length];
		for (int i = 0; i < this.outputProperties.Length; i++)
		{
			Transform outputInstance;
			// Rows alternate between prefabs: even indexes (0, 2, ...) use the left one and odd
			// indexes use the right one.
			if ((i % 2) == 0)
			{
				outputInstance = (Transform)Instantiate(this.PlanetOutputLeftPrefab);
			}
			else
			{
				outputInstance = (Transform)Instantiate(this.PlanetOutputRightPrefab);
			}
			outputInstance.parent = this.PlanetOutputsContainer.transform;
			// For index 2 and property X this gives the name "Output2X".
			outputInstance.name = "Output" + i + this.outputProperties[i];

			// Search for the controls.
			foreach (Transform child in outputInstance)
			{
				if (child.name == "PlanetOutputSymbol")
				{
					this.planetOutputSymbols[i] = child.GetComponent<AGEcontrol>();
				}
				else if (child.name == "PlanetOutputValue")
				{
					this.planetOutputValues[i] = child.GetComponent<AGEcontrol>();
				}
			}
		}
	}

	/// <summary>
	/// Because the container is set to null here, the next LoadGame searches the children again
	/// even if a container was assigned before.
	/// </summary>
	public void UnloadGame()
	{
		this.CurrentPlanet = null;
		this.planetOutputSymbols = null;
		this.planetOutputValues = null;
		if (null != this.PlanetOutputsContainer)
		{
			this.PlanetOutputsContainer.DestroyAllChildren();
		}
		this.PlanetOutputsContainer = null;

		// Drops the system and planet references that Refresh may have stored for tooltips.
		this.PlanetInfrastructure.TooltipClientData = null;
		this.PlanetResource.TooltipClientData = null;
	}

	public void Refresh()
	{
		ILocalizationDatatable localizationDatatable = _Datatables.GetDatatable<ILocalizationDatatable>();

		// Uses the property names kept from LoadGame, which UnloadGame does not clear.
		for (int i = 0; i < this.outputProperties.Length; i++)
		{
			this.planetOutputSymbols[i].Image = null;
			this.planetOutputSymbols[i].Text = AGEmanager.Instance.FetchSymbol(this.outputProperties[i]);
			this.planetOutputValues[i].Text = "#33CCFF#" + GuiHelpers.FormatGui(this.CurrentPlanet.GetPropertyValue(this.outputProperties[i], this.CanEdit), false, false);
		}

		#region Multiplayer
		if (!this.SimpleMode)
		#endregion
		{
			// Name
			string namePattern = localizationDatatable.GetValue("%PlanetNameFormat");
			// The pattern's $Name and $Index are replaced; Index 3 looks up the key "%PlanetNb3".
			string name = namePattern.Replace("$Name", localizationDatatable.GetValue(this.CurrentPlanet.StarSystem.LocalizedName));
			name = name.Replace("$Index", localizationDatatable.GetValue("%PlanetNb" + this.CurrentPlanet.Index));
			this.PlanetName.Text = name;

			// Determines if the local empire has mastered the Xeno Locust ability.
			bool hasLocustAbility = this.CurrentPlanet.StarSystem.Empire != null && this.CurrentPlanet.StarSystem.Empire.DepartmentOfTheInterior.HasLocustAbility();

			// Cleared first so that a planet with no quality, or a branch below that sets no text,
			// shows nothing.
			this.PlanetSpecial.Text = string.Empty;
			this.PlanetSpecial.Tooltip = string.Empty;
			ISessionService sessionService = _Services.GetService<ISessionService>();
			Diagnostics.Assert(sessionService != null);
			// Special planet quality.
			string specialPlanetQuality = (string)this.CurrentPlanet.SimulationObject.GetDescriptorNameFromType("PlanetQuality");
			if (!string.IsNullOrEmpty(specialPlanetQuality))
			{
				IGuiInfoDatatable guiInfoDatatable = _Datatables.GetDatatable<IGuiInfoDatatable>();
				_GuiDatatableElement element = guiInfoDatatable.GetValue(specialPlanetQuality);
				if (this.CurrentPlanet.StarSystem.Empire != null)
				{
					// Text is only set when the system has an owner: a depleted quality always
					// shows its title, while any other quality shows only for the local player's
					// own system when it has the locust ability.
					if (specialPlanetQuality != "PlanetQualityDepleted")
					{
						if (this.CurrentPlanet.StarSystem.Empire == sessionService.LocalPlayer.Empire && hasLocustAbility)
						{
							// Min is the base LocustPoints (0 if absent) and max is the next step
							// above it; both are rounded, so 12.6 shows as 13.
							float min = this.CurrentPlanet.SimulationObject.GetPropertyBaseValue("LocustPoints", 0.0f);
							float max = this.CurrentPlanet.StarSystem.Empire.DepartmentOfTheInterior.GetLocustNextStepValue(min);
							AGEcontrol.Localiser.LocalizeString(element.Title, out this.PlanetSpecial.Text);
							this.PlanetSpecial.Text = this.PlanetSpecial.Text.Replace("$Min", Mathf.RoundToInt(min).ToString());
							this.PlanetSpecial.Text = this.PlanetSpecial.Text.Replace("$Max", Mathf.RoundToInt(max).ToString());
						}
					}
					else
					{
						AGEcontrol.Localiser.LocalizeString(element.Title, out this.PlanetSpecial.Text);
					}

				}
				// The tooltip key comes from the description key with a leading "%" and a trailing
				// "Description" removed, so "%FooDescription" becomes "General:Foo".
				this.line = element.Description;
				if (!string.IsNullOrEmpty(this.line) && this.line.StartsWith("%"))
				{
					line = line.Substring(1);
				}
				if (!string.IsNullOrEmpty(this.line) && this.line.EndsWith("Description"))
				{
					line = line.Substring(0, line.Length - "Description".Length);
				}
				this.PlanetSpecial.Tooltip = "General:" + this.line;
			}

			string infrastructureDescriptorName = (string)this.CurrentPlanet.SimulationObject.GetDescriptorNameFromType("PlanetInfrastructure");
			// The animation is reset on every refresh and restarted only for a colonized planet
			// without infrastructure.
			this.PlanetInfrastructure.GetComponent<AGEmodifierBase>().Reset();

			// Filled through ref by HasMalusOnPlanetColonization and put into the $Percent
			// placeholder.
			float percentage = 0.0f;
			if (!this.CurrentPlanet.IsColonized)
			{
				this.PlanetInfrastructure.Text = "%PlanetExploitationIrrelevantTitle";
				this.PlanetInfrastructure.LocalColor = this.NoInfrastructureColor;
				this.PlanetInfrastructure.Tooltip = string.Empty;

				// Only a failure text containing "!technoRequirement" gives the uncolonizable
				// status; any other failure text still shows the planet as colonizable.
				this.CurrentPlanet.IsPlanetColonizable(sessionService.LocalPlayer.Empire, out this.failure, false);
				if (!this.failure.Contains("!technoRequirement"))
				{
					if (sessionService.LocalPlayer.Empire.DepartmentOfTheInterior.HasMalusOnPlanetColonization(this.CurrentPlanet, ref percentage))
					{
						this.PlanetStatus.Text = localizationDatatable.GetValue("%PlanetStatusTypeColonizableWithMalusTitle");
						this.PlanetStatus.Text = this.PlanetStatus.Text.Replace("$Percent", GuiHelpers.FormatGui(percentage, false, false));
						this.PlanetStatus.LocalColor = this.ColonizableColor;
						this.PlanetStatus.Tooltip = "General:PlanetStatusTypeColonizableWithMalus";
					}
					else
					{
						this.PlanetStatus.Text = localizationDatatable.GetValue("%PlanetStatusTypeColonizableTitle");
						this.PlanetStatus.LocalColor = this.ColonizableColor;
						this.PlanetStatus.Tooltip = "General:PlanetStatusTypeColonizable";
					}
				}
				else
				{
					this.PlanetStatus.Text = localizationDatatable.GetValue("%PlanetStatusTypeUncolonizableTitle");
					this.PlanetStatus.LocalColor = this.UncolonizableColor;
					this.PlanetStatus.Tooltip = "General:PlanetStatusTypeUncolonizable";
				}
			}
			else
			{
				// The malus check uses the local player's empire even when the planet is already
				// colonized.
				if (sessionService.LocalPlayer.Empire.DepartmentOfTheInterior.HasMalusOnPlanetColonization(this.CurrentPlanet, ref percentage))
				{
					this.PlanetStatus.Text = localizationDatatable.GetValue("%PlanetStatusTypeColonizedWithMalusTitle");
					this.PlanetStatus.Text = this.PlanetStatus.Text.Replace("$Percent", GuiHelpers.FormatGui(percentage, false, false));
					this.PlanetStatus.LocalColor = this.ColonizedColor;
				}
				else
				{
					this.PlanetStatus.Text = localizationDatatable.GetValue("%PlanetStatusTypeColonizedTitle");
					this.PlanetStatus.LocalColor = this.ColonizedColor;
				}

				if (string.IsNullOrEmpty(infrastructureDescriptorName))
				{
					this.PlanetInfrastructure.Text = "%PlanetExploitationNoneTitle";
					this.PlanetInfrastructure.LocalColor = this.NoInfrastructureColor;
					this.PlanetInfrastructure.GetComponent<AGEmodifierBase>().StartAnimation();
					this.PlanetInfrastructure.Tooltip = "General:PlanetExploitationNone";
				}
				else
				{
					// The text is cut to the control width minus a margin on each side, for
					// example 200 - 2*5 = 190, and '.' is used for the cut.
					AGEutils.TruncateString(AGEcontrol.Localiser.LocalizeString("%" + infrastructureDescriptorName + "Title"), this.PlanetInfrastructure, (this.PlanetInfrastructure.Position.width - 2 * this.TextOffset), ref this.PlanetInfrastructure.Text, '.');
					this.PlanetInfrastructure.LocalColor = this.InfrastructureColor;
					this.PlanetInfrastructure.Tooltip = "Constructible:" + infrastructureDescriptorName;
					// Gives the infrastructure tooltip the star system as its context.
					this.PlanetInfrastructure.TooltipClientData = this.CurrentPlanet.StarSystem;
				}
			}

			// Type.
			AGEcontrol.Localiser.LocalizeString("%SystemPlanetSizeTypeFormat", out this.line);
			// $Size and $Type become the localized titles of the planet's size and type
			// descriptors, looked up as "%" + name + "Title".
			this.line = line.Replace("$Size", localizationDatatable.GetValue("%" + (string)this.CurrentPlanet.SimulationObject.GetDescriptorNameFromType("PlanetSize") + "Title"));
			this.line = line.Replace("$Type", localizationDatatable.GetValue("%" + (string)this.CurrentPlanet.SimulationObject.GetDescriptorNameFromType("PlanetType") + "Title"));
			AGEutils.TruncateString(line, this.PlanetType, (this.PlanetType.Position.width - 2 * this.TextOffset), ref this.PlanetType.Text, '.');

			// The tooltip prefix names the descriptor category, followed by the raw descriptor
			// name.
			this.PlanetType.Tooltip = "PlanetType:" + (string)this.CurrentPlanet.SimulationObject.GetDescriptorNameFromType("PlanetType");

			// Anomaly.
			// Wonder.
			string descriptorName = (string)this.CurrentPlanet.SimulationObject.GetDescriptorNameFromType("PlanetAnomaly");
			// An anomaly is shown first; if there is none, a natural wonder, then an endless
			// wonder, and finally the "none" title.
			if (!string.IsNullOrEmpty(descriptorName))
			{
				AGEutils.TruncateString(AGEcontrol.Localiser.LocalizeString("%" + descriptorName + "Title"), this.PlanetAnomaly, (this.PlanetAnomaly.Position.width - 2 * this.TextOffset), ref this.PlanetAnomaly.Text, '.');
				this.PlanetAnomaly.Tooltip = "PlanetAnomaly:" + descriptorName;
			}
			else
			{
				descriptorName = (string)this.CurrentPlanet.SimulationObject.GetDescriptorNameFromType("PlanetNaturalWonder");
				if (!string.IsNullOrEmpty(descriptorName))
				{
					AGEutils.TruncateString(AGEcontrol.Localiser.LocalizeString("%" + descriptorName + "Title"), this.PlanetAnomaly, (this.PlanetAnomaly.Position.width - 2 * this.TextOffset), ref this.PlanetAnomaly.Text, '.');
					this.PlanetAnomaly.Tooltip = "PlanetNaturalWonder:" + descriptorName;
				}
				else
				{
					descriptorName = (string)this.CurrentPlanet.SimulationObject.GetDescriptorNameFromType("PlanetEndlessWonder");
					if (!string.IsNullOrEmpty(descriptorName))
					{
						AGEutils.TruncateString(AGEcontrol.Localiser.LocalizeString("%" + descriptorName + "Title"), this.PlanetAnomaly, (this.PlanetAnomaly.Position.width - 2 * this.TextOffset), ref this.PlanetAnomaly.Text, '.');
						this.PlanetAnomaly.Tooltip = "PlanetEndlessWonder:" + descriptorName;
					}
					else
					{
						this.PlanetAnomaly.Text = localizationDatatable.GetValue("%PlanetAnomalyNoneTitle");
						this.PlanetAnomaly.Tooltip = string.Empty;
					}
				}
			}

			// Resource.
			if (this.CurrentPlanet.Resource != null && this.CurrentPlanet.Resource.IsVisible(sessionService.LocalPlayer.Empire))
			{
				// The resource's symbol is joined to its localized title by a space.
				this.line = AGEmanager.Instance.FetchSymbol((string)this.CurrentPlanet.Resource.Name) + " " + localizationDatatable.GetValue(this.CurrentPlanet.Resource._GuiDatatableElement.Title);
				// The deposit size in parentheses is passed as a separate suffix, so only the
				// leading text is truncated to fit the width.
				AGEutils.TruncateStringWithSuffix(line, " (" + GuiHelpers.FormatGui(this.CurrentPlanet.GetPropertyValue("DepositSize"), false, false) + ")", this.PlanetResource, (this.PlanetResource.Position.width - 2 * this.TextOffset), ref this.PlanetResource.Text, '.');
				// A resource the local empire can see but cannot use is drawn at half opacity.
				this.PlanetResource.LocalAlpha = this.CurrentPlanet.Resource.IsAvailable(sessionService.LocalPlayer.Empire) ? 1.0f : 0.5f;
				this.PlanetResource.Tooltip = "Resource:" + (string)this.CurrentPlanet.Resource.Name;
				this.PlanetResource.TooltipClientData = this.CurrentPlanet;
			}
			else
			{
				this.PlanetResource.Text = localizationDatatable.GetValue("%PlanetResourceNoneTitle");
				this.PlanetResource.Tooltip = string.Empty;
			}
		}
	}

	#region Private variables
	/// <summary>
	/// Subtracted twice from control widths, once for each side, before text is truncated.
	/// </summary>
	public int TextOffset = 5;
	private AGEcontrol[] planetOutputSymbols;
	private AGEcontrol[] planetOutputValues;
	/// <summary>
	/// Holds the failure text written by IsPlanetColonizable; Refresh checks it only for the
	/// technology requirement.
	/// </summary>
	private string failure;
	private string[] outputProperties;
	/// <summary>
	/// A working string that Refresh reuses for the special tooltip, the type text and the resource
	/// text.
	/// </summary>
	private string line;
	#endregion
}
