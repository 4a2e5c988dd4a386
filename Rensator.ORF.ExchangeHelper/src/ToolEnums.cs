/*
 * Declares the actions the tool dispatches on and its two process exit codes, 0 and 255.
 */
namespace Rensator.ORF.ExchangeHelper
{
	#region Enums
	internal enum ToolActions
	{
		Install,
		Uninstall,
		Status,
		GetReplayDirectoryPath,
		GetHealthMonitoringMailboxAddresses,
		UpdateHealthMonitoringMailboxAddresses,
		Help
	}

	internal enum ToolExitCodes
	{
		Ok = 0,
		Error = 255
	}
	#endregion Enums
}
