//**********************************************************
// Role: le feedback des agents critiques envers la valeur suivie par un adaptative value
// tracker: elle doit monter, descendre, ou elle est bonne.
//**********************************************************
public enum Feedback
{
	GREATER,
	LOWER,
	GOOD
}
