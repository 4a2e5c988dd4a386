using System;

namespace Rensator.ORF.ExchangeHelper
{
    /// <summary>
    /// The exception thrown when a registry I/O operation fails.
    /// </summary>
    public class RegistryIOError : Exception
    {
        /// <summary>
        /// Creates a new instance of the RegistryIOError class.
        /// </summary>
        /// <param name="message">Represents the string to be assigned to the
        /// description message of the exception.</param>
        public RegistryIOError(string message) : base(message) { }
    }
}
