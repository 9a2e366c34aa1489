// Stands in for the FMOD 3D vector.
namespace FMOD
{
	public struct VECTOR
	{
		public float x;
		public float y;
		public float z;
	}
}
