/*
 * Shows the loading screen and registers it as the static Instance when Load runs. Show resets the
 * title and, when the first parameter is a bitmap path string, loads that texture as the backdrop.
 * For the Battle and Game bitmaps it then tries a wide image specific to the local player's
 * faction.
 */
using UnityEngine;

public class LoadingScreen : _Screen
{
	#region Attributes
	public static LoadingScreen Instance;

	public static string Name = "60_LoadingScreen";

	public AGEcontrol Backdrop;
	public AGEcontrol Title;
	#endregion

	public static class Bitmaps
	{
		public const string OutGameXpack = "GUI/DynamicBitmaps/Factions/xpackLoadingScreen";
		public const string OutGameVanilla = "GUI/DynamicBitmaps/Factions/vanillaLoadingScreen";
		public const string Battle = "GUI/DynamicBitmaps/Factions/sophonDescriptionWide";
		public const string Game = "GUI/DynamicBitmaps/Factions/swarmLoadingScreen";
	}

	#region Properties
	/// <summary>
	/// Write-only; the value is ignored when no Title control is attached.
	/// </summary>
	public string Text
	{
		set
		{
			if (null != this.Title)
			{
				this.Title.Text = value;
			}
		}
	}
	#endregion

	#region Public member functions
	public override void Load()
	{
		base.Load();

		LoadingScreen.Instance = this;
	}

	public override void LoadGame()
	{
		base.LoadGame();
	}

	public override void Show(params object[] parameters)
	{
		base.Show();

		this.Text = "%LoadingScreenTitle";

		if ((null != parameters) && (0 != parameters.Length) && (parameters[0] is string))
		{
			string bitmap = (string)parameters[0];

			this.Backdrop.Image = AGEmanager.Instance.FindDynamicTexture(bitmap);

			switch (bitmap)
			{
			case Bitmaps.Battle:
			case Bitmaps.Game:
				// These asserts expect a ready session with a local player and a faction, so the
				// Battle and Game bitmaps belong to screens shown after a game session exists.
				ISessionService sessionService = _Services.GetService<ISessionService>();
				Diagnostics.Assert(null != sessionService);
				Diagnostics.Assert(true == sessionService.Ready);
				Diagnostics.Assert(null != sessionService.LocalPlayer);
				Diagnostics.Assert(null != sessionService.LocalPlayer.Faction);
				string factionName = sessionService.LocalPlayer.Faction.AffinityMapping;
				// Only mappings starting with AffinityMapping are used. For AffinityMappingX, the
				// suffix X gives GUI/DynamicBitmaps/Factions/XDescriptionWide, and the generic
				// backdrop stays when that texture is not found.
				if (factionName.StartsWith("AffinityMapping"))
				{
					factionName = factionName.Substring("AffinityMapping".Length);

					bitmap = string.Format("GUI/DynamicBitmaps/Factions/{0}DescriptionWide", factionName);
					Texture2D tex = AGEmanager.Instance.FindDynamicTexture(bitmap);
					if (null != tex)
					{
						this.Backdrop.Image = tex;
					}
				}

				break;
			}
		}
	}

	public override void Hide(bool instant = false)
	{
		base.Hide(instant);
	}
	#endregion
}
