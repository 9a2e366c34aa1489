using UnityEngine;

//! Abstract class for the support of the interaction sounds in AGE.
//! To have a working implementation, you must subclass this and instantiate the subclass
//! at application initialization.
public abstract class AGEsound {

	//! Plays the given sound
	//! @param eventName {String} The name of the desired sound as defined in the AGEcontrol
	//! in the Inspector.
	public abstract void PlaySound(string eventName);
}
