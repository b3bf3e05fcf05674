// Part of the working replacement of the IPWorks components, written from its callers: the SMTP
// component (nsoftware.IPWorks.Smtp). Its only caller creates it and sets these properties; the
// mail itself is sent by Filemailer.
using System.ComponentModel;

namespace nsoftware.IPWorks
{
    public enum SmtpAuthMechanisms { amUserPassword = 0 }
    public enum SmtpFirewallTypes { fwNone = 0 }
    public enum SmtpImportances { epiUnspecified = 0 }
    public enum SmtpPriorities { epUnspecified = 0 }
    public enum SmtpSensitivities { esUnspecified = 0 }

    public class Smtp : Component
    {
        public Smtp() { }

        public Smtp(IContainer container) : this()
        {
            container.Add(this);
        }

        public string About { get; set; }
        public SmtpAuthMechanisms AuthMechanism { get; set; }
        public int FirewallPort { get; set; }
        public SmtpFirewallTypes FirewallType { get; set; }
        public SmtpImportances Importance { get; set; }
        public SmtpPriorities Priority { get; set; }
        public SmtpSensitivities Sensitivity { get; set; }
    }
}
