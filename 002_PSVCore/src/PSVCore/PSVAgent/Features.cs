/*
 * Defines short feature codes and checks whether the local agent configuration lists a given code.
 */
using System;
using System.Xml.Serialization;

namespace PSVCore.PSVAgent
{
    public static class Features 
    {
        public const string PSV_SERVER_COMM = "SRV";
        public const string LOCAL_XML_LOGSTORAGE = "XML";
        public const string SECURE_PRINTING = "PP";
        public const string PSV_SERVER_COMM_NoJA = "NoJA";
        public const string JOB_LOGS = "JL";
        public const string SEND_DATA = "SD";
        public const string STATUS = "STS";

        public static bool IsFeatureSupported(string strFeatureName)
        {
            // The answer comes from ContainsInv on PSVAgentConfig.Local.Features, so pass one of
            // the constants above.
            return PSVAgentConfig.Local.Features.ContainsInv(strFeatureName);      
        }
    }
}
