// Stands in for the FMOD error text lookup.
namespace FMOD
{
	public static class Error
	{
		public static string String(RESULT result)
		{
			return result.ToString();
		}
	}
}
