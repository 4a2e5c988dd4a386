// Stand-in for the Server Extension Objects (SEO) type library interop of the IIS SMTP service, as
// the ORF IIS binding helper uses it: the event source of each SMTP virtual server and its
// bindings, kept in SmtpServiceState. It is not SEO; see README, "Stand-ins".
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Rensator.Interop.SEO
{
	public interface CEventManager
	{
		EventSourceTypes SourceTypes { get; }
	}

	public class CEventManagerClass : CEventManager
	{
		public EventSourceTypes SourceTypes
		{
			get { return new EventSourceTypes (); }
		}
	}

	/// <summary>
	/// The one source type here is the SMTP service's.
	/// </summary>
	public class EventSourceTypes
	{
		public IEventSourceType Item (ref object pvarDesired)
		{
			return new EventSources ();
		}
	}

	public interface IEventSourceType
	{
		EventSources Sources { get; }
	}

	public class EventSources : IEventSourceType
	{
		private const string GUID_SMTPSOURCE = "{1b3c0666-e470-11d1-aa67-00c04fa345f6}";

		public EventSources Sources
		{
			get { return this; }
		}

		/// <summary>
		/// The source of virtual server N has the SMTP source GUID indexed with N; a source that no
		/// virtual server has is not found.
		/// </summary>
		public IEventSource Item (ref object pvarDesired)
		{
			foreach (string[] record in SmtpServiceState.Load ())
			{
				int serverID;
				if (record[0] == "entry" && record[2].Equals ("IIsSmtpServer", StringComparison.OrdinalIgnoreCase) && int.TryParse (record[1], out serverID)
					&& new CEventUtilClass ().GetIndexedGUID (GUID_SMTPSOURCE, serverID).Equals ((string)pvarDesired, StringComparison.OrdinalIgnoreCase))
					return new EventSource (record[1]);
			}
			throw new COMException ("Element not found.", unchecked ((int)0x80070490));
		}
	}

	public interface IEventSource
	{
		CEventBindingManager GetBindingManager ();
	}

	public interface CEventBindingManager
	{
		IEventBindings get_Bindings (string pszEventType);
	}

	internal class EventSource : IEventSource, CEventBindingManager
	{
		private readonly string serverID;

		public EventSource (string serverID)
		{
			this.serverID = serverID;
		}

		public CEventBindingManager GetBindingManager ()
		{
			return this;
		}

		public IEventBindings get_Bindings (string pszEventType)
		{
			return new EventBindings (serverID, pszEventType);
		}
	}

	public interface IEventBindings : IEnumerable
	{
		IEventBinding Add (string strBinding);
		void Remove (ref object pvarDesired);
	}

	/// <summary>
	/// The bindings of one virtual server for one event category, read anew on each enumeration.
	/// </summary>
	internal class EventBindings : IEventBindings
	{
		private readonly string serverID;
		private readonly string eventType;

		public EventBindings (string serverID, string eventType)
		{
			this.serverID = serverID;
			this.eventType = eventType;
		}

		private bool Holds (string[] record)
		{
			return record[0] == "binding" && record[1] == serverID && record[2].Equals (eventType, StringComparison.OrdinalIgnoreCase);
		}

		public IEnumerator GetEnumerator ()
		{
			List<IEventBinding> bindings = new List<IEventBinding> ();
			foreach (string[] record in SmtpServiceState.Load ())
			{
				if (Holds (record))
					bindings.Add (new EventBinding (record));
			}
			return bindings.GetEnumerator ();
		}

		/// <summary>
		/// An empty ID gets a new one. The binding is stored when it is saved.
		/// </summary>
		public IEventBinding Add (string strBinding)
		{
			string id = strBinding.Length > 0 ? strBinding : Guid.NewGuid ().ToString ("B").ToUpperInvariant ();
			return new EventBinding (new string[] { "binding", serverID, eventType, id, string.Empty, string.Empty, "False" });
		}

		public void Remove (ref object pvarDesired)
		{
			string id = (string)pvarDesired;
			List<string[]> records = SmtpServiceState.Load ();
			records.RemoveAll (delegate (string[] record) { return Holds (record) && record[3].Equals (id, StringComparison.OrdinalIgnoreCase); });
			SmtpServiceState.Save (records);
		}
	}

	public interface IEventBinding
	{
		string ID { get; }
		string DisplayName { get; set; }
		string SinkClass { get; set; }
		bool Enabled { get; set; }
		IEventPropertyBag SourceProperties { get; }
		void Save ();
	}

	public interface IEventPropertyBag
	{
		void Add (string strName, ref object pvarValue);
	}

	internal class EventBinding : IEventBinding, IEventPropertyBag
	{
		private readonly string[] key;
		private readonly List<string> sourceProperties = new List<string> ();

		public EventBinding (string[] record)
		{
			key = new string[] { record[0], record[1], record[2], record[3] };
			DisplayName = record[4];
			SinkClass = record[5];
			Enabled = bool.Parse (record[6]);
			for (int i = 7; i < record.Length; i++)
				sourceProperties.Add (record[i]);
		}

		public string ID
		{
			get { return key[3]; }
		}

		public string DisplayName { get; set; }
		public string SinkClass { get; set; }
		public bool Enabled { get; set; }

		public IEventPropertyBag SourceProperties
		{
			get { return this; }
		}

		public void Add (string strName, ref object pvarValue)
		{
			sourceProperties.RemoveAll (delegate (string property) { return property.StartsWith (strName + "=", StringComparison.OrdinalIgnoreCase); });
			sourceProperties.Add (strName + "=" + pvarValue);
		}

		public void Save ()
		{
			List<string> fields = new List<string> (key);
			fields.AddRange (new string[] { DisplayName, SinkClass, Enabled ? "True" : "False" });
			fields.AddRange (sourceProperties);

			List<string[]> records = SmtpServiceState.Load ();
			int index = records.FindIndex (delegate (string[] record) { return record[0] == "binding" && record[3] == ID; });
			if (index < 0)
				records.Add (fields.ToArray ());
			else
				records[index] = fields.ToArray ();
			SmtpServiceState.Save (records);
		}
	}

	public interface CEventUtil
	{
		string GetIndexedGUID (string strGuid, int lValue);
	}

	public class CEventUtilClass : CEventUtil
	{
		/// <summary>
		/// The GUID with the index added to its first field.
		/// </summary>
		public string GetIndexedGUID (string strGuid, int lValue)
		{
			byte[] bytes = new Guid (strGuid).ToByteArray ();
			BitConverter.GetBytes (BitConverter.ToInt32 (bytes, 0) + lValue).CopyTo (bytes, 0);
			return new Guid (bytes).ToString ("B");
		}
	}
}
