using System;
using System.IO;
using System.Linq;
using System.Threading;

namespace FenveRen
{
    /// <summary>
    /// Sends the http POSTs that SerializedPosts queued as files. Install starts two of these, one
    /// for Admin\POST_queue\ and one for Admin\POST_queue\LowerPriority\. Each thread waits on its
    /// event, then sends its folder oldest file first and moves each sent file to
    /// Admin\POST_queue\Sent\. What could not be sent stays and is tried again after the interval.
    /// </summary>
    public class ThreadSendPOSTs
    {
        private Thread m_thread;
        private string m_queueDirectory;
        private int m_intervalMs;
        private string m_threadID;
        private ManualResetEvent m_waitEvent;
        // Set by FinishPosting; it also cuts the wait between two passes short.
        private ManualResetEvent m_finishEvent = new ManualResetEvent(false);
        private volatile bool m_bIsDone = false;

        public void Initialize(string queueDirectory, int intervalMs, string threadID, ref ManualResetEvent waitEvent)
        {
            m_queueDirectory = queueDirectory;
            m_intervalMs = intervalMs;
            m_threadID = threadID;
            m_waitEvent = waitEvent;

            m_thread = new Thread(new ThreadStart(DoWork));
            m_thread.Priority = ThreadPriority.BelowNormal;
            m_thread.Start();
        }

        /// <summary>
        /// Asks the thread to send what is queued once more, at once, and then to stop. The
        /// shutdown screen polls IsDone until that pass is over.
        /// </summary>
        public void FinishPosting()
        {
            Global.PostLog("ThreadSendPOSTs - FinishPosting - Sending what is left in the queue before exiting.", false, m_threadID);
            m_finishEvent.Set();
            // A thread still waiting for the start goes on to its last pass.
            if (m_waitEvent != null)
            {
                m_waitEvent.Set();
            }
        }

        public bool IsDone()
        {
            return m_bIsDone || m_thread == null || !m_thread.IsAlive;
        }

        public void Abort()
        {
            if (m_thread != null && m_thread.IsAlive)
            {
                try
                {
                    m_thread.Abort();
                }
                catch (Exception)
                {
                }
            }
        }

        private void DoWork()
        {
            try
            {
                Global.PostLog("ThreadSendPOSTs - waiting for the App.xaml.cs thread to finish initialization...", false, m_threadID);
                m_waitEvent.WaitOne();
                Global.PostLog("ThreadSendPOSTs - done waiting!", false, m_threadID);

                while (!m_bIsDone)
                {
                    // Read before the pass, so a FinishPosting that comes during it still gets a
                    // whole pass afterwards.
                    bool bLastPass = m_finishEvent.WaitOne(0);

                    SendQueuedPOSTs();

                    if (bLastPass)
                    {
                        m_bIsDone = true;
                    }
                    else
                    {
                        m_finishEvent.WaitOne(m_intervalMs);
                    }
                }
                Global.PostLog("ThreadSendPOSTs - DoWork - Done posting. Exiting Thread.", false, m_threadID);
            }
            catch (ThreadAbortException)
            {
                Global.PostLog("ThreadSendPOSTs - DoWork - Thread was aborted exception caught.", false, m_threadID);
            }
        }

        private void SendQueuedPOSTs()
        {
            string[] files;
            try
            {
                // Oldest first, so that for example a contact is added before it is deleted. The
                // file names do not sort by time, their stamp puts the day before the month.
                files = Directory.GetFiles(m_queueDirectory, "*.xml").OrderBy(f => File.GetCreationTimeUtc(f)).ToArray();
            }
            catch (Exception e)
            {
                Global.PostLog("ThreadSendPOSTs - SendQueuedPOSTs - Error while reading " + m_queueDirectory + ". Error = " + e.Message, true, m_threadID);
                return;
            }

            foreach (string file in files)
            {
                SerializedPosts post = new SerializedPosts();
                post.Load(file, m_threadID);

                // The server already has newer bookmarks than this upload, so it is not sent.
                if (!post.IsMostRecentUpdate(m_threadID))
                {
                    MoveToSent(file);
                    continue;
                }

                string result;
                try
                {
                    result = post.Post();
                }
                catch (Exception e)
                {
                    result = "Error. " + e.Message;
                }

                if (result.StartsWith("Error."))
                {
                    // The later files wait as well, so that they still reach the server in order.
                    Global.PostLog("ThreadSendPOSTs - SendQueuedPOSTs - Could not send " + file + " to " + post.URL + ". " + result + " Trying again in " + m_intervalMs + " ms.", true, m_threadID);
                    return;
                }

                Global.PostLog("ThreadSendPOSTs - SendQueuedPOSTs - Sent " + file + " to " + post.URL + ". Response = " + result, false, m_threadID);
                MoveToSent(file);
            }
        }

        private void MoveToSent(string file)
        {
            string sentFile = Global.CurrentProgramPath + ProgramSettings.POST_QUEUE_SENT_DIRECTORY + Path.GetFileName(file);
            try
            {
                if (File.Exists(sentFile))
                {
                    File.Delete(sentFile);
                }
                File.Move(file, sentFile);
            }
            catch (Exception e)
            {
                Global.PostLog("ThreadSendPOSTs - MoveToSent - Error while moving " + file + " to " + sentFile + ". Error = " + e.Message, true, m_threadID);
            }
        }
    }
}
