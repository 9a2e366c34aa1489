// Stands in for the Steam client's result, authentication, server mode and friendship enumerations.
namespace Steamworks
{
	public enum EResult
	{
		k_EResultOK = 1,
		k_EResultInvalidParam,
	}

	public enum EAuthSessionResponse
	{
		k_EAuthSessionResponseOK,
	}

	public enum EBeginAuthSessionResult
	{
		k_EBeginAuthSessionResultOK,
		k_EBeginAuthSessionResultInvalidTicket,
	}

	public enum EServerMode
	{
		eServerModeAuthenticationAndSecure,
	}

	public enum EFriendRelationship
	{
		k_EFriendRelationshipNone,
		k_EFriendRelationshipFriend,
	}
}
