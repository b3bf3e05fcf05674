/*
 * Routes output text either to the caller's write and flush delegates or, when they are not both
 * given, to an OutputBuilder exposed as objScheduleOutput so the text can be read back later.
 */
namespace OBTAVEL.Common
{
    using PSVCore;
    public class SNMPOutput
    {
        public PSVCore.Web.OutputBuilder objScheduleOutput;

        public ASNMP.ResponseWriteDelegate wf;
        public ASNMP.ResponseFlushDelegate f;

        public SNMPOutput(ASNMP.ResponseWriteDelegate wf, ASNMP.ResponseFlushDelegate f)
        {
            // If only one delegate is supplied, both are ignored and buffering is used instead.
            if (wf != null && f != null) {
                this.wf += wf;
                this.f += f;
            } else {
                this.objScheduleOutput = new PSVCore.Web.OutputBuilder();
                this.wf += new ASNMP.ResponseWriteDelegate(objScheduleOutput.wf);
                this.f += new ASNMP.ResponseFlushDelegate(objScheduleOutput.f);
            }
        }

        public string StringName(DDK eKey)
        {
            return PsvConfig.StringName(eKey);
        }

        public string StringName(int iKey)
        {
            return PsvConfig.StringName(iKey);
        }

        public void w(string s)
        {
            this.wf(s);
        }
    }
}
