using System;

namespace Rensator.ORF.ExchangeHelper
{
    /// <summary>
    /// Stores the valid input parameters of the program.
    /// </summary>
    class Parameters
    {
        /// <summary>
        /// The defaults are Help with plain output. Parse always overwrites OutputForORF.
        /// </summary>
        ToolActions actions = ToolActions.Help;
        bool outputForORF = false;

        /// <summary>
        /// Returns or sets the actions to be performed by the program.
        /// </summary>
        public ToolActions Actions
        {
            get { return actions; }
            set { actions = value; }
        }

        /// <summary>
        /// Returns or sets a Boolean value indicating if the results should be
        /// output in a format that can be consumed by the ORF management tool.
        /// </summary>
        public bool OutputForORF
        {
            get { return outputForORF; }
            set { outputForORF = value; }
        }
    }
}
