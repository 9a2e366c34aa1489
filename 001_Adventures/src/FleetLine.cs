/*
 * Fills one row of a fleet list in the UI in one of three modes: a summary from plain numbers, a
 * full view built from a Fleet, or a "more fleets" line that hides every stat. The full view reads
 * the local session to choose the title, then shows command, power, health, hero, movement and
 * mission. The hero callbacks depend on SetContent(Fleet) having set Fleet and on the static
 * HeroChoicePanel being assigned. Assign, heal and clone orders each subscribe to the empire's
 * MyHeroesCollectionChanged, and the handler redraws the row and then unsubscribes itself.
 */
using System;
using Cyrotor;
using UnityEngine;


public class FleetLine : _Panel
{
	/// <summary>
	/// Shared by every row. The hero callbacks use these without a null check, so they must be
	/// assigned before those callbacks run.
	/// </summary>
	public static HeroChoicePanel	HeroChoicePanel = null;
	public static FleetChoicePanel	FleetChoicePanel = null;
	
	public AGEcontrolToggle	SelectionToggle = null;
	public AGEcontrolButton	SelectionButton = null;
	public AGEcontrolLabel	HeaderLabel = null;
	public AGEcontrolLabel	TitleLabel = null;
	public AGEcontrolLabel	CommandSymbolLabel = null;
	public AGEcontrolLabel	CommandCapacityLabel = null;
	public AGEcontrolLabel	PowerSymbolLabel = null;
	public AGEcontrolLabel	PowerPointsLabel = null;
	public AGEcontrolLabel	InvasionPowerSymbolLabel = null;
	public AGEcontrolLabel	InvasionPowerPointsLabel = null;
	public AGEcontrolLabel	HPSymbolLabel = null;
	public AGEcontrolLabel	HPPointsLabel = null;
	public AGEcontrolLabel	HeroSymbolLabel = null;
	public AGEcontrol		HeroZone = null;
	public AGEcontrolLabel	MoveSymbolLabel = null;
	public AGEcontrolLabel	MovePointsLabel = null;
	public AGEcontrolLabel	MissionIconLabel = null;
	public AGEcontrolLabel	MissionValueLabel = null;

	/// <summary>
	/// ComputeHealthColor picks one of these three colors from the fleet's health ratio.
	/// </summary>
	public Color	FullHealthColor;
	public Color	DamagedColor;
	public Color	CriticalColor;
	
	/// <summary>
	/// Both SetContent overloads use DefaultTitleWidth. SetContentAdditionalFleets uses
	/// ExtendedTitleWidth because its row hides every other label and gives the title the space.
	/// </summary>
	public float	DefaultTitleWidth = 0.0f;
	public float	ExtendedTitleWidth = 0.0f;

    /// <summary>
    /// These are the property keys read from each ship when health is summed.
    /// </summary>
    private static StaticString healthProperty = "Health";
    private static StaticString maxHealthProperty = "MaxHealth";

    public int	Index {
        get;
        set;
    }

    /// <summary>
    /// SetContent(Fleet) sets this. The summary overload of SetContent and OnDestroy set it back to
    /// null.
    /// </summary>
    public Fleet	Fleet {
        get;
        private set;
    }

    public IComparable Comparable {
        get;
        set;
    }

	/// <summary>
	/// Adds up current and maximum health over all non-null ships. If the Ships array is null, both
	/// outputs stay 0. Example: ships at 50/100 and 100/100 give currentHealth 150 and maxHealth
	/// 200.
	/// </summary>
	public static void ComputeFleetHealth(Fleet fleet, out float currentHealth, out float maxHealth)
	{
		maxHealth = 0f;
		currentHealth = 0f;
		
		if (fleet.Ships == null)
			return ;
		for (int i = 0; i < fleet.Ships.Length; ++i)
		{
			if (fleet.Ships[i] == null)
				continue;
			
			maxHealth     += fleet.Ships[i].GetPropertyValue(maxHealthProperty);
			currentHealth += fleet.Ships[i].GetPropertyValue(healthProperty);
		}
	}
	
	/// <summary>
	/// The thresholds are strict. A ratio of 0.8 gives fullColor, exactly 0.75 gives damagedColor,
	/// and exactly 0.25 gives criticalColor.
	/// </summary>
	public static Color	ComputeHealthColor(float lifePercent, Color fullColor, Color damagedColor, Color criticalColor)
	{
		if (lifePercent > 0.75f)
			return fullColor;
		else if (lifePercent > 0.25f)
			return damagedColor;
		else
			return criticalColor;
	}

    public void	Init()
    {
    }

	/// <summary>
	/// Summary mode with no fleet object. It shows the ship icon, the ship count and rounded power
	/// values, and hides the health, hero and movement labels. The invasion labels are optional, so
	/// they are checked for null.
	/// </summary>
	public void	SetContent(string title, int shipsNumber, float power, float invasion)
	{
	    this.HeaderLabel.Visible   = true;
        this.TitleLabel.Visible    = true;
		this.TitleLabel.Position.width = this.DefaultTitleWidth;
        this.CommandSymbolLabel.Visible  = true;
        this.CommandCapacityLabel.Visible = true;
        this.PowerSymbolLabel.Visible    = true;
        this.PowerPointsLabel.Visible    = true;
		if (this.InvasionPowerSymbolLabel != null)
			this.InvasionPowerSymbolLabel.Visible  = true;
		if (this.InvasionPowerPointsLabel != null)
		{
			this.InvasionPowerPointsLabel.Visible    = true;
			this.InvasionPowerPointsLabel.Text = Mathf.Round(invasion).ToString();
		}
		
		// Drops any fleet shown earlier, so the hero callbacks and OnDestroy find no fleet on this
		// row.
		this.Fleet = null;
        this.HeaderLabel.LocalColor	= Color.white;
		this.TitleLabel.Text		= title;
		this.CommandSymbolLabel.Image		 = AGEmanager.Instance.FindDynamicTexture("shipSmall", false);
        this.CommandCapacityLabel.Text		 = shipsNumber.ToString();
        this.PowerPointsLabel.Text			 = Mathf.Round(power).ToString();

        this.HPSymbolLabel.Visible    = false;
        this.HPPointsLabel.Visible    = false;
        this.HeroSymbolLabel.Visible  = false;
        this.HeroZone.Visible         = false;
        this.MoveSymbolLabel.Visible  = false;
        this.MovePointsLabel.Visible  = false;
	}
	
	/// <summary>
	/// Labels are made visible and Fleet is stored before the session checks. If a check returns
	/// early, the labels keep whatever text an earlier call left in them.
	/// </summary>
	public void	SetContent(Fleet newFleet)
	{
        const bool assertionsEnabled = true;
		if (this.HeaderLabel != null)
			this.HeaderLabel.Visible   = true;
        this.TitleLabel.Visible    = true;
		this.TitleLabel.Position.width = this.DefaultTitleWidth;
        this.CommandCapacityLabel.Visible = true;
        this.PowerPointsLabel.Visible    = true;
		if (this.InvasionPowerPointsLabel != null)
			this.InvasionPowerPointsLabel.Visible    = true;

		this.Fleet		= newFleet;
		this.TitleLabel.SetPrivatePosition(this.TitleLabel.Position);
        // Asserts that the session service exists and reports Ready before its session is read.
        var sessionManagement = _Services.GetService<ISessionManagementService>(); Diagnostics.Assert(sessionManagement != null); Diagnostics.Assert(assertionsEnabled == sessionManagement.Ready);
        if (sessionManagement.Session == null || (sessionManagement.Session.Opened == false)) { 
            return; 
        }
        if (sessionManagement.Session.LocalPlayer == null) {
			return ; 
        }
		Empire		localEmpire = _Services.GetService<ISessionService>().LocalPlayer.Empire;
		if (localEmpire == null) {
			return ;
        }
		// The local empire's own fleets show their localized name. Other fleets get a title chosen
		// by diplomatic status. A status not listed below leaves the previous title text in place.
		if (this.Fleet.Empire == localEmpire)
		{
			AGEcontrol.Localiser.LocalizeString(this.Fleet.Name, out this.TitleLabel.Text);
		}
		else
		{
			DiplomaticStatusDatatableElement	dipEl = localEmpire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(this.Fleet.Empire);
			if (dipEl != null)
			{
				if (dipEl.Name == DiplomaticStatusDatatableElement.War ||
				    dipEl.Name == DiplomaticStatusDatatableElement.ColdWar ||
				    dipEl.Name == DiplomaticStatusDatatableElement.Pirate)
					AGEcontrol.Localiser.LocalizeString("%EnemyFleetTitle", out this.TitleLabel.Text);
				else if (dipEl.Name == DiplomaticStatusDatatableElement.Peace)
					AGEcontrol.Localiser.LocalizeString("%FriendlyFleetTitle", out this.TitleLabel.Text);
				else if (dipEl.Name == DiplomaticStatusDatatableElement.Alliance)
					AGEcontrol.Localiser.LocalizeString("%AllyFleetTitle", out this.TitleLabel.Text);
			}
			else
			{
				AGEcontrol.Localiser.LocalizeString("%UnknownFleetTitle", out this.TitleLabel.Text);
			}
		}
		// Shortens the title to fit the label, using '.' as the truncation character.
		AGEutils.TruncateString(TitleLabel.Text, this.TitleLabel, ref this.TitleLabel.Text, '.');
		if (this.HeaderLabel != null)
        	this.HeaderLabel.LocalColor	= this.Fleet.Empire.Color;

		// Shown as "current/max": the fleet's command points over the owning empire's maximum
		// command points.
		float		commandValue = this.Fleet.GetPropertyValue(SimulationObjectProperties.CommandPoint);
		float		maxCommand = this.Fleet.Empire.GetPropertyValue(SimulationObjectProperties.MaxCommandPoint);
		if (this.CommandSymbolLabel != null)
		{
			this.CommandSymbolLabel.Visible  = true;
			this.CommandSymbolLabel.Image	 = AGEmanager.Instance.FindDynamicTexture("commandSmall", false);
		}
        this.CommandCapacityLabel.Text		 = GuiHelpers.FormatGui(commandValue, false, false) + "/" + GuiHelpers.FormatGui(maxCommand, false, false);
		if (this.PowerSymbolLabel != null)
		    this.PowerSymbolLabel.Visible    = true;
		if (this.PowerPointsLabel != null)
		{
		    this.PowerPointsLabel.Visible     = true;
		    this.PowerPointsLabel.Text		  = GuiHelpers.FormatGui(this.Fleet.GetPropertyValue(SimulationObjectProperties.MilitaryPower), false, false);
		}
		if (this.InvasionPowerSymbolLabel != null)
			this.InvasionPowerSymbolLabel.Visible  = true;
		if (this.InvasionPowerPointsLabel != null)
		{
			this.InvasionPowerPointsLabel.Visible    = true;
			this.InvasionPowerPointsLabel.Text = GuiHelpers.FormatGui(this.Fleet.GetPropertyValue(SimulationObjectProperties.MilitaryPowerInvasion), false, false);
		}

        if (this.HPSymbolLabel != null)
            this.HPSymbolLabel.Visible    = true;
        this.HPPointsLabel.Visible    = true;

		float		healthValue;
        float       maxHealthValue;
		FleetLine.ComputeFleetHealth(this.Fleet, out healthValue, out maxHealthValue);
		// The ratio stays 0 when maxHealth is 0. This avoids a division by zero and yields the
		// critical color.
		float		perc = 0f;
		if (maxHealthValue != 0f)
			perc = healthValue / maxHealthValue;
		// Offsets the HP label by the missing health. Example: a ratio of 0.75 sets PercentTop to
		// 25.
		this.HPPointsLabel.GetComponent<AGEformAnchor>().PercentTop = 100.0f * (1f - perc);
        this.HPPointsLabel.LocalColor   = FleetLine.ComputeHealthColor(perc, this.FullHealthColor, this.DamagedColor, this.CriticalColor);
		
        // The hero symbol is shown only while the expansion pack is not activated. The hero zone
        // itself is always shown.
        if (this.HeroSymbolLabel != null && ! DLC.ExpansionPack.Activated)
            this.HeroSymbolLabel.Visible  = true;
        this.HeroZone.Visible         = true;
		
		// Hero interaction is turned off for empires whose simulation object carries the
		// "AffinityHarmony" tag.
		HeroZone.Enable = ! this.Fleet.Empire.SimulationObject.Tags.Contains("AffinityHarmony");
		this.HeroZone.GetComponent<HeroCard>().SetContent(this.Fleet.Hero, 
		                                                  HeroCardMode.OVERVIEW, HeroAssignmentType.FLEET);

		// Movement is scaled by Speed. Example: MaxMovement 4, Speed 1.5 and Movement 2 give a max
		// of 6, 3 used and 3 left, shown as "3/6".
		float       movementValue = this.Fleet.GetPropertyValue("Speed");
		int         maxMovementValue = Mathf.RoundToInt(this.Fleet.GetPropertyValue(SimulationObjectProperties.MaxMovement) * movementValue);
		int         movementLeft = maxMovementValue - Mathf.RoundToInt(this.Fleet.GetPropertyValue(SimulationObjectProperties.Movement) * movementValue);
		if (this.MoveSymbolLabel != null)
			this.MoveSymbolLabel.Visible  = true;
		this.MovePointsLabel.Visible  = true;
		this.MovePointsLabel.Text     = GuiHelpers.FormatGui(movementLeft) + "/" + GuiHelpers.FormatGui(maxMovementValue);

		// The mission is the orbited system first, then the end of the fleet's path. If neither
		// exists, only a warning is logged. MissionValueLabel is used only inside the
		// MissionIconLabel null check.
		if (this.MissionIconLabel != null)
		{
			if (this.Fleet.Orbit != null)
			{
				StarSystem			orbitedPlanet = this.Fleet.Orbit;
				
				this.MissionValueLabel.Text = orbitedPlanet.LocalizedName;
				if (orbitedPlanet.Empire == null)
				{
					this.MissionIconLabel.Image  = AGEmanager.Instance.FindDynamicTexture("OrbitingNeutral", false);
				}
				else if (orbitedPlanet.Empire == this.Fleet.Empire)
				{
					this.MissionIconLabel.Image  = AGEmanager.Instance.FindDynamicTexture("OrbitingFriendly", false);
				}
				else
				{
					// ColdWar is passed as the second argument. War and ColdWar both give the
					// enemy icon, and any other unlisted status leaves the icon unchanged.
					DiplomaticStatusDatatableElement	dipEl = this.Fleet.Empire.DepartmentOfForeignAffairs.GetDiplomaticStatusFor(orbitedPlanet.Empire, DiplomaticStatusDatatableElement.ColdWar);
					
					if (dipEl.Name == DiplomaticStatusDatatableElement.War ||
					    dipEl.Name == DiplomaticStatusDatatableElement.ColdWar)
					{
						this.MissionIconLabel.Image = AGEmanager.Instance.FindDynamicTexture("OrbitingEnemy", false);
					}
					else if (dipEl.Name == DiplomaticStatusDatatableElement.Peace)
					{
						this.MissionIconLabel.Image = AGEmanager.Instance.FindDynamicTexture("OrbitingNeutral", false);
					}
					else if (dipEl.Name == DiplomaticStatusDatatableElement.Alliance)
					{
						this.MissionIconLabel.Image = AGEmanager.Instance.FindDynamicTexture("OrbitingFriendly", false);
					}
				}
			}
			else if (this.Fleet.Path != null && this.Fleet.Path.End != null)
			{
				this.MissionIconLabel.Image = AGEmanager.Instance.FindDynamicTexture("MovingTo", false);
				this.MissionValueLabel.Text = this.Fleet.Path.End.LocalizedName;
			}
			else
				Diagnostics.LogWarning("Print unknown mission for fleet " + this.Fleet.Name);
			
		}
	}
	
	/// <summary>
	/// Any number of 1 or less, including 0, uses the singular text. "$Number" in the localized
	/// text is replaced with the count.
	/// </summary>
	public void	SetContentAdditionalFleets(int number)
	{
        this.TitleLabel.Visible    = true;
		this.TitleLabel.Position.width = this.ExtendedTitleWidth;
		if (number <= 1)
			AGEcontrol.Localiser.LocalizeString("%FleetTooltipMoreSingle", out this.TitleLabel.Text);
		else
			AGEcontrol.Localiser.LocalizeString("%FleetTooltipMorePlural", out this.TitleLabel.Text);
		this.TitleLabel.Text = this.TitleLabel.Text.Replace("$Number", number.ToString());
        this.HeaderLabel.Visible   = false;
        this.CommandSymbolLabel.Visible  = false;
        this.CommandCapacityLabel.Visible = false;
        this.PowerSymbolLabel.Visible    = false;
        this.PowerPointsLabel.Visible    = false;
		if (this.InvasionPowerSymbolLabel != null)
			this.InvasionPowerSymbolLabel.Visible  = false;
		if (this.InvasionPowerPointsLabel != null)
			this.InvasionPowerPointsLabel.Visible    = false;
        this.HPSymbolLabel.Visible    = false;
        this.HPPointsLabel.Visible    = false;
        this.HeroSymbolLabel.Visible  = false;
        this.HeroZone.Visible         = false;
        this.MoveSymbolLabel.Visible  = false;
        this.MovePointsLabel.Visible  = false;
	}
	
	/// <summary>
	/// Opens the shared chooser in fleet-assignment mode for this row's fleet, passing this row's
	/// GameObject, and shows it for the fleet's owning empire.
	/// </summary>
	public void	OnChangeHeroCB(GameObject obj)
	{
		FleetLine.HeroChoicePanel.SetListMode(HeroListMode.FLEET_ASSIGNMENT, this.Fleet.Name, base.gameObject, this.Fleet);
		FleetLine.HeroChoicePanel.Show(this.Fleet.Empire);
	}

	/// <summary>
	/// Expects a Hero in obj. It issues the assignment order and hides the chooser. The redraw
	/// waits for the heroes collection to change, through the subscription added here.
	/// </summary>
	public void	AcknowledgeFleetAssignment(object obj)
	{
		Hero		hero = (Hero)obj;
		this.Fleet.Empire.DepartmentOfEducation.OrderAssignHeroToFleet(hero, this.Fleet);
		FleetLine.HeroChoicePanel.Hide(false);
		this.Fleet.Empire.DepartmentOfEducation.MyHeroesCollectionChanged += this.DepartmentOfEducation_HeroesCollectionChanged;
	}

	/// <summary>
	/// The unassign order goes through the hero's current fleet's empire, and only if both exist.
	/// The row is redrawn at once instead of waiting for the collection event.
	/// </summary>
	public void	AcknowledgeUnassignment(Hero hero)
	{
		if ((hero.Fleet != null) && (hero.Fleet.Empire != null))
			hero.Fleet.Empire.DepartmentOfEducation.OrderUnassignHeroToFleet(hero);
		FleetLine.HeroChoicePanel.Hide(false);
		SetContent(this.Fleet);
	}

	/// <summary>
	/// Heal and clone follow the same pattern as assignment: issue the order, then redraw when the
	/// heroes collection changes.
	/// </summary>
	public void	AcknowledgeHeal(object obj)
	{
		Hero		hero = (Hero)obj;
		this.Fleet.Empire.DepartmentOfEducation.OrderHeroHeal(hero);
		this.Fleet.Empire.DepartmentOfEducation.MyHeroesCollectionChanged += this.DepartmentOfEducation_HeroesCollectionChanged;
	}

	public void	AcknowledgeCloning(object obj)
	{
		Hero		hero = (Hero)obj;
		this.Fleet.Empire.DepartmentOfEducation.OrderHeroClone(hero);
		this.Fleet.Empire.DepartmentOfEducation.MyHeroesCollectionChanged += this.DepartmentOfEducation_HeroesCollectionChanged;
	}

	/// <summary>
	/// A one-shot handler: it redraws the row, refreshes the chooser, then removes itself, so a
	/// later collection change does not redraw again until a new order subscribes it.
	/// </summary>
	public void	DepartmentOfEducation_HeroesCollectionChanged(object sender, System.ComponentModel.CollectionChangeEventArgs args)
	{
		SetContent(this.Fleet);
		FleetLine.HeroChoicePanel.Refresh();
		this.Fleet.Empire.DepartmentOfEducation.MyHeroesCollectionChanged -= this.DepartmentOfEducation_HeroesCollectionChanged;
	}

	/// <summary>
	/// Removes a pending subscription so the event does not call into a destroyed row.
	/// </summary>
	protected void	OnDestroy()
	{
		if (Fleet != null && Fleet.Empire != null)
			Fleet.Empire.DepartmentOfEducation.MyHeroesCollectionChanged -= this.DepartmentOfEducation_HeroesCollectionChanged;
		Fleet = null;
	}
}
