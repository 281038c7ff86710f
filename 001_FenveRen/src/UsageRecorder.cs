/*
 * Records timed usage activities per user, stores finished ones in an XML file and queues them as
 * HTTP POST files for upload. RecordActivityStart puts a pending element in an in-memory
 * dictionary under a composite key, and RecordActivityFinish moves it into the element list. An
 * "Incrementor" minor label turns repeated starts into a counter. Load and Save read and write the
 * element list with XmlSerializer and retry on errors. Post writes one queued request per finished
 * element, then clears the list and saves, so elements already queued are not sent again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Serialization;

namespace FenveRen
{
    [Serializable]
    public class UsageRecorder
    {
        public enum USAGE_HEADER_LABELS { EMAIL, GAMES, PHOTOS, INTERNET, GENERAL };


        /// <summary>
        /// Kept out of the XML because XmlSerializer writes only public read/write members and
        /// UnfinishedElements is internal. NonSerialized affects only field-based serializers, so
        /// pending activities exist only in memory.
        /// </summary>
        [NonSerialized]
        private Dictionary<string, UsageElement> m_unfinishedElements;
        /// <summary>
        /// Finished elements, written by Save, restored by Load and emptied by Post.
        /// </summary>
        private List<UsageElement> m_currentElements;
        private string m_filename;

        /// <summary>
        /// XmlSerializer also calls this constructor while deserializing, so a loaded instance
        /// starts with empty collections and the default file name before XML values are assigned.
        /// </summary>
        public UsageRecorder()
        {
            if (CurrentElements == null)
            {
                CurrentElements = new List<UsageElement>();
            }
            if (UnfinishedElements == null)
            {
                UnfinishedElements = new Dictionary<string, UsageElement>();
            }
            // A relative path, resolved against the process's current directory.
            Filename = "Admin" + "\\" + "Usage" + "\\" + "usageToPOST.xml";
        }


        public void Load()
        {
            XmlSerializer serializer = new XmlSerializer(typeof(UsageRecorder));
            FileStream fs;
            UsageRecorder loadedConfiguration;
            int attempt;
            bool retry = false;
            // If the file is missing, the current state is left unchanged.
            if (File.Exists(Filename))
            {
                attempt = 0;
                retry = true;
                loadedConfiguration = null;
                // Any read or parse error is retried, up to ten attempts 150 ms apart. If all ten
                // fail, loadedConfiguration stays null and the in-memory list is kept.
                do
                {
                    try
                    {
                        using (fs = new FileStream(Filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            loadedConfiguration = (UsageRecorder)serializer.Deserialize(fs);
                        }
                        Global.Log("UsageRecorder - Load - Successfuly loaded file: " + Filename, false, ProgramSettings.LogLevels.TRACE);
                        retry = false;
                    }
                    catch (Exception ex)
                    {
                        Global.Log("UsageRecorder - Load - Error loading user file: " + Filename + ". Error = " + ex.Message, true);
                        attempt++;
                        Global.Log("UsageRecorder - Load - Attempt # " + attempt, true);
                        Thread.Sleep(150);
                    }
                }
                while ((retry == true) && (attempt < 10));
                if (loadedConfiguration != null)
                {
                    // Only the element list is taken: it replaces the in-memory list rather than
                    // merging with it, and the Filename stored in the file is ignored.
                    this.CurrentElements = loadedConfiguration.CurrentElements;
                }
            }
        }

        public void Save()
        {
            string myFilename = this.Filename;
            bool tryCatchSave = false;
            int savingErrors = 3;
            FileStream fs = null;
            TextWriter tw = null;
            // 1 - We first save to a temporary filename and check if we have no exceptions
            string tempFilename = this.Filename + "1";
            // A failed delete is only logged, because FileMode.Create below overwrites the file
            // anyway.
            try
            {
                if (File.Exists(tempFilename))
                {
                    File.Delete(tempFilename);
                }
            }
            catch (Exception ex)
            {
                Global.Log("Usage - Save - Error while trying to delete the temporary settings file " + tempFilename + ". Error = " + ex.Message, true);
            }
            // Up to three attempts 500 ms apart: savingErrors goes 3→2 (retry), 2→1 (retry), 1→0
            // (give up). Giving up breaks out before the copy, so the target file keeps its
            // previous contents.
            do
            {
                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(UsageRecorder));
                    fs = new FileStream(tempFilename, FileMode.Create, FileAccess.Write, FileShare.Read);
                    tw = new StreamWriter(fs);
                    serializer.Serialize(tw, this);
                    // The writer is closed before the copy so the serialized data is flushed, and
                    // the temporary file is no longer held open.
                    tw.Close();
                    // 3 - If things went alright, overwrite the current file with the new information
                    File.Copy(tempFilename, myFilename, true);
                    tryCatchSave = false;
                }
                catch (Exception ex)
                {
                    savingErrors--;
                    if (savingErrors == 0)
                    {
                        Global.Log("Usage - Save - giving up...", true);
                        if (tw != null)
                        {
                            tw.Close();
                        }
                        if (fs != null)
                        {
                            fs.Close();
                        }
                        tw = null;
                        fs = null;
                        break;
                    }
                    else
                    {
                        Global.Log("Usage - Save - error while trying to save the Usage file " + myFilename + ". Error = " + ex.Message, true);
                        Thread.Sleep(500);
                        tryCatchSave = true;
                    }
                }
                finally
                {
                    // Runs after each attempt. Nulling the references stops a later attempt's
                    // catch block from closing streams that belong to an earlier one.
                    if (tw != null)
                    {
                        tw.Close();
                    }
                    if (fs != null)
                    {
                        fs.Close();
                    }
                    tw = null;
                    fs = null;
                }
            }
            while (tryCatchSave == true);
            try
            {
                // The temporary file is removed whether the save succeeded or gave up.
                if (File.Exists(tempFilename))
                {
                    File.Delete(tempFilename);
                }
            }
            catch (Exception ex)
            {
                Global.Log("Usage - Save - Error while trying to delete the temporary Usage file. Error = " + ex.Message, true);
            }
        }

        
        // Queue the usage info for upload (POST) to the server!
        public void Post()
        {
            // Each finished element becomes its own queued post file. The hash covers userID,
            // title text, majorLabel and a fixed literal, but not minorLabel or the times.
            bool needToSave = false;
            foreach (UsageElement element in CurrentElements)
            {
                needToSave = true;
                SerializedPosts serializedPost = new SerializedPosts(Global.CurrentUserData.EmailAddress);
                string code = Tools.CalculateHash(element.UserID + EnumHeaderLabelToString(element.Title) + element.MajorLabel + "SALT_PLACEHOLDER");
                serializedPost.URL = ProgramSettings.HTTP_POST_USAGE_STATISTICS_URL;
                serializedPost.PostType = HttpPostSubmitter.PostTypeEnum.Post;
                serializedPost.PostItems.Add("userID", element.UserID);
                serializedPost.PostItems.Add("titleLabel", EnumHeaderLabelToString(element.Title));
                serializedPost.PostItems.Add("majorLabel", element.MajorLabel);
                serializedPost.PostItems.Add("minorLabel", element.MinorLabel);
                serializedPost.PostItems.Add("startTime", Tools.ConvertDateTimeIntoString(element.StartTime));
                serializedPost.PostItems.Add("endTime", Tools.ConvertDateTimeIntoString(element.EndTime));
                serializedPost.PostItems.Add("code", code);
                // A relative directory, resolved like Filename against the current directory.
                serializedPost.Directory = "Admin\\POST_queue\\LowerPriority\\";
                serializedPost.Save();
            }
            // False when the list is empty, so an empty Post neither clears nor rewrites the file.
            if (needToSave)
            {
                // Vital - do a clear AFTER we are done posting all the elements.
                // If you don't, you will just post the first element user::title::label1::label2=5 times (or whatever the # of elements is)
                CurrentElements.Clear();
                // Rewriting the file drops the posted elements, so a later Load cannot queue them
                // a second time.
                Save();
            }
        }

        /// <summary>
        /// The element finishes immediately and enters CurrentElements. For "Incrementor" with an
        /// existing pending counter, the counter is raised and then finished, e.g. a pending "2"
        /// moves as "3".
        /// </summary>
        public void RecordEntireActivity(string userID, USAGE_HEADER_LABELS title, string majorLabel, string minorLabel)
        {
            RecordActivityStart(userID, title, majorLabel, minorLabel);
            RecordActivityFinish(userID, title, majorLabel, minorLabel);
        }
        public void RecordActivityStart(string userID, USAGE_HEADER_LABELS title, string majorLabel, string minorLabel)
        {
            string dictionaryKey = this.GenerateUsageDictionaryKey(userID, title, majorLabel, minorLabel);
            // MUST START FROM 0
            if (minorLabel == "Incrementor")
            {
                if (this.UnfinishedElements.ContainsKey(dictionaryKey))
                {
                    UsageElement pendingElement = this.UnfinishedElements[dictionaryKey];
                    // The counter is kept as text in MinorLabel and parsed as Int16, so a stored
                    // count beyond 32767 makes the conversion throw. The first start stores "0"
                    // and the second makes it "1".
                    int count = Convert.ToInt16(pendingElement.MinorLabel);
                    count++;
                    pendingElement.MinorLabel = "" + count;
                    this.UnfinishedElements[dictionaryKey] = pendingElement;
                }
                else
                {
                    UsageElement element = new UsageElement();
                    element.Start(userID, title, majorLabel, "" + 0);
                    this.UnfinishedElements[dictionaryKey] = element;
                }
            }
            else
            {
                // Replaces any pending element already held under the same key, discarding its
                // earlier start.
                UsageElement element = new UsageElement();
                element.Start(userID, title, majorLabel, minorLabel);
                this.UnfinishedElements[dictionaryKey] = element;
            }
        }
        public void RecordActivityFinish(string userID, USAGE_HEADER_LABELS title, string majorLabel, string minorLabel)
        {
            string dictionaryKey = this.GenerateUsageDictionaryKey(userID, title, majorLabel, minorLabel);
            // The key is built from the caller's minorLabel, so incrementor entries are finished
            // by passing "Incrementor", even though their MinorLabel now holds the count.
            if (this.UnfinishedElements.ContainsKey(dictionaryKey))
            {
                UsageElement element = this.UnfinishedElements[dictionaryKey];
                element.Finish();
                this.UnfinishedElements.Remove(dictionaryKey);
                this.CurrentElements.Add(element);
            }
            else
            {
                Global.Log("Usage - RecordActivityFinish - Could not find an unfinished element entry for key = " + dictionaryKey, true);
            }
        }
        public string GenerateUsageDictionaryKey(string userID, USAGE_HEADER_LABELS title, string majorLabel, string minorLabel)
        {
            // E.g. ("u1", GAMES, "Chess", "Incrementor") gives "u1_Games_Chess_Incrementor".
            return userID + "_" + EnumHeaderLabelToString(title) + "_" + majorLabel + "_" + minorLabel;
        }
        public string EnumHeaderLabelToString(USAGE_HEADER_LABELS title)
        {
            switch (title)
            {
                case USAGE_HEADER_LABELS.EMAIL:
                    return "Email";
                case USAGE_HEADER_LABELS.GAMES:
                    return "Games";
                case USAGE_HEADER_LABELS.GENERAL:
                    return "General";
                case USAGE_HEADER_LABELS.INTERNET:
                    return "Internet";
                case USAGE_HEADER_LABELS.PHOTOS:
                    return "Photos";
                // Reached only for values outside the five named members, such as an integer cast
                // to the enum.
                default:
                    return "Error";
            }
        }



        /// <summary>
        /// Public get and set let XmlSerializer write this list in Save and fill it in Load.
        /// </summary>
        public List<UsageElement> CurrentElements
        {
            get { return m_currentElements; }
            set { m_currentElements = value; }
        }
        public string Filename
        {
            get { return m_filename; }
            set { m_filename = value; }
        }
        /// <summary>
        /// Internal, so XmlSerializer skips it and the pending dictionary never reaches the file.
        /// </summary>
        internal Dictionary<string, UsageElement> UnfinishedElements
        {
            get { return m_unfinishedElements; }
            set { m_unfinishedElements = value; }
        }
    }
}
