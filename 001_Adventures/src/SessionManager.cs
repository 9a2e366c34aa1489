/*
 * Owns at most one Session at a time and exposes it through the session services it registers.
 * Call CreateSession before using the session-dependent properties, because their asserts expect a
 * session to exist; ReleaseSession disposes the session and drops it. While a session exists and
 * is opened, LateUpdate calls SessionUpdate on every non-null player's controller each frame.
 */
using System.Collections;
using System.Collections.ObjectModel;

public class SessionManager : _Manager, IService, ISessionManagementService, ISessionService {
  private Session session;

  public bool CreateSession() {
    if (this.session != null) {
      // Calling CreateSession a second time without a ReleaseSession in between throws, rather
      // than replacing the live session.
      throw new System.InvalidOperationException("A session already exists; please release the session before creating a new one.");
    }

    this.session = new Session();

    return true;
  }

  public bool ReleaseSession() {
    // With no session this does nothing, and it still returns true.
    if (this.session != null) {
      this.session.Dispose();
      this.session = null;
    }

    return true;
  }

  protected override IEnumerator BindServices() {
    // The manager is registered under both interfaces before the base class binding runs.
    _Services.AddService<ISessionManagementService>(this);
    _Services.AddService<ISessionService>(this);
    return base.BindServices();
  }

  protected virtual void LateUpdate() {
    if (this.session != null && this.session.Opened) {
      for (int i = 0; i < this.Session.Players.Count; i++) {
        Player player = this.Session.Players[i];

        if (null == player) {
          continue;
        }

        if (null != player.PlayerController) {
          player.PlayerController.SessionUpdate();
        }
      }
    }
  }

  public SessionManager() {
    base.Name = (StaticString)"SessionManager";
  }

  public Player HostPlayer {
    get {
      Diagnostics.Assert(null != this.session, "Attempt to access the host player while there is no session.");
      return this.session.HostPlayer;
    }
  }

  public Player LocalPlayer {
    get {
      Diagnostics.Assert(null != this.session, "Attempt to access the local player while there is no session.");
      return this.session.LocalPlayer;
    }
  }

  public bool Opened {
    get {
      // Unlike the other accessors, this one does not assert; with no session it returns false.
      if (session != null)
        return session.Opened;
      return false;
    }
  }

  public ReadOnlyCollection<Player> Players {
    get {
      Diagnostics.Assert(null != this.session, "Attempt to access the players collection while there is no session.");
      return this.session.Players;
    }
  }

  public Session Session {
    get {
      return this.session;
    }
  }

  bool IService.Ready {
    get {
      return base.Ready;
    }
  }
}
