using Microsoft.Win32;

namespace Rensator.ORF.ExchangeHelper
{
    /// <summary>
    /// Only None is compared against by the caller; any other value means the v15 generation is
    /// present.
    /// </summary>
    enum Exchange2013InstallationType
    {
        None,
        Hybrid,     // both Client Access and Mailbox server roles installed
        ClientAccessServerRole,
        MailboxServerRole,
        EdgeTransportServerRole
    }

    sealed class Exchange2013InstallationInfo
    {
        /// <summary>
        /// Presence of each role's registry subkey is the whole test; values inside the keys are
        /// never read. Keys are opened read-only and disposed at once.
        /// </summary>
        public static Exchange2013InstallationType GetInstallationType()
        {
            bool frontEndRole = false;
            bool backEndRole = false;
            bool edgeServerRole = false;

            using (RegistryKey key =
                Registry.LocalMachine
                    .OpenSubKey(@"SOFTWARE\Microsoft\ExchangeServer\v15\FrontendTransportRole", false)
            )
            {
                if (key != null)
                    frontEndRole = true;
            }

            using (RegistryKey key =
                Registry.LocalMachine
                    .OpenSubKey(@"SOFTWARE\Microsoft\ExchangeServer\v15\HubTransportRole", false)
            )
            {
                if (key != null)
                    backEndRole = true;
            }

            using (RegistryKey key =
                Registry.LocalMachine
                    .OpenSubKey(@"SOFTWARE\Microsoft\ExchangeServer\v15\EdgeTransportRole", false)
            )
            {
                if (key != null)
                    edgeServerRole = true;
            }

            // According to
            // http://blogs.technet.com/b/exchange/archive/2012/11/16/can-i-install-the-front-end-and-back-end-on-the-same-server.aspx
            // the hybrid deployment is the only one where both the front-end and the back-end roles are installed
            // on the same server.
            if (frontEndRole && backEndRole)    // hybrid server
                return Exchange2013InstallationType.Hybrid;

            // Both flags set already returned Hybrid above, so from here at most one of front-end
            // and back-end is true.
            if (frontEndRole && !backEndRole)   // Client Access server
                return Exchange2013InstallationType.ClientAccessServerRole;

            if (!frontEndRole && backEndRole)   // Mailbox server
                return Exchange2013InstallationType.MailboxServerRole;

            // Edge is checked only after the front-end and back-end tests, so an edge key
            // alongside either of those roles still reports that role.
            if (edgeServerRole)
                return Exchange2013InstallationType.EdgeTransportServerRole;

            // No CAS/MBX role has been detected
            return Exchange2013InstallationType.None;
        }    // end method
    } // end class
} // end namespace
