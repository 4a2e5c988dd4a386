using System;

namespace Rensator.ORF.ExchangeHelper
{
    /// <summary>
    /// Represents the transport agent settings visible to the program.
    /// </summary>
    class ORFAgentProperties
    {
        /// <summary>
        /// The defaults are an empty identity, not installed and not enabled. Status results show
        /// these whenever a query fails or is skipped.
        /// </summary>
        string identity = string.Empty;
        bool installed = false;
        bool enabled = false;

        /// <summary>
        /// Returns or sets the identity of the ORF transport agent.
        /// </summary>
        public string Identity
        {
            get { return identity; }
            set { identity = value; }
        }

        /// <summary>
        /// Retruns or sets a Boolean value indicating if the ORF transport
        /// agent is installed.
        /// </summary>
        public bool Installed
        {
            get { return installed; }
            set { installed = value; }
        }

        /// <summary>
        /// Returns or sets a Boolean value indicating if the ORF transport
        /// agent is enabled.
        /// </summary>
        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }
    }
}
