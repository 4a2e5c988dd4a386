/*
 * Cached state of one SMTP virtual server as read by BindingManager: its numeric ID, its display
 * name, and whether the sink is bound and enabled for inbound and outbound commands.
 */
namespace Rensator.ORF.IisBindingHelper
{
  internal sealed class SmtpVirtualServer
  {
    int id;
    public int ID
    {
      get { return id; }
      set { id = value; }
    }

    string name = string.Empty;
    public string Name
    {
      get { return name; }
      set { name = value; }
    }

    bool boundsForInbound = false;
    public bool BoundsForInbound
    {
      get { return boundsForInbound; }
      set { boundsForInbound = value; }
    }

    bool boundsForOutbound = false;
    public bool BoundsForOutbound
    {
      get { return boundsForOutbound; }
      set { boundsForOutbound = value; }
    }
  }
}
