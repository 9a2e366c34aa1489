using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml;
using System.Xml.Serialization;
using Steamworks;
using UnityEngine;

public class ApplicationState_OutGame : ApplicationState
{
  public static StaticString Name { get; private set; }

  protected override string RichPresenceStatus
  {
    get
    {
      return "%RichPresenceInMainMenu";
    }
  }

  /// <summary>
  /// The static constructor runs before any instance is created, so Name is set before the base
  /// constructor receives it.
  /// </summary>
  static ApplicationState_OutGame()
  {
    ApplicationState_OutGame.Name = new StaticString("ApplicationState_OutGame");
  }

  public ApplicationState_OutGame()
    : base(ApplicationState_OutGame.Name)
  {
  }

  /// <summary>
  /// The order matters. The game is released before the session, and only then are unused assets
  /// unloaded, so assets held by the released game can be freed. The view change is posted last,
  /// with the caller's parameters passed through.
  /// </summary>
  public override void Begin(params object[] parameters)
  {
    base.Begin(parameters);
    // The asserts only report a missing service. The next line still calls through the result.
    Diagnostics.Assert(null != this._Services.GetService<IGameManagementService>());
    this._Services.GetService<IGameManagementService>().ReleaseGame(null);
    Diagnostics.Assert(null != this._Services.GetService<ISessionManagementService>());
    this._Services.GetService<ISessionManagementService>().ReleaseSession();
    Resources.UnloadUnusedAssets();
    IViewService service = this._Services.GetService<IViewService>();
    Diagnostics.Assert(null != service, "Unable to get the view service.");
    service.PostViewChange(new StaticString("OutGameView"), parameters);
  }
}
