/*
 * Fills in the edition hooks of EditionOption for this application. The constructor turns database
 * tracing on or off from config, GetPsvDatabase returns what PSVDB.New produces, and
 * ApplicationPath gives the configured target directory. The group manager, encryption, flat-rate
 * report and mail config members throw NotSupportedException, so callers must not reach them.
 */
using System;
using System.Collections.Generic;
using PSVCore;

namespace OBTAVEL.Common
{
    public class PSVEditionOption : EditionOption
    {
        //We need to overisde these methods to make it run
        public PSVEditionOption()
        {
            PsvDatabaseTrace.Enabled = PsvConfig.IsDbTraceEnabled;
        }    

        public override string GroupManagerLabel
        {
            get { throw new NotSupportedException(); }
        }

        public override PsvDatabase GetPsvDatabase()
        {
            return PSVDB.New();
        }

        public override List<int> GetGroupManagerIDs(int? iPrinterID, string strPrinterSerialNo, int? iUserID)
        {
            throw new NotSupportedException();
        }

        public override bool IsEncryptionEnabled()
        {
            throw new NotSupportedException();
        }
        public override void ProcessFlatrateReport()
        {
            throw new NotSupportedException();
        }
        public override string GetConfigValue(PsvDatabase pdb, MailConfig eMailConfig)
        {
            throw new NotSupportedException();
        }
        public override string ApplicationPath
        {
            get { return PsvConfig.TargetDirectory; }
        }
    }
}         
