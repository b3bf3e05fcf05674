/*
 * Turns IP filtering on or off on a device by posting form fields to /config.cgi over plain HTTP
 * with no credentials. Each call returns the device's reply text, or the text of the page named in
 * a Location header.
 */
namespace OBTAVEL.Common.Web
{
    public class B6500Web
    {
        public static string EnableIpFiltering(string deviceAddress, string allowFromIpAddress, string allowToIpAddress)
        {
        	// Only slot 0 carries a range, with its two ENABLE flags; slots 1 to 9 and the start
        	// of slot 10 are sent empty. The addresses are joined in without URL encoding.
        	string postData = "IPFiltEnable=Enable&IPFiltStart0=" + allowFromIpAddress + "&IPFiltEnd0=" + allowToIpAddress + "&IPFiltPF0=ENABLE&IPFiltCF0=ENABLE&IPFiltStart1=&IPFiltEnd1=&IPFiltStart2=&IPFiltEnd2=&IPFiltStart3=&IPFiltEnd3=&IPFiltStart4=&IPFiltEnd4=&IPFiltStart5=&IPFiltEnd5=&IPFiltStart6=&IPFiltEnd6=&IPFiltStart7=&IPFiltEnd7=&IPFiltStart8=&IPFiltEnd8=&IPFiltStart9=&IPFiltEnd9=&IPFiltStart10=&GOTOPAGE=ipfilt.htm";
            return Post(deviceAddress, postData);
        }
        
        public static string DisableIpFiltering(string deviceAddress)
        {
        	// Same field layout as EnableIpFiltering, with every range slot empty.
        	string postData = "IPFiltEnable=Disable&IPFiltStart0=&IPFiltEnd0=&IPFiltStart1=&IPFiltEnd1=&IPFiltStart2=&IPFiltEnd2=&IPFiltStart3=&IPFiltEnd3=&IPFiltStart4=&IPFiltEnd4=&IPFiltStart5=&IPFiltEnd5=&IPFiltStart6=&IPFiltEnd6=&IPFiltStart7=&IPFiltEnd7=&IPFiltStart8=&IPFiltEnd8=&IPFiltStart9=&IPFiltEnd9=&IPFiltStart10=&GOTOPAGE=ipfilt.htm";
            return Post(deviceAddress, postData);;
        }
        
        private static string Post(string address, string postdata)
        {
        	// A null password makes OkiWeb.Post add no Authorization header.
        	return OkiWeb.Post(address, "/config.cgi", postdata, null);
        }
    }
}
