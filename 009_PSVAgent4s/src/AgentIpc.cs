using System;
using System.Linq;

using PSVCore;
using PSVCore.Printing;
using PSVCore.Remoting;

namespace PSVAgent4s
{
    /// <summary>
    /// The agent's answers on IPC port PSVAgent4s to the web pages (OBTAVEL.Web.AgentIPC):
    /// ReadCardID, the card id last read at a card reader of SpConfig.xml (digits only; none when
    /// no card was read since the last call), and UpdateDirUsers, the named users fetched from the
    /// server and saved in the agent's database. Any other action, or a failure, answers a status
    /// other than OK.
    /// </summary>
    public static class AgentIpc
    {
        public static void MessageReceived(object sender, IpcMessageReceivedEventArgs e)
        {
            try
            {
                switch (e.Action)
                {
                    case "ReadCardID":
                        e.Response = new IpcMessageResponse("OK", LastCardId());
                        break;
                    case "UpdateDirUsers":
                        foreach (string username in e.Message)
                            UpdateDirUser(username);
                        e.Response = IpcMessageResponse.Default;
                        break;
                    default:
                        e.Response = new IpcMessageResponse("Unknown action " + e.Action, null);
                        break;
                }
            }
            catch (Exception ex)
            {
                TraceUtil.LogError(ex);
                e.Response = new IpcMessageResponse("Error: " + ex.Message, null);
            }
        }

        static string[] LastCardId()
        {
            SpAuthLog last = null;
            foreach (string address in SpConfigXml.EnumElementAttr("CardReader", "address"))
            {
                SpAuthLog log = SpAuthLog.GetLatest(address, true);
                if (log != null && (last == null || log.dt > last.dt))
                    last = log;
            }
            string cardId = last == null ? "" : new string(last.authId.Where(char.IsDigit).ToArray());
            return cardId.Length > 0 ? new string[] { cardId } : new string[0];
        }

        static void UpdateDirUser(string username)
        {
            using (PsvDatabase pdb = EditionOption.NewPsvDatabase())
            {
                foreach (DirUserInfo dui in DirUserInfo.Http.GetFromServer(username, null))
                {
                    // the server sends no creation time, which the table needs
                    DirUserInfo old = DirUserInfo.Db.Select(pdb, "UserName", dui.UserName);
                    dui.Created = old != null ? old.Created : DateTime.Now;
                    DirUserInfo.Db.Save(pdb, dui);
                    TraceUtil.LogMessage("DirUserInfo saved: " + dui.UserName);
                }
            }
        }
    }
}
