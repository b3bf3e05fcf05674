using System.Web.Security;
using System.Web.Configuration;

namespace OBTAVEL.Common
{
    /// <summary>
    /// This class is used to host member accounts that can be used to log in to the
    /// DSDirAdmin OBTAVEL Administration Portal.
    /// </summary>
    public class DirUserAccountInfo
    {
	private string _DirUserAccountId;
	private bool _IsLoggingOut;

	/// <summary>
	/// Gets or sets the DirUserAccountId
	/// </summary>
	public string DirUserAccountId
	{
	    get { return _DirUserAccountId; }
	    set { _DirUserAccountId = value; }
	}

	/// <summary>
	/// Gets or sets the IsLoggingOut property.
	/// </summary>
	public bool IsLoggingOut
	{
	    get { return _IsLoggingOut; }
	    set { _IsLoggingOut = value; }
	}

	/// <summary>
	/// Determines whether the defined member is logged in or not.
	/// </summary>
	public bool IsLoggedIn()
	{
	    // Any non-null account id counts as logged in, including an empty string. IsLoggingOut is
	    // not taken into account.
	    return (null != DirUserAccountId);
	}
    }
}
