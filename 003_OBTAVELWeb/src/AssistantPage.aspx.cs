/*
 * Handles signed requests from an assistant client. Each request's posted body must match a
 * signature sent in the DigSig header; otherwise nothing is done. For "test", the response echoes
 * the body followed by OK. For "login", an encrypted header carrying username, password and
 * timestamp is checked against the User table. The XML reply gives the login result and the user's
 * group names, and is signed in the response DigSig header.
 */
namespace OBTAVEL.Web {
	using System;
	using System.Collections.Generic;
	using System.Xml;
	using System.Web;
	using System.Web.Security;
	using System.Web.UI;
	using System.Web.UI.HtmlControls;
	using System.Web.UI.WebControls;
	using System.Web.UI.WebControls.WebParts;
	using PSVCore;
	using PSVCore.Web;
	using OBTAVEL.Common;
	using OBTAVEL.Common.Reports;

	public class AssistantPage : PageBase4 {

		protected void Page_Load(object sender, EventArgs e) {
			TryCatch(delegate {
				String action = q("action");
				if (!TestDigSig(action)) {
					w("Invalid signature");
					return;
				} 
				if (action=="test") {
					RespondToTest();
				} else if (action=="login") {
					RespondToLogin();
				}
			});
		}

		/// <summary>
		/// Reads the whole posted body and compares DigSig1 of that body with the header value
		/// exactly. A missing or empty header fails before the body is read.
		/// </summary>
		bool TestDigSig(String action) {
			String qsDigSig = Request.Headers["DigSig"];
			if (String.IsNullOrEmpty(qsDigSig)) {
				return false;
			}
			String postedData = HTTPUtil.ReadPostedString(Request);
			if (action=="test") {
				// This echo is written before the OK from RespondToTest, so a test reply contains
				// both.
				w("Received: "+postedData);
			}
			String postedSig = DigitalSignature.DigSig1(postedData);
			return qsDigSig==postedSig;
		}

		void RespondToTest() {
			w("OK");
		}

		void RespondToLogin() {
			String authEnc = Request.Headers["AuthEnc"];
			var desu = new DesUtil();
			String s = desu.Dec_B64(authEnc);
			// The decrypted text must split on tabs into exactly three parts: username, password
			// and a timestamp. The timestamp only has to parse; its value is not compared with
			// anything.
			String[] a = s.Split('\t');
			DateTime dtReqested;
			int u_id = 0;
			bool loginOk = a.Length==3 && DateTime.TryParse(a[2], out dtReqested) && CheckPassword(a[0], a[1], out u_id);

			var xmlo = new XmlDocument();
			xmlo.LoadXml("<user/>");
			xmlo.DocumentElement.SetAttribute("login", loginOk? "OK":"Failed");
			if (loginOk) {
				List<String> userGroups = GetUserGroups(u_id);
				xmlo.DocumentElement.SetAttribute("groups", StringArrayExtension.Join(userGroups, ","));
			}
			String restxt = xmlo.OuterXml;
			String sig = DigitalSignature.DigSig1(restxt);
			// The signature is computed over the exact XML text written to the body, so the client
			// can check the reply the same way the request was checked.
			Response.Headers["DigSig"] = sig;
			w(restxt);
		}

		public bool CheckPassword(String username, String password, out int u_id) {
			u_id = 0;
			// Looks up the user by name, skipping rows whose Status is 1. When no row is returned,
			// the method fails with u_id left at 0.
			pdbx.DotSql.Select.Fld("Password").CM.Fld("U_ID").
				From.Tbl("User").Where.Fld("Username").EQ.Val(username).
				And.Fld("Status").NE.Int(1).
				GetReader();
			if (!pdbx.Read()) {
				return false;
			}
			String pwdEncoded = pdbx.ReadStrE("Password");
			u_id = pdbx.ReadInt("U_ID");
			// The supplied password is encoded with Engine.GetEncodedString and compared with the
			// stored encoded value.
			return Engine.GetEncodedString(password)==pwdEncoded;
		}

		List<String> GetUserGroups(int u_id) {
			var l = new List<String>();
			// Group names come from User rows linked through UserGroup.ParentU_ID, with the user
			// as UserGroup.U_ID.
			pdbx.DotSql.Select.Fld("User", "Name").
				From.Tbl("UserGroup").
				InnerJoin.Tbl("User").On.Fld("UserGroup","ParentU_ID").EQ.Fld("User","U_ID").
				Where.Fld("UserGroup","U_ID").EQ.Int(u_id).
				GetReader();
			while (pdbx.Read()) {
				l.Add( pdbx.ReadStrN("Name") );
			}
			return l;
		}
	}
}
