/*
 * Fixed identifiers used by BindingManager. The SEO GUIDs select the SMTP source and the inbound
 * or outbound command category. The second class holds the two sink ProgIDs the tool can match,
 * plus the display names, rules and priority written into each binding it creates.
 */
namespace Rensator.ORF.IisBindingHelper
{
  internal sealed class SEOConstants
  {
    public static readonly string GUID_SMTPSOURCETYPE = "{fb65c4dc-e468-11d1-aa67-00c04fa345f6}";
    public static readonly string GUID_SMTPSOURCE = "{1b3c0666-e470-11d1-aa67-00c04fa345f6}";
    public static readonly string CATID_SMTPINBOUNDCOMMAND = "{F6628C8D-0D5E-11d2-AA68-00C04FA35B82}";
    public static readonly string CATID_SMTPOUTBOUNDCOMMAND = "{F6628C90-0D5E-11d2-AA68-00C04FA35B82}";
  }

  internal sealed class BindingManagerConstants
  {
    public static readonly string CurrentSmtpModuleBindingProgID = "ORFEventSink.EventSink";
    public static readonly string LegacySmtpModuleBindingProgID = "orfesmtp.ORFEnterpriseSmtpModule";
    public static readonly string SmtpModuleBindingDisplayNameRcpt = "VS_ORFEnterprise_RCPT";
    public static readonly string SmtpModuleBindingDisplayNameEod = "VS_ORFEnterprise_EOD";
    public static readonly string SmtpModuleBindingDisplayNameOutbound = "VS_ORFEnterprise_OUTBOUND";
    /// <summary>
    /// RCPT and _EOD go on the two inbound bindings, and MAIL goes on the single outbound one.
    /// </summary>
    public static readonly string SmtpModuleBindingRuleRcpt = "RCPT";
    public static readonly string SmtpModuleBindingRuleEod = "_EOD";
    public static readonly string SmtpModuleBindingRuleOutbound = "MAIL";
    public static readonly int SmtpModuleDefaultBindingPriority = 24574; // In other words, almost last (but not the last)
  }
}
