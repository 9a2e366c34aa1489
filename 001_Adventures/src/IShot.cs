/*
 * A shot exposes its actor providers and channels. It builds vector or quaternion getter delegates
 * from a path, a property name and a dummy string, and the vector form can also take an offset.
 */
using System.Collections.Generic;

public interface IShot
{
	List<ActorProvider> ActorProviders
	{
		get;
	}

	List<Channel> Channels
	{
		get;
	}

	Shot.GetVector GetVectorDelegate(string path, string propertyName, string dummy);

	Shot.GetVector GetVectorDelegate(string path, string propertyName, string dummy, Offset offset);

	Shot.GetQuaternion GetQuaternionDelegate(string path, string propertyName, string dummy);
}
