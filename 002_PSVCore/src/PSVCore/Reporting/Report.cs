/*
 * Base for reports that pull data in batches through an event and write output directly to the
 * current HTTP response. Begin records the start time, optionally writes a header, then repeatedly
 * calls RequestData and passes each returned DataSet to the subclass's RenderData, flushing after
 * each batch until RequestData returns null. End records the finish time and optionally writes the
 * footer, which prints that time, so End is meant to follow Begin.
 */
using System;
using System.Data;
using System.Web;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace PSVCore.Reporting
{

    // This abstract class represents a report produced by PSV.  Each report can be rendered in any
    // of the formats it supports.
    public abstract class Report
    {
        private DateTime _ReportStart;
        private DateTime _ReportFinish;
        private UniqueValueList<ReportFormat> _SupportedFormats;
        private DataSet _DataRequest;

        #region Abstract members

        // Defines the report formats supported by this report instance. 
        protected abstract UniqueValueList<ReportFormat> GetSupportedFormats();

        protected abstract void RenderData(DataSet data, ReportFormat format);

        #endregion

        #region Report Status Properties

        protected DateTime ReportStart
        {
            get { return _ReportStart; }
        }

        protected DateTime ReportFinish
        {
            get { return _ReportFinish; }
        }

        protected HttpResponse Response
        {
            get { return HttpContext.Current.Response; }
        }

        #endregion
        #region Public Properties

        /// <summary>
        /// Computed on first access and cached; throws if the subclass returns null or an empty
        /// list, and after a valid first call the subclass is not asked again.
        /// </summary>
        public ReadOnlyCollection<ReportFormat> SupportedFormats
        {
            get
            {
                if (_SupportedFormats == null)
                {
                    _SupportedFormats = GetSupportedFormats();
                    if (_SupportedFormats == null || _SupportedFormats.Count == 0)
                        throw new InvalidOperationException("The report must support at least one report format.");
                }
                return _SupportedFormats.AsReadOnly();
            }
        }

        public bool ShowHeader { get; set; }
        public bool ShowFooter { get; set; }
        #endregion


        #region Protected Properties

        /// <summary>
        /// When set, a handler's returned DataSet must have the same XML schema as the request
        /// template, or RequestData throws.
        /// </summary>
        protected bool ValidateDataRequests { get; set; }

        #endregion

        #region Protected Methods

        protected virtual UniqueValueList<string> GetRequiredParameters()
        {
            return null;
        }

        protected virtual UniqueValueList<string> GetOptionalParameters()
        {
            return null;
        }

        #endregion

        public void Begin(ReportFormat format)
        {
            _ReportStart = DateTime.Now;

            if (ShowHeader)
                CreateHeader();

            DataSet ds = RequestData();
            // The loop ends only when RequestData returns null, so a DataRequested handler has to
            // set Data to null, or never be attached, for the report to finish.
            while (ds != null)
            {
                RenderData(ds, format);
                Response.Flush();

                ds = RequestData();
            }
        }

        public void End()
        {
            _ReportFinish = DateTime.Now;

            if (ShowFooter)
                CreateFooter();
        }

        /// <summary>
        /// Lets OnDataRequesting set up the request template, then raises DataRequested with a copy
        /// of it, so handlers fill their own copy and do not change the template itself. Returns
        /// the handler's data, or null when nobody subscribed or no template exists.
        /// </summary>
        protected DataSet RequestData()
        {
            OnDataRequesting(_DataRequest);

            if (DataRequested != null && _DataRequest != null)
            {
                DataRequestedEventArgs args = new DataRequestedEventArgs(_DataRequest.Copy());
                DataRequested(this, args);
                if (ValidateDataRequests && _DataRequest != null && args.Data != null)
                {
                    // Schemas are compared as XML strings, so any added, removed or retyped table
                    // or column fails the check.
                    if (_DataRequest.GetXmlSchema() != args.Data.GetXmlSchema())
                        throw new ArgumentException("The schema of the data request cannot be altered.");
                }
                return args.Data;
            }
            else
            {
                return null;
            }
        }

        public event EventHandler<DataRequestedEventArgs> DataRequested;

        /// <summary>
        /// RequestData passes the current template, so the first call receives null and later calls
        /// receive the template stored earlier; this base version only stores what it is given.
        /// </summary>
        protected virtual void OnDataRequesting(DataSet data)
        {
            _DataRequest = data;
        }

        public virtual void CreateHeader()
        {
        }

        public virtual void CreateFooter()
        {
            Response.Write("<br /><hr />");
            // Prints ReportFinish, which End sets just before calling this.
            Response.Write("PrintSuperVision, " + ReportFinish.ToString());
        }

    }

    /// <summary>
    /// Carries the request copy to handlers, which fill or replace Data; leaving it null ends the
    /// Begin loop.
    /// </summary>
    public class DataRequestedEventArgs : EventArgs
    {
        public DataRequestedEventArgs(DataSet data)
        {
            Data = data;
        }
        public DataSet Data { get; set; }
    }

}
