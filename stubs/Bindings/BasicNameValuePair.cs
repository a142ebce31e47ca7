// Plain stand-in for Apache HttpCore's org.apache.http.message.BasicNameValuePair binding.
namespace Org.Apache.Http.Message
{
	public class BasicNameValuePair : Java.Lang.Object
	{
		public BasicNameValuePair (string name, string value)
		{
			Name = name;
			Value = value;
		}

		public string Name { get; }
		public string Value { get; }

		public override string ToString ()
		{
			// A null value still gives "name=", unlike HttpCore, which then returns the name
			// alone.
			return Name + "=" + Value;
		}
	}
}
