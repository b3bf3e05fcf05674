using System;
using System.Collections;

namespace OBTAVEL.DataDict
{
	public class IpSubnet
	{
		public IpSubnet()
		{

		}

        /* Works only for 24bit masks */
        public static ArrayList getIPAddressFromSubnet(string sMask, string iAddress)
        {
            int i;
            uint YYY, uiAddress, uiMask, uiAddress2, uiTemp, uiIntValue, uiTemp2, uiTemp3; 
            string iStr; 
            ArrayList arrList = new ArrayList();

            // Convert the IP-Address string to uint-data type.
            uiAddress = IPStr2Int(iAddress);

            // Convert the Mask string to uint-data type.
            uiMask = IPStr2Int(sMask);

            // Knock off the host portion of the subnet. 
            // Notice this removes the user's host part from the ip address.
            uiAddress = uiAddress & uiMask;

            // Negate the mask to get host-mask
            uiTemp = ~ uiMask;

            if (uiTemp > 4064)
            {
                uiTemp = 4064;
            }

            // Loop through all the IP address in the given K-ip-subnet.
            // Limited 4064 ipaddress chosen for perfomance reasons

            i = 0;
            for (YYY = uiAddress; YYY <= (uiAddress + uiTemp); YYY++)
            {
                
                // Get the last 2 octal of the IP-Address
                uiTemp2 = (YYY >> 8) & 0xFF;
                uiTemp3 = YYY & 0xFF;

                // If the last segment of the IP-Address is 0 or 255, then
                // we need to skip this address. 0 or 255 is a boardcasting
                // internet address. This solve problem with local network
                // wich usually has mask 255.255.255.0
                if ((uiTemp3 == 0) || ( uiTemp3 == 255))
                    continue;
                // Also skips addresses whose third octet is 0 or 255, which matters only when the
                // range spans more than one /24 block.
                if ((uiTemp > 255) && ((uiTemp2 == 0) || ( uiTemp2 == 255)))
                    continue;

                // Convert the 32-bit address to the 4byte-dotted-decimal format.
                iStr = IPInt2Str(YYY);
                arrList.Add(iStr.ToString());
                i ++;
            }
            return arrList;
        }

        // Convert the 4-byte decimal notation to 32-bit (decimal) format 
        private static uint IPStr2Int (string iAddress)
        {
            string[] split;
            uint uiB1, uiB2, uiB3, uiB4, uiResult;
        
            // Seperate the IP-Address to octacl
            split = iAddress.Split('.');
        
            // Assign the octacl.
            uiB1 = uint.Parse(split[0]);
            uiB2 = uint.Parse(split[1]);
            uiB3 = uint.Parse(split[2]);
            uiB4 = uint.Parse(split[3]);

            // Combine the octacl into the 32-bit IPv4 hex notation.
            uiResult = uiB1;
            uiResult = (uiResult << 8) + uiB2;
            uiResult = (uiResult << 8) + uiB3;
            uiResult = (uiResult << 8) + uiB4;

            // Return from function.
            return (uiResult);
        }

        // Absolutely the opposite of previously function.
        private static string IPInt2Str  (uint iAddress)
        {
            string sB1, sB2, sB3, sB4, sResult;

            sB1 = System.Convert.ToString(iAddress>>24);
            sB2 = System.Convert.ToString ((iAddress & 0x00FF0000) >> 16);
            sB3 = System.Convert.ToString ((iAddress & 0x0000FF00) >> 8);
            sB4 = System.Convert.ToString ((iAddress & 0x000000FF));

            sResult = sB1 + "." + sB2 + "." + sB3 + "." + sB4;

            return (sResult);
        }
	}
}
