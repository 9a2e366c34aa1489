/*
 * Turns numbers, players and factions into display strings and textures for the GUI. Number
 * helpers floor, ceil or round values into fixed format strings. Name helpers choose between a
 * player's own name, a localized AI label and a faction title, depending on player type and
 * whether a game is running. For random factions, the real entry is resolved through a faction
 * datatable that is fetched once and cached. Localized format strings pass through a shared static
 * buffer.
 */
using System;
using UnityEngine;
using static AGEcontrol;


public class GuiHelpers
{
    /// <summary>
    /// Only the final 0 is mandatory, so zero shows as "0", and no digit grouping is applied.
    /// </summary>
    public static string GuiNumberFormat = "######0";
    /// <summary>
    /// Percent formats multiply by 100, so 0.25 shows as "25%".
    /// </summary>
    public static string GuiPercentFormat = "####0%";

    /// <summary>
    /// Allows one optional decimal: 3.14 shows as "3.1" and 3.0 as "3".
    /// </summary>
    public static string TooltipNumberFormat = "######0.#";
    public static string TooltipPercentFormat = "######0.#%";

    /// <summary>
    /// Shared output buffer for Localiser.LocalizeString; each caller reads it immediately after
    /// filling it.
    /// </summary>
    private static string line = string.Empty;

    /// <summary>
    /// Percent values ignore needCeil and are rounded by the format. Other values are floored by
    /// default, so 2.7 shows "2", or "3" when needCeil is set.
    /// </summary>
    public static string FormatGui(float value, bool isPercent = false, bool needCeil = false)
    {
        if (isPercent)
        {
            return value.ToString(GuiPercentFormat);
        }

        if (needCeil)
        {
            return Mathf.CeilToInt(value).ToString(GuiNumberFormat);
        }
        return Mathf.FloorToInt(value).ToString(GuiNumberFormat);
    }

    public static string FormatGui(int value)
    {
        return value.ToString(GuiNumberFormat);
    }

    public static string FormatTooltip(float value, bool isPercent = false)
    {
        if (isPercent)
        {
            return value.ToString(TooltipPercentFormat);
        }
        return value.ToString(TooltipNumberFormat);
    }

    /// <summary>
    /// Uses the GUI format, since an integer has no fraction for the tooltip format to show.
    /// </summary>
    public static string FormatTooltip(int value)
    {
        return value.ToString(GuiNumberFormat);
    }

    /// <summary>
    /// In game, AI players get a localized label with $Index replaced by the empire index (index 3
    /// puts "3" in place of $Index). A player without an empire gives an empty string, and other
    /// players keep their own name. Out of game, the player's name is returned directly.
    /// </summary>
    public static string GetLeaderName(Player player, Faction faction, bool ingame = false)
    {
        if (ingame)
        {   
            if (player == null || player.Empire == null)
            {
                return string.Empty;
            }
            else if (player.Empire.EmpirePlayerType == Empire.PlayerType.AI)
            {
				Localiser.LocalizeString("%AICompetitorFormat", out line);
				
                return line.Replace("$Index", player.Empire.Index.ToString());
            }
            else
            {
                return player.Name;
            }
        }
        else
        {
           return player.Name;
        }
    }

	/// <summary>
	/// Same rules as the Player overload, with the name, type and index passed as plain values.
	/// </summary>
	public static string GetLeaderName(string playerName, Empire.PlayerType playerType, int empireIndex, Faction faction, bool ingame)
    {
        if (ingame)
        {
			if (playerType == Empire.PlayerType.AI)
            {				
				Localiser.LocalizeString("%AICompetitorFormat", out line);
				
                return line.Replace("$Index", empireIndex.ToString());
            }
            else
            {
				return playerName;
            }
        }
        else
        {
			return playerName;
        }
    }

    /// <summary>
    /// Pirate and AI empires are named by their faction's in-game title; any other player type uses
    /// the player's name.
    /// </summary>
    public static string GetEmpireName(Player player, Faction faction)
    {
        if (player == null)
        {           
            return string.Empty;
        }

        if (player.Empire.EmpirePlayerType == Empire.PlayerType.Pirates)
        {
            return GetFactionName(faction, true);
        }
        else if (player.Empire.EmpirePlayerType == Empire.PlayerType.AI)
        {
            return GetFactionName(faction, true);
        }
        else
        {
            return player.Name;
        }
    }

	public static string GetEmpireName(string playerName, Empire.PlayerType playerType, Faction faction)
	{
		// Without a faction there is no title to show, so the plain player name is returned before
		// the type is checked.
		if (faction == null)
		{           
			return playerName;
		}
		
		if (playerType == Empire.PlayerType.Pirates)
		{
			return GetFactionName(faction, true);
		}
		else if (playerType == Empire.PlayerType.AI)
		{
			return GetFactionName(faction, true);
		}
		else
		{
			return playerName;
		}
	}
	
	/// <summary>
	/// Filled on the first access to FactionDatatable, so later calls skip the datatable lookup.
	/// </summary>
	private static IFactionDatatable factionDatatable = null;
	public static IFactionDatatable FactionDatatable
	{
		get
		{
			if (factionDatatable == null)
			{
				factionDatatable = _Datatables.GetDatatable<IFactionDatatable>();
			}
			return factionDatatable;
		}
	}

    public static string GetFactionName(Faction faction, bool ingame = false)
    {   
        if (faction == null)
            return string.Empty;

        if (ingame)
        {
            // In game, a random faction's title comes from the datatable entry matching its Name;
            // out of game, the random faction's own title is used.
            if(faction.Random)
            {
                return Localiser.LocalizeString(FactionDatatable.GetValue((string)faction.Name)._GuiDatatableElement.Title);
            }
            else if (faction.Editable)
            {
                return faction.LocalizedName;
            }
            else
            {
                return Localiser.LocalizeString(faction._GuiDatatableElement.Title);
            }
        }
        else
        {
            if(faction.Random)
            {
                return Localiser.LocalizeString(faction._GuiDatatableElement.Title);
            }
            else if (faction.Editable)
            {
                return faction.LocalizedName;
            }
            else
            {
                return Localiser.LocalizeString(faction._GuiDatatableElement.Title);
            }
        }
    }

    /// <summary>
    /// Returns a tooltip key rather than text; a standard faction named Foo yields
    /// "General:FactionNameFoo".
    /// </summary>
    public static string GetFactionTooltip(Faction faction, bool ingame = false)
    {
        if (faction == null)
            return string.Empty;

        if (ingame)
        {
            if(faction.Editable)
            {
                return "General:FactionNameCustom";
            }
            else
            {
                return "General:FactionName"+(string)faction.Name;
            }
        }
        else
        {
            // Out of game, a faction counts as random either by its Random flag or by the name
            // "Random".
            if(faction.Random || faction.Name == "Random")
            {
                return "General:FactionNameRandom";
            }
            else if(faction.Standard )
            {
                return "General:FactionName"+ (string) faction.Name;
            } 
            else 
            {
                return "General:FactionNameCustom";
            }
        }
    }

    public static Texture2D GetFactionImage(Faction faction, bool ingame = false, bool large = false)
    {
        if (faction == null)
            return null;

        Faction factionData = null;
        if (ingame)
        {
            // Random factions take their icon from the resolved datatable entry, matching the
            // title lookup in GetFactionName.
            if(faction.Random)
            {
                factionData = FactionDatatable.GetValue((string)faction.Name);
            }
            else
            {             
                factionData = faction;
            }
        }
        else
        {
            factionData = faction;
        }

        // A faction without GUI data has no icon to look up, so null is returned.
        if (factionData._GuiDatatableElement == null)
            return null;

        if (large)
        {
            return AGEmanager.Instance.FindDynamicTexture(factionData._GuiDatatableElement.Icon.Large);
        }
        else
        {
            return AGEmanager.Instance.FindDynamicTexture(factionData._GuiDatatableElement.Icon.Small);   
        }
    }
}
