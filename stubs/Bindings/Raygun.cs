// Plain stand-in for the Raygun4Net crash-reporting binding (Mindscape.Raygun4Net.RaygunClient):
// it reports nothing; it keeps the key and user it was attached with.
namespace Mindscape.Raygun4Net
{
	public static class RaygunClient
	{
		public static string ApiKey { get; private set; }
		public static string User { get; private set; }
		public static bool Attached { get; private set; }

		public static void Attach (string apiKey)
		{
			Attach (apiKey, null);
		}

		public static void Attach (string apiKey, string user)
		{
			ApiKey = apiKey;
			User = user;
			Attached = true;
		}
	}
}
