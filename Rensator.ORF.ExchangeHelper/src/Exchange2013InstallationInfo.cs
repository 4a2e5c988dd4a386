using Microsoft.Win32;

namespace Rensator.ORF.ExchangeHelper
{
    /// <summary>
    /// Provides methods to query the Exchange 2013 installation options.
    /// </summary>
    /// <remarks>
    /// Provides a static method interface to allow for acquiring
    /// installation info without an istance of the class.
    /// </remarks>
    sealed class Exchange2013InstallationInfo
    {
        /// <summary>
        /// Returns the Exchange service installation type.
        /// </summary>
        /// <returns>One of Exchange2013InstallationType enumeration values.
        /// </returns>
        public static Exchange2013InstallationType GetInstallationType()
        {
            // indicate presence / absence of the transport services
            // in the OS
            bool hasFrontendTransport = false;
            // Each role is detected only by whether its v15 registry key exists; the keys are
            // opened read-only. OpenSubKey returns null for a missing key rather than throwing.
            bool hasHubTransport = false;
            bool hasEdgeTransport = false;

            // open FrontendTransport root key
            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\ExchangeServer\v15\FrontendTransportRole",
                false)) {   // see if the root key is present
                if (rk != null)
                {   // indicate the front end transport service component
                    // has been detected in the OS
                    hasFrontendTransport = true;
                }
            }

            // open HubTransport root key
            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\ExchangeServer\v15\HubTransportRole", false))
            {   // see if the root key is present
                if (rk != null)
                {   // indicate the hub transport service component
                    // has been detected in the OS
                    hasHubTransport = true;
                }
            }

            // open edge transport root key
            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\ExchangeServer\v15\EdgeTransportRole", 
                false))
            {   // see if the root key is present
                // Edge is reported only when neither the front-end key nor the hub key exists.
                // When no v15 key is found the result is None, which Application treats as
                // Exchange 2010. For example, the front-end and hub keys together give Hybrid,
                // whatever the Edge key shows.
                if (rk != null)
                {   // indicate the edge transport service component
                    // has been detected in the OS
                    hasEdgeTransport = true;
                }
            }

            // interpret the result
            if (hasFrontendTransport && hasHubTransport)
                return Exchange2013InstallationType.Hybrid;
            else if (hasFrontendTransport && !hasHubTransport)
                return Exchange2013InstallationType.ClientAccessServerRole;
            else if (!hasFrontendTransport && hasHubTransport)
                return Exchange2013InstallationType.MailboxServerRole;
            else if (hasEdgeTransport)
                return Exchange2013InstallationType.EdgeTransportServerRole;
            else
                return Exchange2013InstallationType.None;
        }
    }
}
