using System;

/// <summary>
/// Single is the offline mode.
/// </summary>
public enum SessionMode
{
	Single,
	Private,
	Public,
	Multi,
	LAN,
	Server,
	Tutorial,
	SinglePlayer = Single,
	Solo = Single
}
