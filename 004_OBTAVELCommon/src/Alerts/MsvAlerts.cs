namespace OBTAVEL.Common
{
    /// <summary>
    /// The option numbers that an alert row stores (Alert_Action, Alert_BasedOn).
    /// </summary>
    public static class MsvAlerts
    {
        /// <summary> What the alert does: send e-mail (0) or run a program / log (1). </summary>
        public enum Types
        {
            Email = Alert_Action.SendEmail_0,
            ProgramOrLog = Alert_Action.RunProgram_1
        }

        public enum BasedOnOptions
        {
            StatusCodeMatching = Alert_BasedOn.Status_0,
            UsageAlert = Alert_BasedOn.Usage_1
        }

        /// <summary>
        /// AlertForm's Format: 1 one e-mail per printer, 2 (offered for usage alerts only) one e-mail
        /// per matched value; any other (0, the default) one e-mail for all printers.
        /// </summary>
        public enum Formats
        {
            Details = 2,
            Alone = 1
        }
    }

    /// <summary>
    /// The alert e-mail settings, numbered as the e-mail settings page stores them (Email,
    /// CollectDataDirect): 671 the administrator's address, 675 the sender's name, 676 the
    /// subject, then the SMTP user, password and port.
    /// </summary>
    public enum MsvConfigurationKeys
    {
        msv_admin_email = 671,
        msv_email_from = 675,
        msv_email_subject = 676,
        msv_smtp_server_username = 2873,
        msv_smtp_server_password = 2874,
        msv_smtp_server_port = 2517
    }

    /// <summary>
    /// Data dictionary keys that the alerts read (Key.SerialNumber, keyVelrotroModelName,
    /// TotalPages); alert_status_codes is the key of the events made from status messages
    /// (EventAdd stores them under 287). The other alert code keys have no number
    /// anywhere in this code: those are unused ones and must equal the data dictionary's own.
    /// </summary>
    public enum PsvKeys
    {
        serial_number = 1351,
        modelname = 194,
        email = 1259,
        event_log_page_count = 342,
        alert_codes = 9260,
        alert_status_codes = 287,
        AlertToners = 9262,
        AlertTonersOrange = 9263,
        AlertTonersGreen = 9264
    }

    /// <summary> Severity of an alert code: string 1 of its key holds 1, 2 or 3. </summary>
    public enum PsvSeverityType
    {
        Red = 1,
        Orange = 2,
        Green = 3
    }

    /// <summary> A key's string numbers: 11 holds its name. </summary>
    public enum TranslationFields
    {
        Name = 11
    }

    /// <summary>
    /// Alert rows' State: 0 active, 1 deleted (Database.Tables.AlertState), 2 inactive.
    /// </summary>
    public class AView
    {
        public enum States
        {
            Active,
            Deleted,
            Inactive
        }
    }
}
