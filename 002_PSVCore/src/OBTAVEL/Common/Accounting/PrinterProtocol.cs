/*
 * Enumerates three protocol choices, IP, PJL and DNS, in that order.
 */
namespace OBTAVEL.Common.Accounting
{
    public enum PrinterProtocol
    { 
        IP,PJL,DNS
    }
}
