/*
 * Keeps named progress logs in a static dictionary and formats numbered, timed progress lines.
 * Tracking.Start registers a Track under a name, Get and GetWf look it up, and Stop replaces it
 * with null. TrackProgress writes a progress bar once through Hx.wf and then updates it with a
 * count, an optional total and the elapsed time.
 */
using System;
using System.Collections.Generic;

namespace PSVCore.Web
{
    public class Tracking
    {
        public class Track
        {
            public PsvCoreBase.wDelegate wf;
            public DateTime dtStart = DateTime.Now;
            public int count;
            public void w(string msg)
            {
                // The count is incremented before formatting, so the first message is numbered 1.
                count++;
                if (wf != null)
                    wf("<li>" + count + ". " + DateTimeUtil.ElapesedTime(dtStart) + " " + msg);
            }
        }
        /// <summary>
        /// The dictionary is created on first use and shared by all callers.
        /// </summary>
        private static SortedDictionary<string, Track> _d;
        private static SortedDictionary<string, Track> d
        {
            get
            {
                if (_d == null)
                    _d = new SortedDictionary<string, Track>();
                return _d;
            }
        }
        public static void Start(string name, PsvCoreBase.wDelegate wf)
        {
            d[name] = new Track { wf = wf };
        }
        public static void Stop(string name)
        {
            // The entry is set to null rather than removed, so Get returns null for both stopped
            // and unknown names; GetWf checks for both cases.
            d[name] = null;
        }
        public static Track Get(string name)
        {
            if (!d.ContainsKey(name))
                return null;
            else
                return d[name];
        }
        public static PsvCoreBase.wDelegate GetWf(string name)
        {
            if (!d.ContainsKey(name) || d[name] == null)
                return null;
            else
                return d[name].wf;
        }
    }

    public class TrackProgress
    {
        public DateTime dtStart = DateTime.Now;
        public int count;
        public int totalCount;
        public void Increment()
        {
            this.count++;
        }
        private string elapsedTime = "00:00:00";

        public TrackProgress(string title, int totalCount, int width)
        {
            this.totalCount = totalCount;
            Hx.wf(DhtmlProgressBar.InitProgressBar(title, width));
        }

        public void Update(string text, bool optimize)
        {
            string et = DateTimeUtil.ElapesedTime(dtStart);
            // With optimize set, calls within the same elapsed-time string are skipped, which
            // limits output to one update per change of that string.
            if (optimize && elapsedTime == et)
                return;
            // For a count of 5 and a total of 20, this gives "5 / 20 Time: " plus the elapsed time
            // and the text; a total of 0 drops the " / 20" part.
            string msg = count +
                (totalCount != 0 ? " / " + totalCount : "") +
                " Time: " + et + " " + text;
            Hx.wf(DhtmlProgressBar.UpdateProgressBar(count, msg));
            elapsedTime = et;
        }
    }
}
