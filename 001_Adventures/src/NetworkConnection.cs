/*
 * Holds data for one client connection (its connection state, local name, time of last received
 * data and Steam ID); in the client enum, ClientNone and Left are aliases of ClientNotConnected,
 * which is zero.
 */
using Steamworks;

public class NetworkConnection
{
    public enum ServerConnectionState
    {
      ServerNotConnected = 0,
      ServerConnecting,
      ServerConnected,
      ServerConnectedToSteam,
    }

    public enum ClientConnectionState
    {
      ClientNotConnected = 0,
      ClientConnecting,
      ClientConnectedPendingAuthentication,
      ClientConnectedAndAuthenticated,
      ClientNone = ClientNotConnected,
      Left = ClientNotConnected,
    }

    public ClientConnectionState ConnectionState { get; set; }
    public string LocalName { get; set; }
    public double LastNetworkDataReceivedTime { get; set; }
    public Steamworks.SteamID SteamID { get; set; }
    
}
