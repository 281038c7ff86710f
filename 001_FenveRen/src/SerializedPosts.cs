/*
 * Holds one queued HTTP request: its URL, its key/value items, the user's email, an update time
 * and a post type. Save writes it as XML into a queue folder, and Load reads one back into the
 * current instance. The usual order is to construct it with an email, which builds a unique file
 * name, fill it and Save it. Later, a parameterless instance calls Load, then IsMostRecentUpdate
 * to decide whether to send, then Post. Load copies every public property except Directory, so a
 * loaded instance keeps the default relative folder.
 */
using System;
using System.Xml.Serialization;
using System.IO;

namespace FenveRen
{
   /// <summary>
   /// SerializedPosts class is used to store the queued posts which we encounter when there is at least one http POST fails.  This allows us to
   /// be able to submit multiple individual posts as a group to the server instead of multiple times during the same session.
   /// </summary>
   [Serializable]
   public class SerializedPosts
   {
      private string m_userEmail;

      /// <summary>
      /// XmlSerializer works from public properties, so Directory still appears in the saved XML
      /// whatever this attribute says.
      /// </summary>
      [NonSerialized]
      private string m_directory;

      private string m_URL;
      /// <summary>
      /// Holds only a file name with no folder, and it is not a public property, so it never
      /// appears in the XML. Only the email constructor and Load set it.
      /// </summary>
      private string m_filename;

      private SerializableDictionary<string, string> m_values = new SerializableDictionary<string,string>();
      /// <summary>
      /// MinValue means no update time was set, and IsMostRecentUpdate then skips the server
      /// comparison.
      /// </summary>
      private DateTime m_timeOfUpdate = DateTime.MinValue;
      private HttpPostSubmitter.PostTypeEnum m_postType = HttpPostSubmitter.PostTypeEnum.Post;

      /// <summary>
      /// Used by XmlSerializer and for instances that Load will fill. Until then m_filename is
      /// null, so Save logs an error and writes nothing.
      /// </summary>
      public SerializedPosts()
      {
         Directory = @"Admin\POST_queue\";
      }
      //-------------------------------------------------------------------------
      public SerializedPosts(string userEmail)
      {
         UserEmail = userEmail;
         // "hh" is a 12-hour hour with no AM/PM marker, and the day comes before the month. The
         // counter from program settings is appended to keep names apart.
         m_filename = userEmail + "_" + DateTime.Now.ToString("yyyy-dd-MM_hh.mm.ss_") + Global.CurrentProgramSettings.IncrementorForUniqueFilenames + ".xml";
         // The email can contain characters that are not allowed in file names, so the whole name
         // is cleaned after it is built.
         m_filename = Email.RemoveInvalidFilenameCharacters(m_filename);

         Directory = @"Admin\POST_queue\";
      }
      //-------------------------------------------------------------------------
      public void Load(string filename, string threadID)
      {
         // A missing file leaves every property of this instance as it was.
         if (!File.Exists(filename))
         {
            Global.PostLog("SerializedPosts - Load - File " + filename + " does not exist! Ignoring.", true, threadID);
            return;
         }

         bool bSucceeded = false;
         int numRetries = 0;
         while (!bSucceeded && numRetries < 10)
         {
            try
            {
               // XmlSerializer cannot fill an existing object, so the file is read into a new
               // instance and its values are copied across.
               XmlSerializer ser = new XmlSerializer(typeof(SerializedPosts));
               SerializedPosts loaded;
               using (FileStream stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                  loaded = (SerializedPosts)ser.Deserialize(stream);
               URL = loaded.URL;
               PostItems = loaded.PostItems;
               // Only the name is kept, so a later Save writes into Directory, not back to the
               // path given here.
               m_filename = Path.GetFileName(filename);
               UserEmail = loaded.UserEmail;
               TimeOfUpdate = loaded.TimeOfUpdate;
               PostType = loaded.PostType;

               bSucceeded = true;
               Global.PostLog("SerializedPosts - Load - Successfully loaded " + filename, false, threadID);
            }
            catch (Exception ex)
            {
               numRetries++;

               bool bIgnoreErrorAndKeepRetrying = false;

               // Only the first "in use" failure retries straight away, without logging or
               // waiting. Every later failure logs and waits one second. The loop gives up after
               // ten failures.
               if (ex.Message.Contains("it is being used by another process") && numRetries == 1)
                  bIgnoreErrorAndKeepRetrying = true;

               if (!bIgnoreErrorAndKeepRetrying)
               {
                  Global.PostLog("SerializedPosts - Load - Error occured while trying to load " + filename + ". Error = " + ex.Message, true, threadID);
                  Global.PostLog("SerializedPosts - Load - Failure # " + numRetries + ". Waiting 1 second and trying again...", true, threadID);

                  // After ten failures the method returns without throwing and with the properties
                  // unchanged, so callers cannot tell that loading failed.
                  System.Threading.Thread.Sleep(1000);
               }
            }
         }
      }
      //-------------------------------------------------------------------------
      public void Save()
      {
         if (m_filename == null || m_filename == "")
         {
            Global.Log("SerializedPosts - Save - Invalid empty filename!", true);
            return;
         }

         Global.Log("SerializedPosts - Save - Saving " + m_filename, false);

         // Plain concatenation, so Directory must end with a separator. A relative folder is
         // resolved against the process's current directory.
         string fileName = Directory + m_filename;
         XmlSerializer serializer = new XmlSerializer(typeof(SerializedPosts));
         try
         {
            // FileMode.Create replaces any existing file of the same name.
            using (FileStream stream = File.Open(fileName, FileMode.Create, FileAccess.Write, FileShare.Read))
               serializer.Serialize(stream, this);
            Global.Log("SerializedPosts - Save - serialized the http POST " + m_filename, false, ProgramSettings.LogLevels.INFO);
         }
         catch (Exception ex)
         {
            // Errors are logged, not thrown, so the caller cannot tell that the save failed.
            Global.Log("SerializedPosts - Save - Error while trying to serialize " + m_filename + ". Error = " + ex.Message, true);
         }
      }
      //-------------------------------------------------------------------------
      public bool IsMostRecentUpdate(string threadID)
      {
         //--Only certain POST's that update the server with our files and we need to check them out to see if we are ok with overwriting them.
         if (URL == ProgramSettings.HTTP_UPDATE_USER_FILES_URL)
         {
            // Only posts to the user-files URL that include a bookmark file are compared with the
            // server's time.
            if (PostItems.ContainsKey("userBookmarkFile"))
            {
               DateTime lastUpdatedDateTime;
               // The lookup runs even when TimeOfUpdate is unset, but its result is used only when
               // the time is set and the lookup succeeded.
               bool bSucceeded = GetUserPosts.getUserBookmarksLastUpdated(UserEmail, out lastUpdatedDateTime);

               if (TimeOfUpdate != DateTime.MinValue)
               {
                  if (bSucceeded)
                  {
                     //--If succeeded, then ok to compare time of last update with time of user file
                     int value = TimeOfUpdate.CompareTo(lastUpdatedDateTime);

                     // Equal times count as current, so a queued post with exactly the server's
                     // time is still sent.
                     if (value >= 0)
                        return true;
                     else
                     {
                        Global.PostLog("SerializedPosts - IsMostRecentUpdate - The file " + m_filename + " is older than the server. Ignoring.", false, threadID);
                        return false;
                     }
                  }
               }
            }
         }

         // Every other case, including a failed server lookup, lets the post go ahead.
         return true;
      }
      //-------------------------------------------------------------------------
      public string Post()
      {
         HttpPostSubmitter submitter = new HttpPostSubmitter();

         submitter.Url = URL;
         submitter.Type = m_postType;
         foreach (string key in PostItems.Keys)
         {
            // Any value that names an existing file is uploaded as a file. A plain string that
            // happens to match a file path is therefore sent as a file too.
            string value = PostItems[key];

            //--If we have a valid file path, then proceed as such.
            if (File.Exists(value))
               submitter.AddFile(key, value);
            else
               submitter.AddValue(key, value);
         }

         // Returns whatever the submitter's Post returns.
         return submitter.Post();
      }
      //-------------------------------------------------------------------------
      public string URL
      {
         get { return m_URL; }
         set { m_URL = value; }
      }
      //-------------------------------------------------------------------------
      public SerializableDictionary<string, string> PostItems
      {
         get { return m_values; }
         set { m_values = value; }
      }
      //-------------------------------------------------------------------------
      public string UserEmail
      {
         get { return m_userEmail; }
         set { m_userEmail = value; }
      }
      //-------------------------------------------------------------------------
      public DateTime TimeOfUpdate
      {
         get { return m_timeOfUpdate; }
         set { m_timeOfUpdate = value; }
      }
      //-------------------------------------------------------------------------
      public HttpPostSubmitter.PostTypeEnum PostType
      {
         get { return m_postType; }
         set { m_postType = value; }
      }
      //-------------------------------------------------------------------------
      public string Directory
      {
         get { return m_directory; }
         set { m_directory = value; }
      }
   }
}
