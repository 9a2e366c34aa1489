using System.IO;
using ICSharpCode.SharpZipLib.GZip;

/// <summary>
/// Compresses and uncompresses whole streams (gzip), as the game saves store their binary.
/// </summary>
public static class StreamExtension
{
	public static byte[] Compress(this Stream stream)
	{
		using (MemoryStream output = new MemoryStream())
		{
			using (GZipOutputStream gzip = new GZipOutputStream(output))
			{
				gzip.IsStreamOwner = false;
				stream.CopyTo(gzip);
			}
			return output.ToArray();
		}
	}

	public static byte[] Uncompress(this Stream stream)
	{
		using (MemoryStream output = new MemoryStream())
		{
			using (GZipInputStream gzip = new GZipInputStream(stream))
			{
				gzip.IsStreamOwner = false;
				gzip.CopyTo(output);
			}
			return output.ToArray();
		}
	}
}
