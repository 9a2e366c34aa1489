/*
 * Registers itself as the modification service once the network management service is bound. On
 * Awake it logs the OS user name and an empty modification entry. Registry forwards to
 * Application.Registry.
 */
using System;
using System.Collections;
using System.Collections.Generic;

public class ModificationManager : _Manager, IModificationService
{
  #region MonoBehaviour

  public ModificationManager()
  {
    Name = (StaticString)"ModificationManager";
  }

  #endregion

  #region Instance data

  public INetworkManagementService NetworkManagementService { get; private set; }

  public Registry Registry
  {
    get
    {
      return Application.Registry;
    }
  }

  #endregion

  #region IService members
  bool IService.Ready
  {
    get { return Ready; }
  }
  #endregion

  #region Unity members

  protected override void Awake()
  {
    base.Awake();

    Diagnostics.Log("User: " + Environment.UserName);
    Diagnostics.Log("Modification: " + string.Empty);
  }

  #endregion

  #region _Manager

  protected override IEnumerator BindServices()
  {
    // Get required services first
    yield return StartCoroutine(BindService<INetworkManagementService>());

    _Services.AddService<IModificationService>(this);

    // This coroutine does not finish until the base class binding has completed.
    yield return base.BindServices();
  }

  #endregion
}
