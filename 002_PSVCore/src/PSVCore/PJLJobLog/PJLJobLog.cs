namespace PSVCore.PJLJobLog
{
	//
	// Summary:
	//     Encapsulates a method that writes and reads PJL for PJL Job Log
	public delegate string WriteReadPJLDelegate(string strPJL, string strLastPJL);
}
