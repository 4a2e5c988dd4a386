// Stand-in for Windows PowerShell's runspace API (System.Management.Automation.Runspaces) as the
// ORF Exchange helper calls it: snap-ins are looked up in the registry, and a pipeline runs one
// Exchange cmdlet line against ExchangeOrganization. It is not PowerShell; see README, "Stand-ins".
using System.Collections.ObjectModel;
using Microsoft.Win32;

namespace System.Management.Automation.Runspaces
{
	public class PSSnapInException : Exception
	{
	}

	public class RunspaceConfiguration
	{
		public static RunspaceConfiguration Create ()
		{
			return new RunspaceConfiguration ();
		}

		/// <summary>
		/// Loads only a snap-in registered under
		/// HKLM\SOFTWARE\Microsoft\PowerShell\1\PowerShellSnapIns\&lt;name&gt;.
		/// </summary>
		public void AddPSSnapIn (string name, out PSSnapInException warning)
		{
			warning = null;
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey (@"SOFTWARE\Microsoft\PowerShell\1\PowerShellSnapIns\" + name, false))
			{
				if (key == null)
					throw new PSArgumentException (string.Format ("The Windows PowerShell snap-in '{0}' is not installed on this machine.", name));
			}
		}
	}

	public static class RunspaceFactory
	{
		public static Runspace CreateRunspace (RunspaceConfiguration runspaceConfiguration)
		{
			return new Runspace ();
		}
	}

	public class Runspace : IDisposable
	{
		public void Open ()
		{
		}

		public Pipeline CreatePipeline (string command, bool addToHistory)
		{
			return new Pipeline (command);
		}

		public void Dispose ()
		{
		}
	}

	public class Pipeline : IDisposable
	{
		private readonly string command;
		private readonly PipelineReader<object> error = new PipelineReader<object> ();

		public Pipeline (string command)
		{
			this.command = command;
		}

		public PipelineReader<object> Error
		{
			get { return error; }
		}

		/// <summary>
		/// Failures are not thrown; they come as error records on Error, as Exchange writes them.
		/// </summary>
		public Collection<PSObject> Invoke ()
		{
			return ExchangeOrganization.Run (command, error.Records);
		}

		public void Dispose ()
		{
		}
	}

	public class PipelineReader<T>
	{
		private readonly Collection<T> records = new Collection<T> ();

		internal Collection<T> Records
		{
			get { return records; }
		}

		public Collection<T> NonBlockingRead ()
		{
			Collection<T> read = new Collection<T> ();
			foreach (T record in records)
				read.Add (record);
			records.Clear ();
			return read;
		}
	}
}
