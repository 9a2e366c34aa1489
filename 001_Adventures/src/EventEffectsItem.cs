using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One row of the empire factors' event column: an event's title above the effects it applies
/// to the empire, or, with no event, the effects of events aimed at other empires.
/// </summary>
public class EventEffectsItem : MonoBehaviour
{
	#region Fields

	public AGEcontrol AGEcontrol;

	public AGEcontrol EventTitle;

	public AGEcontrol EffectsTable;

	public Transform EffectPrefab;

	private EffectMapper effectMapper;

	#endregion

	#region Properties

	/// <summary>
	/// Height of the row once filled: the title above the effect lines.
	/// </summary>
	public float PositionHeight
	{
		get;
		private set;
	}

	#endregion

	#region Methods

	public void Init()
	{
		this.effectMapper = base.GetComponent<EffectMapper>();
		this.effectMapper.Init(this.EffectsTable, this.EffectPrefab, base.name, true);
	}

	public void SetContent(AchievementDatatableElement_Event achievementEvent, List<AchievementEffect> effects)
	{
		if (null != achievementEvent)
		{
			AGEcontrol.Localiser.LocalizeString(achievementEvent._GuiDatatableElement.Title, out this.EventTitle.Text);
		}
		else
		{
			AGEcontrol.Localiser.LocalizeString("%EmpireFactorsExternalEventsTitle", out this.EventTitle.Text);
		}

		IDatatable<SimulationObjectDescriptor> descriptorDatatable = _Datatables.GetDatatable<IDatatable<SimulationObjectDescriptor>>();
		this.effectMapper.ResetEffects();
		for (int i = 0; i < effects.Count; i++)
		{
			string scope = effects[i].BuildEffectScopeDescription();
			string description = effects[i].BuildEffectDescription();
			if (!string.IsNullOrEmpty(description))
			{
				string[] parts = new string[] { scope, effects[i].BuildEffectFrequencyDescription(), effects[i].BuildEffectDurationDescription() };
				for (int j = 0; j < parts.Length; j++)
				{
					if (!string.IsNullOrEmpty(parts[j]))
					{
						description = description + " " + parts[j];
					}
				}

				this.effectMapper.GenerateEffect(description);
			}

			if (null != effects[i].Descriptors)
			{
				for (int j = 0; j < effects[i].Descriptors.Length; j++)
				{
					this.effectMapper.GenerateEffect(descriptorDatatable.GetValue(effects[i].Descriptors[j]), effects[i].Duration, scope, true);
				}
			}
		}

		this.effectMapper.SortEffects();

		// One line per effect under the title; the rows share the prefab's height.
		List<AGEcontrol> lines = this.EffectsTable.GetChildrenControls();
		float lineHeight = (0 < lines.Count) ? lines[0].Position.height : 0f;
		this.EffectsTable.Position.height = this.effectMapper.GetEffectsCount() * lineHeight;
		this.PositionHeight = this.EffectsTable.Position.y + this.EffectsTable.Position.height;
		this.AGEcontrol.Position.height = this.PositionHeight;
	}

	#endregion
}
