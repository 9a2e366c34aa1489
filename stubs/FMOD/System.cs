// Stands in for the FMOD low level system object, which the code only holds.
namespace FMOD
{
	public class System
	{
	}
}
