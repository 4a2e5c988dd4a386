using System;
using System.Collections.Generic;
using System.IO;

namespace Rensator.ORF.ExchangeHelper
{
    /// <summary>
    /// Implements the Rensator OpenRelayFilter for Exchange management utilities.
    /// </summary>
    class Application : IDisposable          
    {   // ORF SMTP receive transport agent properties
        /// <summary>
        /// The front-end agent below uses this same identity, so on a Hybrid server one identity
        /// exists under both the FrontEndTransport and HubTransport scopes. The Hybrid status check
        /// relies on this and queries this identity in both scopes.
        /// </summary>
        private const string ORF_SMTPRECEIVE_AGENT_IDENTITY =
            "Rensator ORF SMTP Receive Agent";
        private const int ORF_SMTPRECEIVE_AGENT_PRIORITY = 1;
        private const string ORF_SMTPRECEIVE_AGENT_FACTORY_NAME =
            "Rensator.ORF.TransportAgents.VSSmtpReceiveAgentFactory";
        /// <summary>
        /// The binary depends on the detected installation type: orftagent.dll when no Exchange
        /// 2013 role is found, and the "15" binary under any 2013 role.
        /// </summary>
        private const string ORF_SMTPRECEIVE_AGENT_BINARY_NAME =
            "orftagent.dll";
        private const string ORF_SMTPRECEIVE_AGENT_BINARY_NAME_EXCHANGE_2013 =
            "orftagent15.dll";

        private const string ORF_FE_SMTPRECEIVE_AGENT_IDENTITY =
            "Rensator ORF SMTP Receive Agent";
        private const int ORF_FE_SMTPRECEIVE_AGENT_PRIORITY = 1;
        private const string ORF_FE_SMTPRECEIVE_AGENT_FACTORY_NAME =
            "Rensator.ORF.TransportAgents.VSSmtpReceiveAgentFactory";
        /// <summary>
        /// Used only for the Hybrid and ClientAccessServerRole types, so it always points at the
        /// 2013 binary.
        /// </summary>
        private const string ORF_FE_SMTPRECEIVE_AGENT_BINARY_NAME =
            "orftagent15.dll";

        // ORF routing transport agent properties
        private const string ORF_ROUTING_AGENT_IDENTITY =
            "Rensator ORF Routing Agent";
        private const int ORF_ROUTING_AGENT_PRIORITY = 2;
        private const string ORF_ROUTING_AGENT_FACTORY_NAME =
            "Rensator.ORF.TransportAgents.VSRoutingAgentFactory";
        private const string ORF_ROUTING_AGENT_BINARY_NAME =
            "orftagent.dll";
        private const string ORF_ROUTING_AGENT_BINARY_NAME_EXCHANGE_2013 =
            "orftagent15.dll";

        /// <summary>
        /// Contains an instance of the Exchange PowerShell interface.
        /// </summary>
        ExchangePowerShellInterface psInterface;

        /// <summary>
        /// Contains the installation type of Exchange 2013.
        /// </summary>
        Exchange2013InstallationType exchange2013InstallationType;

        /// <summary>
        /// Must run before any other member, because every operation goes through psInterface. The
        /// installation type is read only once, here; a later role change needs a new Initialize.
        /// </summary>
        public void Initialize()
        {   // instantiate and initialize the PowerShell interface
            psInterface = new ExchangePowerShellInterface();
            psInterface.Initialize();

            // get the installation type of Exchange 2013
            exchange2013InstallationType =
                Exchange2013InstallationInfo.GetInstallationType();
        }

        /// <summary>
        /// The nested try/finally always runs Dispose, even if Uninitialize throws. It also always
        /// clears the field, even if Dispose throws, so a second call or a later Dispose does
        /// nothing. Any exception still reaches the caller.
        /// </summary>
        public void Uninitialize()
        {   // PowerShell interface
            if (psInterface != null)
                try
                {
                    try
                    {
                        psInterface.Uninitialize();
                    }
                    finally
                    {   // free the interface
                        psInterface.Dispose();
                    }
                }
                finally
                {
                    psInterface = null;                    
                }
        }

        /// <summary>
        /// Returns an updated Exchange service if, at the completion of the
        /// process, one or more Exchange services needs to be restarted.
        /// </summary>
        /// <param name="currentService">Current service.</param>
        /// <param name="newService">New service.</param>
        /// <returns>The updated Exchange service.</returns>
        /// <remarks>
        /// Known pairs:
        ///
        /// Current service   New service    Updated service   Condition
        /// -------------------------------------------------------------
        /// ExchangeService.None      ExchangeService.FrontEndTransport   ExchangeService.FrontEndTransport
        /// ExchangeService.FrontEndTransport   ExchangeService.FrontEndTransport   ExchangeService.FrontEndTransport
        /// ExchangeService.HubTransport    ExchangeService.FrontEndTransport   ExchangeService.Both
        /// ExchangeService.None      ExchangeService.HubTransport    ExchangeService.HubTransport
        /// ExchangeService.FrontEndTransport   ExchangeService.HubTransport    ExchangeService.Both
        /// ExchangeService.HubTransport    ExchangeService.HubTransport    ExchangeService.HubTransport
        /// 
        /// All other pairs      0     (this function gets called only upon success)
        /// </remarks>
        private ExchangeService AddExchangeServiceToBeRestarted(
            ExchangeService currentService,
            ExchangeService newService)
        {
            // Merges the new service into the pending one without ever narrowing it. For example,
            // HubTransport plus FrontEndTransport gives Both, Both plus anything stays Both, and
            // None as the new service leaves the current value unchanged. Repeating the same value
            // is idempotent.
            ExchangeService updatedService = currentService;

            if (newService == ExchangeService.Both)
            {
                updatedService = ExchangeService.Both;
            }
            else
            {
                if (newService == ExchangeService.FrontEndTransport)
                {   // consider the Front End Transport Service
                    if (currentService == ExchangeService.None)            
                        updatedService = newService;

                    if (currentService == ExchangeService.HubTransport)
                        updatedService = ExchangeService.Both;
                }

                if (newService == ExchangeService.HubTransport)
                {   // consider the Hub Transport Service
                    if (currentService == ExchangeService.None)
                        updatedService = newService;

                    if (currentService == ExchangeService.FrontEndTransport)
                        updatedService = ExchangeService.Both;
                }
            }

            return updatedService;
        }

        /// <summary>
        /// Installs and enables the specified transport agent.
        /// </summary>
        /// <param name="identity">Specifies the identity of the agent.</param>
        /// <param name="factoryName">Specifies the name of the agent
        /// factory.</param>
        /// <param name="assemblyFileSpec">Specifies the full path to the
        /// assembly that contains the agent factory.</param>
        /// <param name="scope">Unspecified for Exchange 2010. For Exchange
        /// 2007 SP3 and Exchange 2013 represents one of the Exchange
        /// transport service scopes.</param>
        /// <returns>Returns an empty string on success or an error messages
        /// on failure.</returns>
        /// <remarks>
        /// Exchange 2007 SP3:
        /// Edge Transport Server Role:    FrontEndTransport
        /// Hub Transport Server Role:     HubTransport
        /// Client Access Server Role:     Not applicable (i.e.,
        /// No Exchange 2007 SP3 transport agents installed on this role)
        ///
        /// Exchange 2013:
        /// Edge Transport Server Role:    EdgeTransport,
        ///                                 FrontEndTransport
        /// Mailbox Server Role (Hub Transport):     HubTransport,
        ///                                 FrontEndTransport
        /// Client Access Server Role:     FrontEndTransport,
        ///                                 Not applicable - HubTransport
        /// (i.e., No Exchange 2013 transport agents installed on CAS role)
        /// </remarks>
        private string InstallAgent(
            string identity,
            string factoryName,
            string assemblyFileSpec,
            ExchangeTransportServiceScope scope)
        {   // the result is empty if the oepration succeeds, or
            // part of the message on failure
            string errorMessage = string.Empty;

            // If the agent already exists in the scope, it is not installed again, but it is
            // enabled all the same.
            try
            {   // see if the transport agent is already installed
                TransportAgentProperties agentProps;
                if (!psInterface.GetTransportAgent(identity, out agentProps,
                    scope))
                {   // install the transport agent
                    psInterface.InstallTransportAgent(identity, assemblyFileSpec,
                        factoryName, scope);
                }

                // enable the agent; if enabling throws, the agent stays installed but disabled,
                // and the error is returned.
                psInterface.EnableTransportAgent(identity, scope);
            }
            catch (ExchangePowerShellInterfaceError ex)
            {
                // Only these two exception types become messages; any other exception propagates
                // to the caller.
                errorMessage = string.Format(
                    "Could not install or enable the \"{0}\" transport agent.\r\n{1}",
                    identity, ex.Message);
            }
            catch (PowerShellInvokeError ex)
            {
                errorMessage = string.Format(
                    "Could not install or enable the \"{0}\" transport agent due to a PowerShell command error.\r\n{1}",
                    identity, ex.Message);
            }

            // An empty string means success, and callers test it with == string.Empty.
            return errorMessage;
        }

        /// <summary>
        /// Uninstalls specified agent.
        /// </summary>
        /// <param name="identity">Specifies the name of the agent to be
        /// uninstalled.</param>
        /// <param name="scope">Unspecified for Exchange 2010.
        /// For Exchange 2007 SP3 and Exchange 2013 represents one of the
        /// Exchange transport service scopes.</param>
        /// <returns>Returns the status of the uninstall operation under
        /// the given roles. An empty string represents success.</returns>
        private string UninstallAgent(
            string identity,
            ExchangeTransportServiceScope scope)
        {   // the result is empty if the operation succeeds, or
            // part of the message on failure
            string errorMessage = string.Empty;

            try
            {   // see if the transport agent is already installed
                TransportAgentProperties agentProps;
                // An agent missing from the scope counts as a successful uninstall.
                if (psInterface.GetTransportAgent(identity, out agentProps,
                    scope))
                {   // uninstall the transport agent
                    psInterface.UninstallTransportAgent(identity, scope);
                }
            }
            catch (ExchangePowerShellInterfaceError ex)
            {
                errorMessage = string.Format(
                    "Could not uninstall the \"{0}\" transport agent.\r\n{1}",
                    identity, ex.Message);
            }
            catch (PowerShellInvokeError ex)
            {
                errorMessage = string.Format(
                    "Could not uninstall \"{0}\" transport agent due to a PowerShell command error.\r\n{1}",
                    identity, ex.Message);
            }

            return errorMessage;
        }

        /// <summary>
        /// Gets the status of specified agent.
        /// </summary>
        /// <param name="identity">Specifies the identity of the agent.</param>
        /// <param name="scope">Unspecified for Exchange 2010.
        /// For Exchange 2007 SP3 and Exchange 2013 represents one of the
        /// Exchange transport service scopes.</param>
        /// <param name="propsORF">Returns the ORF-specific agent
        /// properties.</param>
        /// <returns>Returns the status of the query operation under
        /// the given roles. An empty string represents success.</returns>
        private string GetAgentStatus(
            string             identity,
            ORFAgentProperties propsORF,
            ExchangeTransportServiceScope scope)
        {   // the result is empty if the oepration succeeds, or
            // part of the message on failure
            string errorMessage = string.Empty;

            // If a query throws, propsORF keeps whatever values it had before, which are the
            // ORFAgentProperties defaults when the caller passes a new instance.
            try
            {
                // see if the transport agent is installed under the specified role
                TransportAgentProperties agent;
                if (psInterface.GetTransportAgent(identity, out agent, scope))
                {   // indicate the agent is installed
                    propsORF.Installed = true;
                    propsORF.Enabled = agent.Enabled;
                    // Reports the identity that Exchange returned, not the one that was requested.
                    propsORF.Identity = agent.Identity;
                }
                else
                {
                    propsORF.Installed = false;
                    propsORF.Enabled = false;
                    // Not installed: reports the requested identity so the output still names the
                    // agent.
                    propsORF.Identity = identity;
                }
            }
            catch (ExchangePowerShellInterfaceError ex)
            {
                errorMessage = string.Format(
                    "Could not get the status of the \"{0}\" transport agent.\r\n{1}",
                    identity, ex.Message);
            }
            catch (PowerShellInvokeError ex)
            {
                errorMessage = string.Format(
                    "Could not get the status of the \"{0}\" transport agent due to a PowerShell command error.\r\n{1}",
                    identity, ex.Message);
            }


            return errorMessage;
        }

        /// <summary>
        /// Installs the ORF transport agent.
        /// </summary>
        /// <param name="assemblyPath">The path to the transport agent assemblies.
        /// </param>
        /// <param name="errorMessage">Returns the description of the error that
        /// has prevented the installation or enabling of the agent.</param>
        /// <param name="serviceToBeRestarted">Returns the Exchange transport
        /// service that needs to be restarted.</param>
        /// <returns><b>true</b> on success or <b>false</b> on failure.
        /// </returns>
        public bool InstallORFAgent(
            string assemblyPath,
            out string errorMessage,
            out ExchangeService serviceToBeRestarted)
        {   // no Exchange service is yet to be restarted                        
            // Each later step runs only if errorMessage is still empty, so installation stops at
            // the first failure. Agents installed before the failure stay in place, and
            // serviceToBeRestarted still lists their services even when this returns false.
            serviceToBeRestarted = ExchangeService.None;

            // attempt to install and enable the SMTP receive agent
            errorMessage = string.Empty;

            // ClientAccessServerRole matches none of these three branches and gets only the
            // front-end agent below.
            if (exchange2013InstallationType ==
                Exchange2013InstallationType.None)
            {   // Exchange 2010 - no scope            
                errorMessage = InstallAgent(
                    ORF_SMTPRECEIVE_AGENT_IDENTITY,
                    ORF_SMTPRECEIVE_AGENT_FACTORY_NAME,
                    Path.Combine(assemblyPath, ORF_SMTPRECEIVE_AGENT_BINARY_NAME),
                    ExchangeTransportServiceScope.Unspecified);

                if (errorMessage == string.Empty)
                    serviceToBeRestarted = AddExchangeServiceToBeRestarted(
                        serviceToBeRestarted, ExchangeService.HubTransport);
            }                        
            else if (exchange2013InstallationType ==
                Exchange2013InstallationType.EdgeTransportServerRole)
            {   // Exchange 2013 EDGE server role
                // Install the SMTP receive agent under the Edge Transport role

                // attempt to install and enable the SMTP receive agent
                errorMessage = InstallAgent(
                    ORF_SMTPRECEIVE_AGENT_IDENTITY,
                    ORF_SMTPRECEIVE_AGENT_FACTORY_NAME,
                    Path.Combine(assemblyPath,
                    ORF_SMTPRECEIVE_AGENT_BINARY_NAME_EXCHANGE_2013),
                    ExchangeTransportServiceScope.EdgeTransport);

                // On the Edge role the agent goes into the EdgeTransport scope, but the restart is
                // recorded as HubTransport.
                if (errorMessage == string.Empty)
                    serviceToBeRestarted = AddExchangeServiceToBeRestarted(
                        serviceToBeRestarted, ExchangeService.HubTransport);
            }
            else if (exchange2013InstallationType ==
                Exchange2013InstallationType.Hybrid ||
                exchange2013InstallationType ==
                Exchange2013InstallationType.MailboxServerRole)
            {   // Exchange 2013 hybrid and Mailbox roles
                // Install the SMTP Receive agent under the HubTransport service scope

                // attempt to install and enable the SMTP receive agent
                errorMessage = InstallAgent(
                    ORF_SMTPRECEIVE_AGENT_IDENTITY,
                    ORF_SMTPRECEIVE_AGENT_FACTORY_NAME,
                    Path.Combine(assemblyPath,
                    ORF_SMTPRECEIVE_AGENT_BINARY_NAME_EXCHANGE_2013),
                    ExchangeTransportServiceScope.HubTransport);

                if (errorMessage == string.Empty)
                    serviceToBeRestarted = AddExchangeServiceToBeRestarted(
                        serviceToBeRestarted, ExchangeService.HubTransport);
            }

            // On Hybrid, both the hub and the front-end receive agents are installed. For example,
            // hub install gives HubTransport, front-end install raises it to Both, and the routing
            // install leaves it at Both.
            if (errorMessage == string.Empty)
            {   // no need to check "... != Exchange2013InstallationType.EdgeTransportServerRole"           
                // as this combination is checked at a previous step
            
                if (
                    exchange2013InstallationType ==
                    Exchange2013InstallationType.Hybrid ||
                    exchange2013InstallationType ==
                    Exchange2013InstallationType.ClientAccessServerRole
                    )
                {   // Exchange 2013 hybrid and CAS server roles
                    // Install the SMTP receive agent under the Front End
                    // Transport scope

                    // attempt to install and enable the SMTP receive agent
                    errorMessage = InstallAgent(
                        ORF_FE_SMTPRECEIVE_AGENT_IDENTITY,
                        ORF_FE_SMTPRECEIVE_AGENT_FACTORY_NAME,
                        Path.Combine(assemblyPath,
                        ORF_FE_SMTPRECEIVE_AGENT_BINARY_NAME),
                        ExchangeTransportServiceScope.FrontEndTransport);

                    if (errorMessage == string.Empty)
                        serviceToBeRestarted = AddExchangeServiceToBeRestarted(
                            serviceToBeRestarted, ExchangeService.FrontEndTransport);
                }
            }

            if (errorMessage == string.Empty)
            {   // install and enable the ORF routing agent
                // No branch handles ClientAccessServerRole, so that role never gets a routing
                // agent.
                if (exchange2013InstallationType ==
                    Exchange2013InstallationType.None)
                {   // Exchange 2010 - no scope            
                    errorMessage = InstallAgent(
                        ORF_ROUTING_AGENT_IDENTITY,
                        ORF_ROUTING_AGENT_FACTORY_NAME,
                        Path.Combine(assemblyPath,
                        ORF_ROUTING_AGENT_BINARY_NAME),
                        ExchangeTransportServiceScope.Unspecified);

                    if (errorMessage == string.Empty)
                        serviceToBeRestarted = AddExchangeServiceToBeRestarted(
                            serviceToBeRestarted, ExchangeService.HubTransport);
                }                
                else if (exchange2013InstallationType ==
                         Exchange2013InstallationType.Hybrid
                         ||
                         exchange2013InstallationType ==
                         Exchange2013InstallationType.MailboxServerRole
                         ||
                         exchange2013InstallationType ==
                         Exchange2013InstallationType.EdgeTransportServerRole)
                {   // Exchange 2013 hybrid, Mailbox or Edge server role
                    // Install the Routing agent under the Edge or Hub Transport
                    // scope (on these roles)                    

                    ExchangeTransportServiceScope scope =
                        exchange2013InstallationType ==
                        Exchange2013InstallationType.EdgeTransportServerRole ?
                        ExchangeTransportServiceScope.EdgeTransport :
                        ExchangeTransportServiceScope.HubTransport;

                    // attempt to install and enable the routing agent
                    errorMessage = InstallAgent(
                        ORF_ROUTING_AGENT_IDENTITY,
                        ORF_ROUTING_AGENT_FACTORY_NAME,
                        Path.Combine(assemblyPath,
                        ORF_ROUTING_AGENT_BINARY_NAME_EXCHANGE_2013),
                        scope);

                    if (errorMessage == string.Empty)
                        serviceToBeRestarted = AddExchangeServiceToBeRestarted(
                            serviceToBeRestarted, ExchangeService.HubTransport);
                }
                // no Routing agent on the Client Access Server role
            }

            // false means errorMessage describes only the step that failed; earlier steps have
            // already taken effect.
            return errorMessage == string.Empty;
        }

        /// <summary>
        /// Uninstalls the ORF transport agents.
        /// </summary>
        /// <param name="errorMessage">Returns the description of the error that
        /// has prevented the uninstallation of the agent.</param>
        /// <param name="serviceToBeRestarted">Returns the Exchange transport
        /// service that needs to be restarted.</param>
        /// <returns><b>true</b> on success or <b>false</b> on failure.
        /// </returns>
        public bool UninstallORFAgent(
            out string              errorMessage,
            out ExchangeService     serviceToBeRestarted)
        {   // no Exchange service is yet to be restarted                        
            // Each later step runs only if errorMessage is still empty, so uninstallation stops
            // at the first failure, as in InstallORFAgent.
            serviceToBeRestarted = ExchangeService.None;

            // attempt to uninstall the SMTP receive agent
            errorMessage = string.Empty;

            if (exchange2013InstallationType ==
                Exchange2013InstallationType.None)
            {                
                errorMessage = UninstallAgent(
                    ORF_SMTPRECEIVE_AGENT_IDENTITY,
                    ExchangeTransportServiceScope.Unspecified);

                if (errorMessage == string.Empty)
                    serviceToBeRestarted = AddExchangeServiceToBeRestarted(
                        serviceToBeRestarted, ExchangeService.HubTransport);
            }

            // For CAS and Hybrid, the front-end agent is removed first. On Hybrid the hub removal
            // follows only if that succeeded.
            if (exchange2013InstallationType ==
                Exchange2013InstallationType.ClientAccessServerRole
                ||
                exchange2013InstallationType ==
                Exchange2013InstallationType.Hybrid)
            {   // Exchange 2013 CA or hybrid server role, first
                // uninstall SMTP receive agent from Front End Transport scope
                errorMessage = UninstallAgent(
                    ORF_FE_SMTPRECEIVE_AGENT_IDENTITY,
                    ExchangeTransportServiceScope.FrontEndTransport);

                 if (errorMessage == string.Empty)
                     serviceToBeRestarted = AddExchangeServiceToBeRestarted(
                     serviceToBeRestarted,
                     ExchangeService.FrontEndTransport);
            }

            if (errorMessage == string.Empty && (
                exchange2013InstallationType ==
                Exchange2013InstallationType.MailboxServerRole ||
                exchange2013InstallationType ==
                Exchange2013InstallationType.Hybrid
               ))
            {   // Exchange 2013 mailbox or hybrid server role
                // uninstall SMTP receive agent from Hub Transport
                errorMessage = UninstallAgent(
                    ORF_SMTPRECEIVE_AGENT_IDENTITY,
                    ExchangeTransportServiceScope.HubTransport);

                if (errorMessage == string.Empty)
                    serviceToBeRestarted = AddExchangeServiceToBeRestarted(
                        serviceToBeRestarted, ExchangeService.HubTransport);
            }
            else if (
                exchange2013InstallationType ==
                Exchange2013InstallationType.EdgeTransportServerRole
                )
            {   // Exchange 2013 Edge server role
                errorMessage = UninstallAgent(
                    ORF_SMTPRECEIVE_AGENT_IDENTITY,
                    ExchangeTransportServiceScope.EdgeTransport);

                if (errorMessage == string.Empty)
                    serviceToBeRestarted = AddExchangeServiceToBeRestarted(
                        serviceToBeRestarted, ExchangeService.HubTransport);
            }

            // An empty message here lets the routing agent be removed. The CAS role has no routing
            // agent, so it skips this step.
            if (errorMessage == string.Empty)
            {   // attempt to uninstall the routing agent
                if (exchange2013InstallationType == Exchange2013InstallationType.None)
                {
                    errorMessage = UninstallAgent(
                        ORF_ROUTING_AGENT_IDENTITY,
                        ExchangeTransportServiceScope.Unspecified);

                    if (errorMessage == string.Empty)
                        serviceToBeRestarted = AddExchangeServiceToBeRestarted(
                            serviceToBeRestarted, ExchangeService.HubTransport);
                }
                else if (
                    exchange2013InstallationType ==
                    Exchange2013InstallationType.Hybrid
                    ||
                    exchange2013InstallationType ==
                    Exchange2013InstallationType.MailboxServerRole
                    ||
                    exchange2013InstallationType ==
                    Exchange2013InstallationType.EdgeTransportServerRole
                   )
                {   // Exchange 2013  server role

                    ExchangeTransportServiceScope scope =
                        exchange2013InstallationType ==
                        Exchange2013InstallationType.EdgeTransportServerRole ?
                        ExchangeTransportServiceScope.EdgeTransport :
                        ExchangeTransportServiceScope.HubTransport;

                    errorMessage = UninstallAgent(
                        ORF_ROUTING_AGENT_IDENTITY,
                        scope);

                    if (errorMessage == string.Empty)
                        serviceToBeRestarted = AddExchangeServiceToBeRestarted(
                            serviceToBeRestarted, ExchangeService.HubTransport);
                }
            }

            return errorMessage == string.Empty;
        }


        /// <summary>
        /// Gets the status of the ORF transport agents according to the role
        /// of Exchange Server.
        /// </summary>
        /// <param name="smtpReceiveAgentProps">The properties of the SMTP
        /// receive agent.</param>
        /// <param name="routingAgentProps">The properties of the routing
        /// agent.</param>
        /// <param name="errorMessage">Returns the description of the error
        /// that has prevented retrieving the status of the agent.</param>
        /// <returns><b>true</b> on success or <b>false</b> on failure.
        /// </returns>
        public bool GetORFAgentStatus(
            out ORFAgentProperties smtpReceiveAgentProps,
            out ORFAgentProperties routingAgentProps,
            out string errorMessage)
        {   // retrieve up to the status of the SMTP receive agent
            // Both out objects are always fresh, non-null instances, even on failure, so the
            // caller can read their defaults.
            errorMessage = "";
            smtpReceiveAgentProps = new ORFAgentProperties();
            routingAgentProps = new ORFAgentProperties();

            if (exchange2013InstallationType ==
                Exchange2013InstallationType.None)
            {
                errorMessage = GetAgentStatus(ORF_SMTPRECEIVE_AGENT_IDENTITY,
                    smtpReceiveAgentProps,
                    ExchangeTransportServiceScope.Unspecified);
            }

            // For CAS, only the front-end scope is queried. The routing agent is reported as
            // absent further down.
            if (exchange2013InstallationType ==
                Exchange2013InstallationType.ClientAccessServerRole)
            {
                errorMessage = GetAgentStatus(
                    ORF_FE_SMTPRECEIVE_AGENT_IDENTITY,
                    smtpReceiveAgentProps,
                    ExchangeTransportServiceScope.FrontEndTransport);
            }

            if (exchange2013InstallationType ==
                Exchange2013InstallationType.MailboxServerRole)
            {
                errorMessage = GetAgentStatus(ORF_SMTPRECEIVE_AGENT_IDENTITY,
                    smtpReceiveAgentProps,
                    ExchangeTransportServiceScope.HubTransport);
            }

            if (exchange2013InstallationType ==
                Exchange2013InstallationType.EdgeTransportServerRole)
            {
                errorMessage = GetAgentStatus(
                    ORF_SMTPRECEIVE_AGENT_IDENTITY,
                    smtpReceiveAgentProps,
                    ExchangeTransportServiceScope.EdgeTransport);
            }

            // Hybrid reads each scope into its own object. If the front-end query fails, the hub
            // query is skipped and smtpReceiveAgentProps keeps its defaults.
            if (exchange2013InstallationType ==
                Exchange2013InstallationType.Hybrid)
            {   // Exchange 2013 hybrid configuration, check for
                // transport agent presence on each of the two service scopes
                ORFAgentProperties propsFE = new ORFAgentProperties();
                ORFAgentProperties propsHub = new ORFAgentProperties();

                errorMessage = GetAgentStatus(
                    ORF_SMTPRECEIVE_AGENT_IDENTITY,
                    propsFE,
                    ExchangeTransportServiceScope.FrontEndTransport);

                if (errorMessage == string.Empty)
                {   // retrieve the status under the hub transport scope
                    errorMessage = GetAgentStatus(
                        ORF_SMTPRECEIVE_AGENT_IDENTITY,
                        propsHub,
                        ExchangeTransportServiceScope.HubTransport);
                }

                // Both scopes must agree. For example, installed under FrontEndTransport but not
                // under HubTransport gives Installed == false.
                if (errorMessage == string.Empty)
                {   // assemble an aggregate result, considering the agent
                    // as being installed / enabled only if both transport
                    // services have each a identical agent, installed and
                    // enabled
                    smtpReceiveAgentProps.Installed =
                        propsFE.Installed && propsHub.Installed;

                    smtpReceiveAgentProps.Enabled =
                        propsFE.Enabled && propsHub.Enabled;

                    // Reports the fixed identity rather than either identity returned by Exchange.
                    smtpReceiveAgentProps.Identity =
                        ORF_FE_SMTPRECEIVE_AGENT_IDENTITY;
                }
            }

            // The routing status is read only if the SMTP receive status was read without error.
            if (errorMessage == string.Empty)
            {
                // Exchange 2010
                if (exchange2013InstallationType ==
                    Exchange2013InstallationType.None)
                {
                    errorMessage = GetAgentStatus(
                        ORF_ROUTING_AGENT_IDENTITY,
                        routingAgentProps,
                        ExchangeTransportServiceScope.Unspecified);
                }
                else if (exchange2013InstallationType ==
                    Exchange2013InstallationType.Hybrid
                    ||
                    exchange2013InstallationType ==
                    Exchange2013InstallationType.MailboxServerRole)
                {   // based on the hybrid or mailbox server role
                    errorMessage = GetAgentStatus(
                        ORF_ROUTING_AGENT_IDENTITY,
                        routingAgentProps,
                        ExchangeTransportServiceScope.HubTransport);
                }
                else if (exchange2013InstallationType ==
                    Exchange2013InstallationType.EdgeTransportServerRole)
                {   // based on the Edge transport server role
                    errorMessage = GetAgentStatus(
                        ORF_ROUTING_AGENT_IDENTITY,
                        routingAgentProps,
                        ExchangeTransportServiceScope.EdgeTransport);
                }
                else
                {   // Client Access Server role
                    // CAS is answered without any PowerShell query, because no routing agent is
                    // ever installed on that role.
                    routingAgentProps.Installed = false;
                    routingAgentProps.Enabled = false;
                    routingAgentProps.Identity = ORF_ROUTING_AGENT_IDENTITY;
                }
            }

            return errorMessage == string.Empty;
        }

        /// <summary>
        /// Gets the path to the replay directory of Exchange transport.
        /// </summary>
        /// <param name="replayDirectoryPath">The replay directory path.</param>
        /// <param name="errorMessage">Returns the description of the error
        /// that has prevented the retrieval of the replay directory path.</param>
        /// <returns><b>true</b> on success or <b>false</b> on failure.</returns>
        public bool GetReplayDirectoryPath(
            out string replayDirectoryPath,
            out string errorMessage)
        {   // default result
            errorMessage = string.Empty;
            replayDirectoryPath = string.Empty;

            try
            {   // retrieve the ReplayDirectoryPath property
                // The flag passed is true only when no Exchange 2013 role was detected.
                replayDirectoryPath = 
                    psInterface.GetReplayDirectoryPath(exchange2013InstallationType == Exchange2013InstallationType.None);
            }
            catch (ExchangePowerShellInterfaceError ex)
            {
                errorMessage = string.Format(
                    "Could not get the Replay Directory path.\r\n{0}",
                    ex.Message);
            }
            catch (PowerShellInvokeError ex)
            {
                errorMessage = string.Format(
                    "Could not get the Replay Directory path due to a PowerShell command error.\r\n{0}",
                    ex.Message);
            }

            return errorMessage == string.Empty;
        }

        /// <summary>
        /// Gets the email addresses of all the Exchange Health Monitoring Mailboxes.
        /// </summary>
        /// <param name="emailAddresses">The email addresses of the
        /// health mailboxes.</param>
        /// <param name="errorMessage">Returns the description of the error
        /// that has prevented the retrieval of the email addresses.</param>
        /// <returns><b>true</b> on success or <b>false</b> on failure.</returns>
        public bool GetHealthMonitoringMailboxEmailAddresses(
            List<string> emailAddresses,
            out string errorMessage)
        {   // default result
            // emailAddresses must be a non-null list supplied by the caller. Any addresses it
            // receives come from psInterface.
            errorMessage = string.Empty;

            // retrieve the list of addresses of the health check mailboxes only for
            // Exchange 2013 Mailbox role or Hybrid
            if (exchange2013InstallationType ==
                Exchange2013InstallationType.None)
            {   // Exchange 2010
                // Exchange 2010 and the Edge role return false before any PowerShell call. CAS,
                // Mailbox and Hybrid go on to the query.
                errorMessage = 
                    "Retrieving the list of Exchange Health Monitoring Mailbox email addresses is supported only under Microsoft Exchange 2013 or later.";
                return false;
            }
            if (exchange2013InstallationType ==
                Exchange2013InstallationType.EdgeTransportServerRole)
            {   // Exchange 2013 Edge server role
                errorMessage =
                    "Retrieving the list of Exchange Health Monitoring Mailbox email addresses is not supported under the Edge Transport Server role of Microsoft Exchange 2013 or later versions.";
                return false;
            }

            try
            {   // retrieve the email addresses
                psInterface.GetHealthMonitoringMailboxEmailAddresses(
                    emailAddresses);
            }
            catch (ExchangePowerShellInterfaceError ex)
            {
                errorMessage = string.Format(
                    "Could not get the Exchange Health Monitoring Mailbox email addresses.\r\n{0}",
                    ex.Message);
            }
            catch (PowerShellInvokeError ex)
            {
                errorMessage = string.Format(
                    "Could not get the Exchange Health Monitoring Mailbox email addresses due to a PowerShell command error.\r\n{0}",
                    ex.Message);
            }

            return errorMessage == string.Empty;
        }

        #region Construction and Disposal
        /// <summary>
        /// Class destructor for clean up operations.
        /// </summary>
        ~Application()
        {
            Dispose(false);
        }

        /// <summary>
        /// Releases the instance of the object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Implements the Dispose pattern for this class.
        /// </summary>
        /// <param name="disposing"><b>true</b> if explicitly disposed or
        /// <b>false</b> if finalized by GC.</param>
        protected virtual void Dispose(bool disposing)
        {
            // Releases the interface without calling Uninitialize. Clearing the field makes
            // repeated Dispose calls do nothing.
            if (psInterface != null)
                try
                {
                    psInterface.Dispose();
                }
                finally
                {
                    psInterface = null;
                }
            
            // The finalizer is suppressed only on explicit disposal; the finalizer path passes
            // false.
            if (disposing)
                GC.SuppressFinalize(this);
        }
        #endregion
    }
}
