using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Serialization;
using Steamworks;
using UnityEngine;

public class DLC
{
  /// <summary>
  /// Stands for no downloadable content in the settings that name one.
  /// </summary>
  public static readonly DLC None = new DLC();

  public static class AdmiralEdition
  {
    internal const uint SteamAppId = 208156U;

    /// <summary>
    /// Returns false when SteamApps is null, so no ownership is reported without Steam. The literal
    /// passed must match SteamAppId.
    /// </summary>
    public static bool Installed
    {
      get
      {
        SteamApps steamApps = SteamAPI.SteamApps;
        if(steamApps != null)
          return steamApps.BIsSubscribedApp(208156U);
        return false;
      }
    }
  }

  public static class EmperorEdition
  {
    /// <summary>
    /// Empty, unlike ExpansionPack, so this edition contributes no traits.
    /// </summary>
    public static string[] Traits = new String[0];
    internal const uint SteamAppId = 208155U;

    public static string FactionName
    {
      get
      {
        return string.Empty;
      }
    }

    public static string AffinityMappingName
    {
      get
      {
        return string.Empty;
      }
    }

    /// <summary>
    /// Returns false without Steam. The literal must match SteamAppId.
    /// </summary>
    public static bool Installed
    {
      get
      {
        SteamApps steamApps = SteamAPI.SteamApps;
        if (steamApps != null)
          return steamApps.BIsSubscribedApp(208155U);
        return false;
      }
    }
  }

  public static class ExpansionPack
  {
    /// <summary>
    /// Not set in this class. Activated combines it with Installed.
    /// </summary>
    public static bool IsActivated = false;
    public static string[] Traits = new String[] { "AffinityMappingHarmony", "AffinityHarmony" };
    internal const uint SteamAppId = 241430U;

    public static string FactionName
    {
      get
      {
        return "Harmony";
      }
    }

    public static string AffinityMappingName
    {
      get
      {
        return "AffinityMappingHarmony";
      }
    }

    public static string Name
    {
      get
      {
        return "Disharmony";
      }
    }

    /// <summary>
    /// Returns false without Steam. The literal must match SteamAppId.
    /// </summary>
    public static bool Installed
    {
      get
      {
        SteamApps steamApps = SteamAPI.SteamApps;
        if (steamApps != null)
          return steamApps.BIsSubscribedApp(241430U);
        return false;
      }
    }

    /// <summary>
    /// Both conditions are needed. IsActivated alone is ignored unless Steam reports the pack as
    /// owned.
    /// </summary>
    public static bool Activated
    {
      get
      {
        if (!DLC.ExpansionPack.Installed)
          return false;
        return DLC.ExpansionPack.IsActivated;
      }
    }
  }

  public static class PrimesEdition
  {
    internal const uint SteamAppId = 0U;

    public static bool Installed
    {
      get
      {
        SteamApps steamApps = SteamAPI.SteamApps;
        if (steamApps != null)
          return steamApps.BIsSubscribedApp(0U);
        return false;
      }
    }
  }
}
