using System;
using PSVCore;
using OBTAVEL.Common;

namespace OBTAVEL.Web
{
    /// <summary>
    /// The remote sites' list (of the Distrib.aspx page): what the data service calls to add a
    /// site that registers itself.
    /// </summary>
    public class Distrib
    {
        /// <summary>
        /// Adds the site as a RemoteSite row under the next RS_ID. Firewall is the text "True" or
        /// "False" that a site sends about itself, the port its number.
        /// </summary>
        public void InsertSite(string name, string description, string address, string port, string virDir,
            string username, string password, string firewall, int status, int role, PSVDB pdb,
            string publicKey, string protocol, string version, int userID)
        {
            int iRS_ID = Engine.GetNextID(pdb, "RemoteSite", "RS_ID");
            int iPort;
            int.TryParse(port, out iPort);
            pdb.db.DotSql.Insert.Tbl("RemoteSite").LP.Fld("RS_ID").CM.Fld("Name").CM.Fld("Description")
                .CM.Fld("Status").CM.Fld("Firewall").CM.Fld("Role").CM.Fld("URL_Server").CM.Fld("URL_PortNumber")
                .CM.Fld("URL_VirDir").CM.Fld("RUsername").CM.Fld("RPassword").CM.Fld("U_ID").CM.Fld("PublicKey")
                .CM.Fld("Protocol").CM.Fld("Version").RP
                .Values.LP.Val(iRS_ID).CM.Val(name ?? "").CM.Val(description ?? "")
                .CM.Val(status).CM.Val(string.Equals(firewall, "True", StringComparison.OrdinalIgnoreCase)).CM.Val(role)
                .CM.Val(address ?? "").CM.Val(iPort).CM.Val(virDir ?? "").CM.Val(username ?? "").CM.Val(password ?? "")
                .CM.Val(userID).CM.Val(publicKey ?? "").CM.Val(protocol ?? "").CM.Val(version ?? "").RP.Exec();
        }
    }
}
