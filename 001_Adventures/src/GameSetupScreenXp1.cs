/*
 * Builds the Xp1 game setup screen: it creates a GameSettingsXp1, asks GameOption.GetOptions for
 * its options, and instantiates one prefab per option under GameOptionsContainer. The prefab is
 * picked by the type of the option's attribute: droplist, slider, checkbox or text field.
 */
using UnityEngine;

public class GameSetupScreenXp1 : GameSetupScreen
{
	public override void Load()
	{
		this.GameSettings = new GameSettingsXp1();

		int index = 1;

		GameOption[] options = GameOption.GetOptions(this.GameSettings, true);
		foreach (GameOption option in options)
		{
			Transform optionChild = null;

			if (option.GameOptionAttribute is GameOptionDroplistAttribute)
			{
				optionChild = GameObject.Instantiate(this.OptionDropListPrefab) as Transform;
			}
			else if (option.GameOptionAttribute is GameOptionSliderAttribute)
			{
				optionChild = GameObject.Instantiate(this.OptionSliderPrefab) as Transform;
			}
			// Toggle
			else if (option.GameOptionAttribute is GameOptionToggleAttribute)
			{
				optionChild = GameObject.Instantiate(this.OptionCheckboxPrefab) as Transform;
			}
			// Text
			else if (option.GameOptionAttribute is GameOptionTextfieldAttribute)
			{
				optionChild = GameObject.Instantiate(this.OptionTextFieldPrefab) as Transform;
			}
			else
			{
				// Options with any other attribute are logged and skipped before index advances,
				// so names stay consecutive (Option01, Option02) even when an option between them
				// is skipped.
				Diagnostics.LogError("[OptionsTabPanel] Init: unsupported attribute for game option '" + option.PropertyName + "'.");
				continue;
			}

			optionChild.parent = this.GameOptionsContainer.transform;
			optionChild.name = "Option" + index.ToString("D2");
			// Each row is stretched to the container's width before SetContent binds it to the
			// option and to this screen's game object.
			optionChild.GetComponent<AGEcontrol>().Position.width = this.GameOptionsContainer.Position.width;

            // Initialize option with game option.
            optionChild.GetComponent<OptionBase>().SetContent(option, this.gameObject);

			++index;
		}
	}
}
