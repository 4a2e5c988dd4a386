// Stand-in for Windows PowerShell (System.Management.Automation): the PSObject and member types
// that the ORF Exchange helper reads. It is not PowerShell; see README, "Stand-ins".
using System.Collections.Generic;

namespace System.Management.Automation
{
	public class PSObject
	{
		private readonly object baseObject;
		private readonly PSMemberInfoCollection<PSMemberInfo> members = new PSMemberInfoCollection<PSMemberInfo> ();

		public PSObject (object baseObject)
		{
			this.baseObject = baseObject;
		}

		public PSMemberInfoCollection<PSMemberInfo> Members
		{
			get { return members; }
		}

		public override string ToString ()
		{
			return baseObject == null ? string.Empty : baseObject.ToString ();
		}
	}

	public class PSMemberInfo
	{
		private readonly string name;
		private readonly object value;

		public PSMemberInfo (string name, object value)
		{
			this.name = name;
			this.value = value;
		}

		public string Name
		{
			get { return name; }
		}

		public object Value
		{
			get { return value; }
		}
	}

	/// <summary>
	/// Members are found by name, ignoring case, as PowerShell does; a missing member is null.
	/// </summary>
	public class PSMemberInfoCollection<T> where T : PSMemberInfo
	{
		private readonly Dictionary<string, T> members = new Dictionary<string, T> (StringComparer.OrdinalIgnoreCase);

		public T this[string name]
		{
			get
			{
				T member;
				return members.TryGetValue (name, out member) ? member : null;
			}
		}

		public void Add (T member)
		{
			members[member.Name] = member;
		}
	}

	public class PSArgumentException : ArgumentException
	{
		public PSArgumentException (string message) : base (message)
		{
		}
	}
}
