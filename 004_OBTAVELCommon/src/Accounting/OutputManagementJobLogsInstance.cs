/*
 * Wraps one Output Management web service request for job logs. The constructor fixes the address,
 * credentials, port and an optional registered-time filter. GetLogs copies these onto a new
 * WebServiceClient, fetches the log XML and reports failure as a fault type plus exception instead
 * of throwing.
 */
using OutputManagement2;
using System;
using System.Web.Services.Protocols;

namespace OBTAVEL.Common.Accounting
{
  /// <summary>
  /// This class provides the ability to get job logs from any device that uses the Output Management web service to store 
  /// job logs
  /// </summary>
  public class OutputManagementJobLogsInstance
  {
    public const int DEFAULT_PORT_NUMBER = 49629;
    private string _ipAddress;
    private int _portNum;

    private string _loginId;
    private string _password;

    private DateTime? _dtLastRegisteredTime;

    public OutputManagementJobLogsInstance(string ipAddress, string loginId, string password)
    {
      _ipAddress = ipAddress;
      _loginId = loginId;
      _password = password;
      _portNum = OutputManagementJobLogsInstance.DEFAULT_PORT_NUMBER;
      _dtLastRegisteredTime = null; //includes all job logs stored
    }

    public OutputManagementJobLogsInstance(string ipAddress, string loginId, string password, int portNum, DateTime? dtLastRegisteredTime)
    {
      _ipAddress = ipAddress;
      _loginId = loginId;
      _password = password;
      _portNum = portNum;
      _dtLastRegisteredTime = dtLastRegisteredTime;
    }

    /// <summary>
    /// Returns None with the XML on success; on failure the XML is null and the exception is both
    /// logged and handed back.
    /// </summary>
    public OutputManagementFault.OutputManageFaultType GetLogs(out string logsXml, out Exception ex)
    {
      logsXml = null;
      OutputManagementFault.OutputManageFaultType faultType = OutputManagementFault.OutputManageFaultType.None;
      
      try
      {
        // A new client is made per call, so an instance keeps no client between calls.
        WebServiceClient wsClient = new WebServiceClient();

        // instance attribute settings as passed in via constructor
        wsClient.loginName = _loginId;
        wsClient.password = _password;
        wsClient.port = _portNum.ToString();
        wsClient.dtRegisterTimeFilter = _dtLastRegisteredTime;

        logsXml = wsClient.GetLogs(_ipAddress);
        ex = null;
      }
      catch (SoapException soapEx)
      {
        // SOAP faults are translated to a specific fault type, which the caller uses to tell a
        // rejected login from other errors.
        var fault = SoapExceptionUtil.Translate(soapEx);
        PSVCore.TraceUtil.LogError(soapEx);
        logsXml = null;
        faultType = fault.FaultType;
        ex = soapEx;
      }
      catch (Exception exception)
      {
        PSVCore.TraceUtil.LogError(exception);
        logsXml = null;
        // Any other exception is reported as UnknownException, which the caller treats as an
        // uncertain password status.
        faultType = OutputManagementFault.OutputManageFaultType.UnknownException;
        ex = exception;
      }

      return faultType;
    }
  }
}
