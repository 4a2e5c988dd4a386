// Stand-in for the Exchange address types (Microsoft.Exchange.Data) that Get-Mailbox returns in
// EmailAddresses. It is not Exchange; see README, "Stand-ins".
using System.Collections.ObjectModel;

namespace Microsoft.Exchange.Data
{
	/// <summary>
	/// An address of any kind, written "prefix:address" (SMTP:, smtp:, X500:, SIP:, ...).
	/// </summary>
	public class ProxyAddress
	{
		private readonly string prefix;
		private readonly string addressString;

		public ProxyAddress (string prefix, string addressString)
		{
			this.prefix = prefix;
			this.addressString = addressString;
		}

		public string AddressString
		{
			get { return addressString; }
		}

		/// <summary>
		/// An SMTP prefix in any case gives an SmtpProxyAddress; any other gives a ProxyAddress.
		/// </summary>
		public static ProxyAddress Parse (string proxyAddressString)
		{
			int colon = proxyAddressString.IndexOf (':');
			string prefix = colon < 0 ? "SMTP" : proxyAddressString.Substring (0, colon);
			string address = proxyAddressString.Substring (colon + 1);
			if (prefix.Equals ("smtp", System.StringComparison.OrdinalIgnoreCase))
				return new SmtpProxyAddress (prefix, address);
			return new ProxyAddress (prefix, address);
		}

		public override string ToString ()
		{
			return prefix + ":" + addressString;
		}
	}

	public class SmtpProxyAddress : ProxyAddress
	{
		public SmtpProxyAddress (string prefix, string address) : base (prefix, address)
		{
		}

		public string SmtpAddress
		{
			get { return AddressString; }
		}
	}

	public class ProxyAddressCollection : Collection<ProxyAddress>
	{
	}
}
