using PSVCore;

namespace OBTAVEL.Web
{
    /// <summary>
    /// Distributed sites: adds a remote site that authenticates for the first time (DPSV).
    /// </summary>
    public class Distrib
    {
        /// <summary>
        /// Adds a RemoteSite row with the details the site sent: its address, port and virtual
        /// folder, the account to call it back with, whether it is behind a firewall
        /// ("True"/"False"), its status and role, public key, protocol and version, and the user
        /// that authenticated it.
        /// </summary>
        public void InsertSite(string name, string description, string address, string port, string virDir,
            string username, string password, string firewall, int status, int role, OBTAVEL.Common.PSVDB pdb,
            string publicKey, string protocol, string version, int u_id)
        {
            int portNumber;
            int.TryParse(port, out portNumber);
            bool behindFirewall;
            bool.TryParse(firewall, out behindFirewall);
            int rs_id = OBTAVEL.Common.Engine.GetNextID(pdb, "RemoteSite", "RS_ID");
            pdb.db.DotSql.Insert.Tbl("RemoteSite")
                .LP.Fld("RS_ID").CM.Fld("Name").CM.Fld("Description").CM.Fld("URL_Server").CM.Fld("URL_PortNumber")
                .CM.Fld("URL_VirDir").CM.Fld("RUsername").CM.Fld("RPassword").CM.Fld("Firewall").CM.Fld("Status")
                .CM.Fld("Role").CM.Fld("PublicKey").CM.Fld("Protocol").CM.Fld("Version").CM.Fld("U_ID").RP
                .Values.LP.Val(rs_id).CM.Val(name).CM.Val(description).CM.Val(address).CM.Val(portNumber)
                .CM.Val(virDir).CM.Val(username).CM.Val(password).CM.Val(behindFirewall).CM.Val(status)
                .CM.Val(role).CM.Val(publicKey).CM.Val(protocol).CM.Val(version).CM.Val(u_id).RP
                .Exec();
        }
    }
}
