using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace Rensator.ORF.ExchangeHelper
{
    /// <summary>
    /// Loads and saves the user-customized list of addresses of Exchange
    /// Health Check mailboxes.
    /// </summary>
    class ExchangeHealthCheckMailboxAddressManager
    {
        /// <summary>
        /// Specifies the path to the 64-bit registry key (view excluded from
        /// WoW64 emulation).
        /// </summary>
        const string REGISTRY_KEY_64BIT_FROM_VIEW =
            @"SOFTWARE\Wow6432Node\Rensator\ExchangeHealthCheckMailboxes";

        /// <summary>
        /// Specifies the path to the legacy Software registry key (may contain 32-bit
        /// or 64-bit data).
        /// </summary>
        const string REGISTRY_KEY_32BIT_FROM_VIEW =
            @"SOFTWARE\Rensator\ExchangeHealthCheckMailboxes";

        /// <summary>
        /// Specifies the name of the value that contains the addresses.
        /// </summary>
        const string REGISTRY_VALUE_ADDRESSES = "Addresses";
            
        /// <summary>
        /// Loads the list of mailbox addresses from the registry.
        /// </summary>
        /// <param name="addresses">Stores the mailbox addresses loaded from
        /// the registry.</param>
        public static void Load(List<string> addresses)
        {   // clear any current list
            // Cleared first, so a missing key, a missing value or a value of another kind leaves
            // the list empty.
            addresses.Clear();

            // locate the view under which the registry should be read
            bool allow64Bit = (IntPtr.Size >= 8);
            // IntPtr.Size is 8 in a 64-bit process. That process reads the Wow6432Node path
            // explicitly, while a 32-bit process reaches the same key through WoW64 redirection,
            // so both bitnesses share one stored list.
            string regKey = allow64Bit ?
                REGISTRY_KEY_64BIT_FROM_VIEW : REGISTRY_KEY_32BIT_FROM_VIEW;

            using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(
                regKey, false))
            {   // check if the key is present in the registry
                if (rk != null)
                {   // read the value with the mailbox addresses
                    object value = rk.GetValue(REGISTRY_VALUE_ADDRESSES);
                    // A value of any kind other than MultiString is ignored.
                    if (value != null)                        
                        if (rk.GetValueKind(REGISTRY_VALUE_ADDRESSES) == RegistryValueKind.MultiString)
                        {   // add each address to the vector
                            string[] valueStrings = (string[])value;
                            addresses.AddRange(valueStrings);                            
                        }
                }
            }
        }

        /// <summary>
        /// Saves the list of mailbox addresses to the registry.
        /// </summary>
        /// <param name="addresses">The mailbox addresses to be saved.</param>
        public static void Save(List<string> addresses)
        {   // locate the view under which the registry should be written            
            bool allow64Bit = (IntPtr.Size >= 8);
            string regKey = allow64Bit ?
                REGISTRY_KEY_64BIT_FROM_VIEW : REGISTRY_KEY_32BIT_FROM_VIEW;

            RegistryKey typeKey = Registry.LocalMachine.OpenSubKey(
                regKey, true);

            // The key is missing, so it is created; CreateSubKey also creates any missing parent
            // keys.
            if (typeKey == null)
            { // add a type key
                typeKey = Registry.LocalMachine.CreateSubKey(regKey);
            }

            if (typeKey != null)
            {   // update the mailbox addresses
                // The whole stored list is replaced; an empty list writes an empty multi-string
                // value. The key is closed afterwards, also when SetValue throws.
                using (typeKey)
                    typeKey.SetValue(REGISTRY_VALUE_ADDRESSES, addresses.ToArray(),
                        RegistryValueKind.MultiString);
            }
            else
            {   // report a failure to update the mailbox addresses
                // Reached only when CreateSubKey returned null.
                throw new RegistryIOError(
                        "Updating the Exchange Health Monitoring mailbox email addresses has failed due to a registry write error. Please make sure to run this program as an administrator.");
            }
        }
    }
}
