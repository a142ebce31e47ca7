/*
 * Immutable pair of a file name with its extension and that file's MIME type.
 */
namespace Jalvotec.Droid
{
	public sealed class FileInfo
	{
		public readonly string NameWithExtension;
		public readonly string MimeType;

		public FileInfo(string nameWithExtension, string mimeType)
		{
			NameWithExtension = nameWithExtension;
			MimeType = mimeType;
		}
	}
}
