/// <summary>
/// The characters that separate the parameters of orders, instructions, failure reasons and
/// argument lists (String.Separators); the first one is the one written.
/// </summary>
public static class StringSeparators
{
	#region Fields

	private static readonly char[] separators = new char[] { ',', ';' };

	#endregion

	extension(string)
	{
		public static char[] Separators
		{
			get { return StringSeparators.separators; }
		}
	}
}
