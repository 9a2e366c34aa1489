/*
 * Session kinds. SinglePlayer and Solo are aliases of Single, whose value is 0.
 */
using System;

public enum SessionMode
{
	Single,
	Private,
	Public,
	Multi,
	LAN,
	Server,
	Tutorial,
	HOTSEAT,
	SinglePlayer = Single,
	Solo = Single
}
