/*
 * Registers itself as the localization service and sets the text language once services are bound.
 * It first waits for the network service, then applies the Steam client's current game language.
 * When the Steam apps interface is absent, it uses "english".
 */
using System.Collections;
using System.Collections.Generic;

using Steamworks;

public class LocalizationManager : _Manager, ILocalizationService
{
  public LocalizationManager()
  {
    Name = (StaticString)"LocalizationManager";
  }

  #region MonoBehaviour
  #endregion

  #region Instance data

  public ILocalizationDatatable LocalizationDatatable
  {
    get;
    private set;
  }

  #endregion

  #region IService members

  bool IService.Ready
  {
    get { return Ready; }
  }

  #endregion

  #region _Manager

  protected override IEnumerator BindServices()
  {
    // Get required services first
    yield return StartCoroutine(BindService<INetworkManagementService>());

    _Services.AddService<ILocalizationService>(this);

    string currentGameLanguage = "english";
    if (SteamAPI.SteamApps != null)
    {
      currentGameLanguage = SteamAPI.SteamApps.GetCurrentGameLanguage();
    }

    // change language at startup for multiplayer steam client
    LocalizationDatatable = _Datatables.GetDatatable<ILocalizationDatatable>();
    LocalizationDatatable.ChangeLanguage(currentGameLanguage);

    base.BindServices();
  }

  #endregion
}
