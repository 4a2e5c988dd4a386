// Stand-in for System.DirectoryServices as the ORF IIS binding helper uses it: the children of
// the IIS metabase node IIS://localhost/smtpsvc, read from SmtpServiceState. It is not ADSI; see
// README, "Stand-ins".
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Rensator.Interop.SEO;

namespace System.DirectoryServices
{
	public class DirectoryEntry : IDisposable
	{
		private readonly string name;
		private readonly string schemaClassName;
		private readonly PropertyCollection properties = new PropertyCollection ();

		public DirectoryEntry (string path)
		{
			if (!path.Equals ("IIS://localhost/smtpsvc", StringComparison.OrdinalIgnoreCase))
				throw new COMException (string.Format ("The path \"{0}\" can't be found.", path), unchecked ((int)0x80070003));
			name = "SmtpSvc";
			schemaClassName = "IIsSmtpService";
		}

		private DirectoryEntry (string[] record)
		{
			name = record[1];
			schemaClassName = record[2];
			if (record.Length > 3)
				properties.Add ("ServerComment", record[3]);
		}

		public string Name
		{
			get { return name; }
		}

		public string SchemaClassName
		{
			get { return schemaClassName; }
		}

		public PropertyCollection Properties
		{
			get { return properties; }
		}

		public IEnumerable<DirectoryEntry> Children
		{
			get
			{
				List<DirectoryEntry> children = new List<DirectoryEntry> ();
				foreach (string[] record in SmtpServiceState.Load ())
				{
					if (record[0] == "entry")
						children.Add (new DirectoryEntry (record));
				}
				return children;
			}
		}

		// The state file is read whole and closed again, so an entry holds nothing to release.
		public void Dispose ()
		{
		}
	}

	public class PropertyCollection
	{
		private readonly Dictionary<string, PropertyValueCollection> values = new Dictionary<string, PropertyValueCollection> (StringComparer.OrdinalIgnoreCase);

		public PropertyValueCollection this[string propertyName]
		{
			get { return values[propertyName]; }
		}

		public bool Contains (string propertyName)
		{
			return values.ContainsKey (propertyName);
		}

		internal void Add (string propertyName, object value)
		{
			values[propertyName] = new PropertyValueCollection (value);
		}
	}

	public class PropertyValueCollection
	{
		private readonly object value;

		internal PropertyValueCollection (object value)
		{
			this.value = value;
		}

		public object Value
		{
			get { return value; }
		}
	}
}
