/*
 * Shows a titled table of player victory scores. Init creates a fixed pool of hidden rows,
 * ResetVictoryStatuses hides them all, and AddVictoryScore fills the first hidden row.
 * ComputeHeight sizes the panel from the number of visible rows.
 */
using System;
using UnityEngine;
using Cyrotor;

public class VictoryConditionsPanel : _Panel
{
	public AGEcontrol Title;

	public AGEcontrol VictoryConditionsTable;

	public Transform VictoryConditionPrefab;

	public void Init(int maxPlayers, string title)
	{
		this.Title.Text = title;
		// One hidden row is created per possible player, and rows are later reused rather than
		// recreated.
		for (int i = 0; i < maxPlayers; i++)
		{
			Transform transform = UnityEngine.Object.Instantiate(this.VictoryConditionPrefab) as Transform;
			transform.name = "VictoryCondition" + i.ToString("D2");
			transform.parent = this.VictoryConditionsTable.transform;
			AGEcontrol control = transform.GetComponent<AGEcontrol>();
			control.Init();
			control.Visible = false;
		}
	}

	public void ResetVictoryStatuses()
	{
		for (int i = 0; i < this.VictoryConditionsTable.GetChildrenControls().Count; i++)
		{
			this.VictoryConditionsTable.GetChildrenControls()[i].Visible = false;
		}
	}

	public void AddVictoryScore(Player player, Player mainPlayer, string score)
	{
		for (int i = 0; i < this.VictoryConditionsTable.GetChildrenControls().Count; i++)
		{
			PlayerScoreInfo scoreInfo = this.VictoryConditionsTable.GetChildrenControls()[i].GetComponent<PlayerScoreInfo>();
			// The first hidden row takes the score. When every row is already visible, the score
			// is dropped.
			if (!scoreInfo.AGEcontrol.Visible)
			{
				scoreInfo.AGEcontrol.Visible = true;
				scoreInfo.SetVictoryContent(player, mainPlayer, score);
				break;
			}
		}
	}

	public float ComputeHeight()
	{
		int visibleRowCount = 0;
		for (int i = 0; i < this.VictoryConditionsTable.GetChildrenControls().Count; i++)
		{
			if (this.VictoryConditionsTable.GetChildrenControls()[i].Visible)
			{
				visibleRowCount++;
			}
		}
		// With no visible rows, the height is zero, title included.
		if (visibleRowCount == 0)
		{
			return 0f;
		}
		float height = this.Title.Position.height;
		// Rows are counted in pairs, rounded up. For example, 3 visible rows add 2 child heights
		// below the title.
		height += (visibleRowCount + 1) / 2 * this.VictoryConditionsTable.GetComponent<AGEformTable>().ChildHeight;
		return height;
	}
}
