/*
 * Per-user local state kept outside cloud sync, stored as user_no_sync_settings.xml in the user's
 * directory. It holds the IDs of downloaded sent messages and of problem sent messages, plus a
 * count per contact of additions to ignore. The dictionaries start null, so Initialize or
 * ConfirmInitialize must run before any setter or lookup. Save first writes a temporary file and
 * then copies it over the real one.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;


namespace FenveRen
{
   /// <summary>
   /// UserNonSynchronizedData class contains data that doesn't need to be synchronized to the Cloud.
   /// </summary>
   [Serializable]
   public class UserNonSynchronizedData
   {
      private string m_emailAddress;
      private string m_userDirectoryPath;
      private string m_version;
      private bool m_dirty;
      private SerializableDictionary<string, bool> m_downloadedSentMessages;
      private SerializableDictionary<string, bool> m_problemSentEmailMessagesList;

      /// <summary>
      /// Each value counts how many times a contact was marked to be ignored. An entry exists only
      /// while its count is at least 1.
      /// </summary>
      private SerializableDictionary<string, int> m_contactAddsToIgnore;

      /// <summary>
      /// Needed by XmlSerializer. It leaves every dictionary null.
      /// </summary>
      public UserNonSynchronizedData()
      {
      }

      public void Initialize()
      {
         //--Initialize this object
         if (DownloadedSentMessages == null)
            DownloadedSentMessages = new SerializableDictionary<string, bool>();

         if (ProblemSentEmailMessagesList == null)
            ProblemSentEmailMessagesList = new SerializableDictionary<string, bool>();

         if (ContactAddsToIgnore == null)
            ContactAddsToIgnore = new SerializableDictionary<string, int>();

         // Unlike ConfirmInitialize, Initialize also clears Dirty, so use ConfirmInitialize when
         // an existing Dirty value must be kept.
         Dirty = false;
      }
      //---------------------------------------------------------------------------
      public void ConfirmInitialize()
      {
         //--Confirm the initialization
         if (DownloadedSentMessages == null)
            DownloadedSentMessages = new SerializableDictionary<string, bool>();

         if (ProblemSentEmailMessagesList == null)
            ProblemSentEmailMessagesList = new SerializableDictionary<string, bool>();

         if (ContactAddsToIgnore == null)
            ContactAddsToIgnore = new SerializableDictionary<string, int>();
      }
      //---------------------------------------------------------------------------
      public void SetDownloadedSentEmailIdList(string emailUID, bool value)
      {
         // The indexer adds a new key or overwrites an existing one, and a null ID throws
         // ArgumentNullException.
         DownloadedSentMessages[emailUID] = value;
      }
      //---------------------------------------------------------------------------
      public void SetProblemDownloadedSentEmail(string emailUID, bool value)
      {
         ProblemSentEmailMessagesList[emailUID] = value;
      }
      //-------------------------------------------------------------------------
      public bool ShouldWeIgnoreThisNewContactAddition(String contactEmail)
      {
         // Presence alone decides the result, because RemoveNewContactAdditionToIgnore deletes
         // entries whose count reaches zero.
         if (ContactAddsToIgnore.ContainsKey(contactEmail))
            return true;

         return false;
      }
      //-------------------------------------------------------------------------
      public void SetNewContactAdditionToIgnore(String contactEmail)
      {
         // Empty strings are skipped. A null address passes this check and then throws in
         // ContainsKey.
         if (contactEmail != "")
         {
            // Two Set calls for the same contact give a count of 2, so two Remove calls are needed
            // before it stops being ignored.
            if (ContactAddsToIgnore.ContainsKey(contactEmail))
               ContactAddsToIgnore[contactEmail]++;
            else
               ContactAddsToIgnore[contactEmail] = 1;
         }
      }
      //-------------------------------------------------------------------------
      public void RemoveNewContactAdditionToIgnore(String contactEmail)
      {
         if (contactEmail != "")
         {
            if (ContactAddsToIgnore.ContainsKey(contactEmail))
            {
               ContactAddsToIgnore[contactEmail]--;
               // A count of 1 drops to 0 here and the entry is removed, so the next lookup returns
               // false.
               if (ContactAddsToIgnore[contactEmail] <= 0)
                  ContactAddsToIgnore.Remove(contactEmail);
            }
         }
      }
      //---------------------------------------------------------------------------
      public void Save()
      {
         //--Make a copy of the filename using the temporary extension, save it in it, and copy over the original.
         string userDirectory = UserDirectoryPath;
         // Plain concatenation, so UserDirectoryPath must end with a separator.
         string filePath = userDirectory + "user_no_sync_settings.xml";

         bool resave = false;
         int attempt = 0;
         // The temporary name is the full path with "1" appended, for example
         // "...user_no_sync_settings.xml1".
         string tmpFilename = filePath + "1";

         try
         {
            // A temporary file left by an earlier run is removed first. A failure here is only
            // logged, and the save goes ahead.
            if (File.Exists(tmpFilename))
               File.Delete(tmpFilename);
         }
         catch (Exception ex)
         {
            Global.Log("UserNonSynchronizedData - Save - Error while trying to save settings file. Error = " + ex.Message, true);
         }

         // The loop ends after a pass that raises no exception. A lasting failure, such as a
         // missing drive or denied access, makes it retry once a second, up to ten attempts in all.
         do
         {
            FileStream fs = null;
            TextWriter tw = null;

            try
            {
               XmlSerializer serializer = new XmlSerializer(typeof(UserNonSynchronizedData));
               // The directory is checked on every attempt, so a folder that is created between
               // tries is picked up.
               if (!Directory.Exists(userDirectory))
                  Directory.CreateDirectory(userDirectory);

               fs = new FileStream(tmpFilename, FileMode.Create, FileAccess.Write, FileShare.Read);
               tw = new StreamWriter(fs);
               serializer.Serialize(tw, this);
               // Closed before the copy, so the copy sees all the text and can open the file.
               tw.Close();

               // The real file is replaced only after the temporary file has been written in full,
               // so a failure during serializing leaves the previous settings file in place.
               File.Copy(tmpFilename, filePath, true);
               resave = false;
            }
            catch (Exception ex)
            {
               Global.Log("UserNonSynchronizedData - Save - error while trying to save the UserNonSynchronizedData file. Error = " + ex.Message, true);
               // The one-second wait also happens after the tenth failure, just before the loop
               // gives up.
               System.Threading.Thread.Sleep(1000);
               resave = true;
               attempt++;
            }
            finally
            {
               // After a successful pass these objects are already closed and closing again
               // changes nothing. After a failure this frees the temporary file so the next
               // attempt can recreate it.
               if (tw != null)
                  tw.Close();

               if (fs != null)
                  fs.Close();

               tw = null;
               fs = null;
            }
         }
         while (resave && attempt < 10);

         try
         {
            // The temporary file is removed whether or not any attempt succeeded, so a failed save
            // leaves neither the new nor a partial copy behind.
            if (File.Exists(tmpFilename))
               File.Delete(tmpFilename);
         }
         catch (Exception ex)
         {
            Global.Log("UserNonSynchronizedData - Save - Error while trying to save settings file. Error = " + ex.Message, true);
         }


      }
      //---------------------------------------------------------------------------
      public string UserDirectoryPath
      {
         get { return m_userDirectoryPath; }
         set { m_userDirectoryPath = value; }
      }
      //--------------------------------------------------
      public string EmailAddress
      {
         get { return m_emailAddress; }
         set { m_emailAddress = value; }
      }
      //--------------------------------------------------
      public string Version
      {
         get { return m_version; }
         set { m_version = value; }
      }
      //--------------------------------------------------
      public bool Dirty
      {
         get { return m_dirty; }
         set { m_dirty = value; }
      }
      //--------------------------------------------------
      public SerializableDictionary<string, bool> DownloadedSentMessages
      {
         get { return m_downloadedSentMessages; }
         set { m_downloadedSentMessages = value; }
      }
      //--------------------------------------------------
      public SerializableDictionary<string, bool> ProblemSentEmailMessagesList
      {
         get { return m_problemSentEmailMessagesList; }
         set { m_problemSentEmailMessagesList = value; }
      }
      //--------------------------------------------------
      public SerializableDictionary<string, int> ContactAddsToIgnore
      {
         get { return m_contactAddsToIgnore; }
         set { m_contactAddsToIgnore = value; }
      }
   }
}
