/*
 * Wraps inter-process calls to the local agent service: it checks whether the configured feature
 * string contains "PP", and it sends an action with string arguments over IPC, turning a missing
 * or non-OK reply into an ApplicationException.
 */
using System;


using System.Security.Principal;



using PSVCore.Remoting;

using PSVCore.PSVAgent;



namespace OBTAVEL.Web

{
    public class AgentIPC

    {

        public static bool IsPsvAgentSpInstalled()

        {

            string edition = PSVAgentConfig.Local.Features;

            if (string.IsNullOrEmpty(edition))

            {

                return false;

            }



            return edition.IndexOf("PP") >= 0;

        }



        public static string[] CallAgentIpc(string action, string[] message)

        {

            IpcMessageResponse resp = null;

            try

            {

                // A send failure is only logged, which leaves resp null so the check below reports
                // the service as not responding; each call waits up to 60 seconds.
                resp = IpcSender.SendMessage("PSVAgent4s", action, message, null, TimeSpan.FromSeconds(60.0));

            }

            catch (Exception ex)

            {

                PSVCore.TraceUtil.LogError(ex);

            }

            if (resp == null)

            {

                throw new ApplicationException("Agent Service is not responding");

            }



            if (resp.Status != "OK")

            {

                throw new ApplicationException("Agent Service: " + resp.Status);

            }



            return resp.Message;

        }

    }

}
