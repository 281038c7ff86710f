/*
 * Holds one timed usage interval: a user, a header-label title, two free-text labels, and local
 * start and end times. Start fills every field and stamps the start time, and Finish later stamps
 * the end.
 */
using System;

namespace FenveRen
{
    /// <summary>
    /// Marks the class for serialization, so every private field is included when it is serialized.
    /// </summary>
    [Serializable()]
    public class UsageElement
    {
        private UsageRecorder.USAGE_HEADER_LABELS m_title;
        private string m_userID;
        private string m_majorLabel;
        private string m_minorLabel;
        private DateTime m_startTime;
        /// <summary>
        /// Keeps its default value, DateTime.MinValue, until Finish is called.
        /// </summary>
        private DateTime m_endTime;

        /// <summary>
        /// Overwrites any values from an earlier call, so reusing one element restarts its
        /// interval.
        /// </summary>
        public void Start(string userID, UsageRecorder.USAGE_HEADER_LABELS title, string majorLabel, string minorLabel)
        {
            Title = title;
            UserID = userID;
            MajorLabel = majorLabel;
            MinorLabel = minorLabel;
            StartTime = DateTime.Now;
        }

        /// <summary>
        /// Only sets the end time; calling it before Start leaves StartTime at DateTime.MinValue.
        /// </summary>
        public void Finish()
        {
            EndTime = DateTime.Now;
        }

        public string UserID
        {
            get
            {
                return m_userID;
            }
            set
            {
                m_userID = value;
            }
        }
        public UsageRecorder.USAGE_HEADER_LABELS Title
        {
            get
            {
                return m_title;
            }
            set
            {
                m_title = value;
            }
        }
        public string MajorLabel
        {
            get
            {
                return m_majorLabel;
            }
            set
            {
                m_majorLabel = value;
            }
        }
        public string MinorLabel
        {
            get
            {
                return m_minorLabel;
            }
            set
            {
                m_minorLabel = value;
            }
        }
        public DateTime StartTime
        {
            get
            {
                return m_startTime;
            }
            set
            {
                m_startTime = value;
            }
        }
        public DateTime EndTime
        {
            get
            {
                return m_endTime;
            }
            set
            {
                m_endTime = value;
            }
        }
    }
}
