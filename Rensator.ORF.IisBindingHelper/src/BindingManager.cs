/*
 * Reads and changes SMTP event-sink bindings for one sink ProgID across the local IIS SMTP virtual
 * servers. Refresh enumerates the servers from the IIS directory into the Servers list and, for
 * each one, reads its inbound and outbound command bindings to set two status flags. The bind and
 * unbind methods change the live binding store first and then patch the matching cached server.
 * When that server isn't cached, they fall back to a full Refresh. The ProgID is fixed at
 * construction, and every lookup, creation and removal matches on it.
 */
namespace Rensator.ORF.IisBindingHelper
{
  using System;
  using System.Collections.Generic;
  using System.DirectoryServices;
  using System.Linq;
  using Rensator.Interop.SEO;

  internal partial class BindingManager
  {
    /// <summary>
    /// Cache filled by GetSmtpVirtualServers. It stays empty until Refresh runs, and Servers
    /// exposes this same list object.
    /// </summary>
    List<SmtpVirtualServer> servers = new List<SmtpVirtualServer>();
    public List<SmtpVirtualServer> Servers { get { return servers; } }

    /// <summary>
    /// Sink class compared, ignoring case, against each binding's SinkClass. The parameterless
    /// constructor keeps the current ProgID.
    /// </summary>
    private string smtpModuleProgID = BindingManagerConstants.CurrentSmtpModuleBindingProgID;

    public BindingManager()
    {
    } // BindingManager

    public BindingManager(string smtpModuleProgID)
    {
      this.smtpModuleProgID = smtpModuleProgID;
    } // BindingManager

    /// <summary>
    /// Linear search of the cache. Null means the server wasn't seen on the last Refresh.
    /// </summary>
    private SmtpVirtualServer GetSmtpVirtualServerByID(int serverID)
    {
      foreach (SmtpVirtualServer server in servers)
      {
        if (server.ID == serverID)
        {
          return server;
        }
      }

      return null;
    } // GetSmtpVirtualServerByID

    /// <summary>
    /// Walks the SEO object chain in order. It starts from the SMTP source type, then finds this
    /// server's source by an identifier derived from the SMTP source GUID and serverID. That
    /// source's binding manager then returns the binding collection for the given event category.
    /// </summary>
    private IEventBindings GetBindingsForEventType(int serverID, string eventTypeGuid)
    {
      CEventManager eventManager = new CEventManagerClass();
      object eventSourceID = SEOConstants.GUID_SMTPSOURCETYPE;
      IEventSourceType sourceType = eventManager.SourceTypes.Item(ref eventSourceID);
      CEventUtil eventUtil = new CEventUtilClass();
      object eventNameIdx = eventUtil.GetIndexedGUID(SEOConstants.GUID_SMTPSOURCE, serverID);
      IEventSource eventSource = sourceType.Sources.Item(ref eventNameIdx);
      CEventBindingManager bindingManager = eventSource.GetBindingManager();
      return bindingManager.get_Bindings(eventTypeGuid);
    } // GetBindingsForEventType

    private void GetBindingStatusForServer(SmtpVirtualServer server)
    {
      // Reset first so that a server with no matching binding reads as unbound. When several
      // bindings match, the last one enumerated decides the flag.
      server.BoundsForInbound = false;
      server.BoundsForOutbound = false;

      IEventBindings inboundBindings = GetBindingsForEventType(server.ID, SEOConstants.CATID_SMTPINBOUNDCOMMAND);
      foreach (IEventBinding inboundBinding in inboundBindings)
      {
        if (inboundBinding.SinkClass.Equals(smtpModuleProgID, StringComparison.OrdinalIgnoreCase))
        {
          server.BoundsForInbound =  inboundBinding.Enabled;
        }
      }

      IEventBindings outboundBindings = GetBindingsForEventType(server.ID, SEOConstants.CATID_SMTPOUTBOUNDCOMMAND);
      foreach (IEventBinding outboundBinding in outboundBindings)
      {
        if (outboundBinding.SinkClass.Equals(smtpModuleProgID, StringComparison.OrdinalIgnoreCase))
        {
          server.BoundsForOutbound = outboundBinding.Enabled;
        }
      }
    } // GetBindingStatusForServer

    private void GetSmtpVirtualServers()
    {
      // Cleared up front so that servers no longer present under the service drop out of the
      // cache.
      servers.Clear();
      SmtpVirtualServer server = null;
      // The root and each child hold directory service handles; both are released here.
      using (DirectoryEntry root = new DirectoryEntry("IIS://localhost/smtpsvc"))
      {
        foreach (DirectoryEntry entry in root.Children)
        {
          using (entry)
          {
            // Only children of the SMTP server schema class are kept, and other entries under the
            // service are skipped. The entry name is parsed as the numeric server ID, and a
            // non-numeric name throws.
            if (entry.SchemaClassName.Equals("IisSmtpServer", StringComparison.OrdinalIgnoreCase))
            {
              server = new SmtpVirtualServer();
              server.ID = int.Parse(entry.Name);
              if (entry.Properties.Contains("ServerComment"))
              {
                  server.Name = entry.Properties["ServerComment"].Value.ToString();
              }

              // Falls back to a generated label when the comment is absent or empty, e.g. ID 2
              // becomes "[SMTP Virtual Server #2]".
              if (server.Name.Length == 0)
              {
                server.Name = string.Format("[SMTP Virtual Server #{0}]", server.ID);
              }

              GetBindingStatusForServer(server);
              servers.Add(server);
            }
          }
        }
      }
    } // GetSmtpVirtualServers

    private void RemoveBindings(IEventBindings bindings)
    {
      // IDs are gathered first and removed in a second pass, so the collection isn't changed while
      // it is being enumerated. Every binding of this sink in the category is removed, not just
      // one.
      List<string> bindingIDs = new List<string>();
      foreach (IEventBinding binding in bindings)
      {
        if (binding.SinkClass.Equals(smtpModuleProgID, StringComparison.OrdinalIgnoreCase))
        {
          bindingIDs.Add(binding.ID);
        }
      }

      foreach (string id in bindingIDs)
      {
        object bindingID = id;
        bindings.Remove(ref bindingID);
      }
    } // RemoveBindings

    /// <summary>
    /// Adds one enabled binding of this manager's sink to the collection, with the rule and
    /// priority as its source properties, and saves it.
    /// </summary>
    private void CreateBinding(IEventBindings bindings, string displayName, string rule, int priority)
    {
      IEventBinding binding = bindings.Add(string.Empty);
      binding.DisplayName = displayName;
      binding.SinkClass = smtpModuleProgID;
      binding.Enabled = true;
      object ruleValue = rule;
      binding.SourceProperties.Add("Rule", ref ruleValue);
      object priorityValue = priority;
      binding.SourceProperties.Add("Priority", ref priorityValue);
      binding.Save();
    } // CreateBinding

    /// <summary>
    /// Resets the cached IIS bindings to match the databsae
    /// </summary>
    public void Refresh()
    {
      GetSmtpVirtualServers();
    } // Refresh

    public void InboundBindToServer(int serverID)
    {
      // Inbound messages do hit sink before they are delivered to ...\Queues folder but EOD hits sink after message was aleady delivered.
      // This means that in order to stop incoming message I need to hit RCPT and EOD event.
      IEventBindings bindings = GetBindingsForEventType(serverID, SEOConstants.CATID_SMTPINBOUNDCOMMAND);
      // Both bindings share the default priority. No check for existing bindings is made, so each
      // call adds another pair.
      CreateBinding(bindings, BindingManagerConstants.SmtpModuleBindingDisplayNameRcpt, BindingManagerConstants.SmtpModuleBindingRuleRcpt, BindingManagerConstants.SmtpModuleDefaultBindingPriority);
      CreateBinding(bindings, BindingManagerConstants.SmtpModuleBindingDisplayNameEod, BindingManagerConstants.SmtpModuleBindingRuleEod, BindingManagerConstants.SmtpModuleDefaultBindingPriority);

      // The store has already been changed at this point. Only the cached flag is updated, or the
      // whole cache is reloaded if this ID wasn't cached.
      SmtpVirtualServer server = GetSmtpVirtualServerByID(serverID);
      if (server != null)
      {
        server.BoundsForInbound = true;
      }
      else
      {
        Refresh();
      }
    } // InboundBindToServer

    /// <summary>
    /// Outbound uses a single binding on the MAIL rule. As with inbound, repeated calls add further
    /// bindings.
    /// </summary>
    public void OutboundBindToServer(int serverID)
    {
      IEventBindings bindings = GetBindingsForEventType(serverID, SEOConstants.CATID_SMTPOUTBOUNDCOMMAND);
      CreateBinding(bindings, BindingManagerConstants.SmtpModuleBindingDisplayNameOutbound, BindingManagerConstants.SmtpModuleBindingRuleOutbound, BindingManagerConstants.SmtpModuleDefaultBindingPriority);

      SmtpVirtualServer server = GetSmtpVirtualServerByID(serverID);
      if (server != null)
      {
        server.BoundsForOutbound = true;
      }
      else
      {
        Refresh();
      }
    } // OutboundBindToServer

    /// <summary>
    /// Removes every inbound binding of this sink, so the RCPT and EOD pair created by
    /// InboundBindToServer are removed together. It then clears the cached inbound flag.
    /// </summary>
    public void InboundUnbindFromServer(int serverID)
    {
      IEventBindings bindings = GetBindingsForEventType(serverID, SEOConstants.CATID_SMTPINBOUNDCOMMAND);
      RemoveBindings(bindings);

      SmtpVirtualServer server = GetSmtpVirtualServerByID(serverID);
      if (server != null)
      {
        server.BoundsForInbound = false;
      }
      else
      {
        Refresh();
      }
    } // InboundUnbindFromServer

    public void OutboundUnbindFromServer(int serverID)
    {
      IEventBindings bindings = GetBindingsForEventType(serverID, SEOConstants.CATID_SMTPOUTBOUNDCOMMAND);
      RemoveBindings(bindings);

      SmtpVirtualServer server = GetSmtpVirtualServerByID(serverID);
      if (server != null)
      {
        server.BoundsForOutbound = false;
      }
      else
      {
        Refresh();
      }
    } // OutboundUnbindFromServer
  }
}
