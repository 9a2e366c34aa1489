/*
 * Network error codes: None is -1 and Ok is 0. The ten failure kinds take the values 1 to 10 in
 * declaration order.
 */
using System;

[Flags]
public enum NetworkError
{
	None = -1,
	Ok = 0,
	AuthenticationFail = 1,
	AuthenticationFailDenied = 2,
	AuthenticationFailFull = 3,
	AuthenticationFailKicked = 4,
	AuthenticationFailLocked = 5,
	LobbyCreateFail = 6,
	P2PSessionConnectFailServer = 7,
	SteamServerConnectFailure = 8,
	SteamServersDisconnected = 9,
	GalaxyGenerationFailure = 10
}
