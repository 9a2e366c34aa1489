/*
 * Fills one ship entry with an image and design name, a health gauge, a level badge, a destroyed
 * marker and a ship count. Each SetContent overload other than SetContent(ShipDesign) calls that
 * overload for the image and name, then sets the optional controls, skipping any that are null.
 * Health comes from the ship's properties, a passed value, explicit numbers, or a battle ship's
 * alteration status. SimShip keeps the ship that UpdateContent reads later.
 */
using UnityEngine;

public class ShipItem : MonoBehaviour {
    public AGEcontrol AGEcontrol;

    public AGEcontrolToggle ShipToggle;
    public AGEcontrol ShipImage;
    public AGEcontrol LifeGauge;
    public AGEcontrol Level;
    public AGEcontrol DesignName;
    public AGEcontrol ShipsNumber;
    public AGEcontrol Destroyed;

    /// <summary>
    /// These colors mark health fractions above 0.75, above 0.25, and 0.25 or below.
    /// </summary>
    public Color FullLifeColor = Color.green;
    public Color DamagedColor = Color.yellow;
    public Color LowLifeColor = Color.red;

    public Ship SimShip { get; private set; }

    public System.IComparable Comparable { get; set; }

    private string suffix = string.Empty;

    public void SetContent(Ship ship) {
        this.SimShip = ship;
        this.SetContent(ship.ShipDesign);


        // Health
        var health = this.SimShip.GetPropertyValue("Health");
        if (this.LifeGauge != null) {
            float maxHealth = this.SimShip.GetPropertyValue("MaxHealth");          
            // With 30 health of 100, factor is 0.3. That picks the damaged color and sets
            // PercentTop to 70.
            float factor = health / maxHealth;
            if (factor > 0.75f) {
                this.LifeGauge.LocalColor = this.FullLifeColor;
            } else if (factor > 0.25f) {
                this.LifeGauge.LocalColor = this.DamagedColor;
            } else {
                this.LifeGauge.LocalColor = this.LowLifeColor;
            }
            this.LifeGauge.GetComponent<AGEformAnchor>().PercentTop = 100.0f * (1.0f - factor);
            this.LifeGauge.Visible = true;
        }

        // Level
        if (this.Level != null) {
            // The Level property value is appended to the texture path, so level 3 loads
            // shipLevel3.
            Texture2D levelTexture = AGEmanager.Instance.FindDynamicTexture("Gui/AtlasedBitmaps/Ship/shipLevel" + this.SimShip.GetPropertyValue("Level"), false);
            this.Level.Image = levelTexture;
            this.Level.Visible = true;
        }

        // Destroyed
        if (this.Destroyed != null) {
            // Health is read before the gauge check, so the marker still follows it when there is
            // no gauge. It shows at zero health or below.
            this.Destroyed.Visible = health <= 0.0f;
        }

        // Number
        if (this.ShipsNumber != null) {
            this.ShipsNumber.Visible = false;
        }
    }

    /// <summary>
    /// This works the same as SetContent(Ship), except that the passed realHealth is used instead
    /// of the Health property.
    /// </summary>
    public void SetContent(Ship ship, float realHealth) {
        this.SimShip = ship;
        this.SetContent(ship.ShipDesign);


        // Health
        var health = realHealth;
        if (this.LifeGauge != null) {
            float maxHealth = this.SimShip.GetPropertyValue("MaxHealth");
            float factor = health / maxHealth;
            if (factor > 0.75f) {
                this.LifeGauge.LocalColor = this.FullLifeColor;
            } else if (factor > 0.25f) {
                this.LifeGauge.LocalColor = this.DamagedColor;
            } else {
                this.LifeGauge.LocalColor = this.LowLifeColor;
            }
            this.LifeGauge.GetComponent<AGEformAnchor>().PercentTop = 100.0f * (1.0f - factor);
            this.LifeGauge.Visible = true;
        }

        // Level
        if (this.Level != null) {
            Texture2D levelTexture = AGEmanager.Instance.FindDynamicTexture("Gui/AtlasedBitmaps/Ship/shipLevel" + this.SimShip.GetPropertyValue("Level"), false);
            this.Level.Image = levelTexture;
            this.Level.Visible = true;
        }

        // Destroyed
        if (this.Destroyed != null) {
            this.Destroyed.Visible = health <= 0.0f;
        }

        // Number
        if (this.ShipsNumber != null) {
            this.ShipsNumber.Visible = false;
        }
    }

    /// <summary>
    /// No ship is stored here, so SimShip keeps any earlier value. Health, max health and level
    /// come only from the arguments.
    /// </summary>
    public void SetContent(ShipDesign shipDesign, float health, float maxHealth, float level) {
        this.SetContent(shipDesign);

        
        // Health
        if (this.LifeGauge != null) {
            float factor = health / maxHealth;
            if (factor > 0.75f) {
                this.LifeGauge.LocalColor = this.FullLifeColor;
            } else if (factor > 0.25f) {
                this.LifeGauge.LocalColor = this.DamagedColor;
            } else {
                this.LifeGauge.LocalColor = this.LowLifeColor;
            }
            this.LifeGauge.GetComponent<AGEformAnchor>().PercentTop = 100.0f * (1.0f - factor);
            this.LifeGauge.Visible = true;
        }

        // Level
        if (this.Level != null) {
            Texture2D levelTexture = AGEmanager.Instance.FindDynamicTexture("Gui/AtlasedBitmaps/Ship/shipLevel" + level, false);
            this.Level.Image = levelTexture;
            this.Level.Visible = true;
        }

        // Destroyed
        if (this.Destroyed != null) {
            this.Destroyed.Visible = health <= 0.0f;
        }

        // Number
        if (this.ShipsNumber != null) {
            this.ShipsNumber.Visible = false;
        }
    }

    /// <summary>
    /// SimShip must be set before UpdateContent, which reads Health, MaxHealth and Level from it.
    /// </summary>
    public void SetContent(BattleShip ship) {
        this.SimShip = ship.BattleSimulationShip.Ship;
        this.SetContent(ship.BattleSimulationShip.Ship.ShipDesign);
        UpdateContent(ship);
    }

    public void UpdateContent(BattleShip ship) {
        // Health stays 0 when the battle ship has no simulation ship or the gauge is null, so the
        // destroyed marker then shows.
        var health = 0f;

        // Health
        if (ship.BattleSimulationShip != null && ship.BattleSimulationShip.Ship != null && this.LifeGauge != null) {
            // The alteration status health, when present, takes precedence over the ship's Health
            // property.
            if (ship.AlterationStatus != null) {
                health = ship.AlterationStatus.Health;
            } else {
                health = this.SimShip.GetPropertyValue("Health");
            }
            float maxHealth = this.SimShip.GetPropertyValue("MaxHealth");
            float factor = health / maxHealth;
            if (factor > 0.75f) {
                this.LifeGauge.LocalColor = this.FullLifeColor;
            } else if (factor > 0.25f) {
                this.LifeGauge.LocalColor = this.DamagedColor;
            } else {
                this.LifeGauge.LocalColor = this.LowLifeColor;
            }
            this.LifeGauge.GetComponent<AGEformAnchor>().PercentTop = 100.0f * (1.0f - factor);
            this.LifeGauge.Visible = true;
        }

        // Level
        if (this.Level != null) {
            Texture2D levelTexture = AGEmanager.Instance.FindDynamicTexture("Gui/AtlasedBitmaps/Ship/shipLevel" + this.SimShip.GetPropertyValue("Level"), false);
            this.Level.Image = levelTexture;
            this.Level.Visible = true;
        }

        // Destroyed
        if (this.Destroyed != null) {
            this.Destroyed.Visible = health <= 0.0f;
        }
    }

    public void SetContent(ShipDesign design, int shipsNumber, bool showDestroyed = false) {
        // A count of zero or less blanks the text but leaves visibility unchanged. A count of 3
        // shows "x 3".
        if (shipsNumber <= 0) {
            this.ShipsNumber.Text = string.Empty;
        } else {
            this.ShipsNumber.Text = "x " + shipsNumber;
            this.ShipsNumber.Visible = true;
        }

        this.SetContent(design);

        // Destroyed
        if (this.Destroyed != null) {
            // Here the destroyed marker follows the caller's flag rather than any health value.
            this.Destroyed.Visible = showDestroyed;
        }

        // Health
        if (this.LifeGauge != null) {
            this.LifeGauge.Visible = false;
        }

        // Level
        if (this.Level != null) {
            this.Level.Visible = false;
        }
    }

    public void SetContent(ShipDesign design) {
        Texture2D shipDesignTexture = AGEmanager.Instance.FindDynamicTexture(design._GuiDatatableElement.Icon.Small, false);
        this.ShipImage.Image = shipDesignTexture;
        // The suffix is reset on every call so an earlier design's revision does not carry over. A
        // revision of 1 or less gets no suffix, and revision 3 gets " 3".
        this.suffix = string.Empty;
        if (design.ModelRevision > 1) {
            suffix = " " + design.ModelRevision.ToString();
        }
        AGEutils.TruncateStringWithSuffix(design.LocalizedName.ToUpper(), suffix, this.DesignName, ref this.DesignName.Text);
    }
}
