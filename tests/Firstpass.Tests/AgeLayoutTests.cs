using UnityEngine;
using Xunit;

public class AgeLayoutTests
{
	private static AGEcontrol CreateControl(string name, Transform parent, Rect position)
	{
		GameObject gameObject = new GameObject(name);
		if (parent != null)
		{
			gameObject.transform.parent = parent;
		}

		AGEcontrol control = gameObject.AddComponent<AGEcontrol>();
		control.Position = position;
		return control;
	}

	private static void Refresh(AGEcontrol control)
	{
		control.UpdateVariables();
		foreach (AGEcontrol child in control.GetChildrenControls())
		{
			Refresh(child);
		}
	}

	[Fact]
	public void Layout_AnchorsFormsArrangesTablesAndWrapsText()
	{
		PlayerLoop.Reset();
		GUISkin skin = ScriptableObject.CreateInstance<GUISkin>();
		skin.box.wordWrap = true;
		skin.box.fontSize = 10;
		AGEcontrol.InitInternal(skin);

		AGEcontrol root = CreateControl("Root", null, new Rect(0f, 0f, 800f, 600f));
		AGEcontrol panel = CreateControl("Panel", root.transform, new Rect(0f, 0f, 100f, 20f));
		AGEformAnchor anchor = panel.gameObject.AddComponent<AGEformAnchor>();
		anchor.AttachLeft = anchor.AttachRight = true;
		anchor.PercentLeft = 10f;
		anchor.PercentRight = 90f;
		anchor.AttachTop = true;
		anchor.PercentTop = 50f;
		anchor.PixelMarginTop = 20f;
		AGEformTable table = panel.gameObject.AddComponent<AGEformTable>();
		table.HorizontalSpacing = 20f;
		table.VerticalSpacing = 10f;
		table.AutoResizeHeight = true;
		AGEcontrol[] items = new AGEcontrol[4];
		for (int index = items.Length - 1; index >= 0; index--)
		{
			items[index] = CreateControl("Item" + index, panel.transform, new Rect(0f, 0f, 200f, 40f));
		}

		AGEcontrol label = CreateControl("Label", root.transform, new Rect(0f, 0f, 100f, 10f));
		label.FitHeightToTextContent = true;
		PlayerLoop.RunFrame();
		Refresh(root);

		// Between 10% and 90% of 800 wide, half way down the 580 left under the top margin.
		anchor.ComputeExtents();
		Assert.Equal(new Rect(80f, 310f, 640f, 20f), panel.GetPrivatePosition());

		// Items sorted by name, three to a row of 640, the table grown to two rows.
		table.ArrangeChildren(true);
		Assert.Equal(new Vector2(0f, 0f), items[0].GetPrivatePosition().position);
		Assert.Equal(new Vector2(220f, 0f), items[1].GetPrivatePosition().position);
		Assert.Equal(new Vector2(440f, 0f), items[2].GetPrivatePosition().position);
		Assert.Equal(new Vector2(0f, 50f), items[3].GetPrivatePosition().position);
		Assert.Equal(90f, panel.GetPrivatePosition().height);

		// 5.5 pixels a character in 100: wrapped at the last blank that fits, the height grown to
		// two 12-pixel lines; colour codes take no width.
		label.ForceText("Alpha beta gamma delta");
		Assert.Equal(new[] { "Alpha beta gamma", "delta" }, label.GetTextLines());
		Assert.Equal(24f, label.Position.height);
		Assert.Equal(label.ComputeTextWidth("Alpha"), label.ComputeTextWidth("#FF0000#Alpha#REVERT#"));
		string truncated = null;
		AGEutils.TruncateString("Alpha beta gamma delta", label, ref truncated);
		Assert.Equal("Alpha beta gamm...", truncated);
	}

	[Fact]
	public void TooltipPanel_IsPlacedBesideItsAnchorWithinTheScreen()
	{
		PlayerLoop.Reset();
		AGEcontrol.InitInternal(ScriptableObject.CreateInstance<GUISkin>());
		AGEcontrol root = CreateControl("Root", null, new Rect(0f, 0f, 1920f, 1080f));
		AGEcontrol anchor = CreateControl("Anchor", root.transform, new Rect(1800f, 100f, 50f, 30f));
		AGEcontrol panelControl = CreateControl("Tooltip", root.transform, new Rect(0f, 0f, 200f, 100f));
		AGEtooltipPanel panel = panelControl.gameObject.AddComponent<AGEtooltipPanel>();
		PlayerLoop.RunFrame();
		Refresh(root);
		panel.InitTooltip(0.2f);
		Assert.False(panelControl.Visible);
		panel.Show();
		Assert.True(panelControl.Visible);

		// At the cursor, pushed back inside the screen on the right.
		panel.PlacePanel(new Vector2(1900f, 10f), null, AGEtooltipAnchorMode.FREE);
		Assert.Equal(new Vector2(1720f, 26f), panelControl.Position.position);
		// No room on the anchor's right, so on its left.
		panel.PlacePanel(new Vector2(1810f, 110f), anchor, AGEtooltipAnchorMode.Border);
		Assert.Equal(new Vector2(1584f, 100f), panelControl.Position.position);
		panel.PlacePanel(new Vector2(1810f, 110f), anchor, AGEtooltipAnchorMode.BL2BL);
		Assert.Equal(new Vector2(1720f, 146f), panelControl.Position.position);
	}

	[Fact]
	public void Control_StartedUnderADisabledParentIsItsChildOnceTheParentIsEnabled()
	{
		PlayerLoop.Reset();
		AGEcontrol.InitInternal(ScriptableObject.CreateInstance<GUISkin>());
		AGEcontrol root = CreateControl("Root", null, new Rect(0f, 0f, 800f, 600f));
		root.enabled = false;
		AGEcontrol child = CreateControl("Child", root.transform, new Rect(0f, 0f, 100f, 20f));
		PlayerLoop.RunFrame();
		root.enabled = true;
		PlayerLoop.RunFrame();
		Assert.Contains(child, root.GetChildrenControls());
		root.SetRenderedControl(true);
		Assert.True(child.GetRenderedControl());
	}
}
