// Stand-in for Exchange's Microsoft.Exchange.Data.Mime namespace over MimeKit's headers.
namespace Microsoft.Exchange.Data.Mime
{
	public class MimeDocument
	{
		internal MimeDocument(MimePart rootPart)
		{
			RootPart = rootPart;
		}

		public MimePart RootPart { get; private set; }
	}

	public class MimePart
	{
		internal MimePart(MimeKit.HeaderList headers)
		{
			Headers = new HeaderList(headers);
		}

		public HeaderList Headers { get; private set; }
	}

	public class HeaderList
	{
		private readonly MimeKit.HeaderList _headers;

		internal HeaderList(MimeKit.HeaderList headers)
		{
			_headers = headers;
		}

		public Header FindFirst(string name)
		{
			var index = _headers.IndexOf(name);
			return index < 0 ? null : new Header(_headers[index]);
		}

		public void AppendChild(Header header)
		{
			_headers.Add(header.Inner);
		}
	}

	public class Header
	{
		internal Header(MimeKit.Header inner)
		{
			Inner = inner;
		}

		internal MimeKit.Header Inner { get; private set; }

		public string Value
		{
			get { return Inner.Value; }
			set { Inner.Value = value; }
		}

		public static Header Create(string name)
		{
			return new Header(new MimeKit.Header(name, ""));
		}
	}
}
