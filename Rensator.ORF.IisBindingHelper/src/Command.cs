/*
 * Plain data objects that ParameterParser fills and Program dispatches on by concrete type.
 * CommandGetStatus carries only the legacy flag. Bind and unbind commands add a direction and a
 * server ID, and differ from each other only in type.
 */
namespace Rensator.ORF.IisBindingHelper
{
  internal class Command
  {
    bool useLegacySmtpModuleProgID;
    public bool UseLegacySmtpModuleProgID
    {
      get { return useLegacySmtpModuleProgID; }
      set { useLegacySmtpModuleProgID = value; }
    }
  }

  internal enum CommandBindDirection
  {
    Inbound,
    Outbound
  }

  internal sealed class CommandGetStatus : Command
  {
  }

  internal class CommandBindingTypeCommand : Command
  {
    CommandBindDirection direction;
    public CommandBindDirection Direction
    {
      get { return direction; }
      set { direction = value; }
    }

    int smtpVirtualServerID;
    public int SmtpVirtualServerID
    {
      get { return smtpVirtualServerID; }
      set { smtpVirtualServerID = value; }
    }
  }

  internal sealed class CommandBindToVirtualServer : CommandBindingTypeCommand
  {
  }

  internal sealed class CommandUnbindFromVirtualServer : CommandBindingTypeCommand
  {
  }
}
