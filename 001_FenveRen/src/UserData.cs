/*
 * Gathers one user's four persisted stores (settings, bookmarks, state info and non-synchronized
 * data) behind a single object and keeps them consistent. Set-up runs in a fixed order:
 * InitializeFields creates any missing store, then DuplicateUserFieldsAcrossFiles copies the
 * directory path and email address from settings into the other three, since each store is saved
 * on its own. Most mutators change one store and save that store right away. Save writes every
 * store that exists, stamped with the program's major.minor version. The remaining properties pass
 * straight through to a store and assume InitializeFields or LoadUserSettings has already run.
 */
using System;
using System.Collections.Generic;

namespace FenveRen
{
   public class UserData
   {
       /// <summary>
       /// All four start null; every pass-through property dereferences one of them and throws
       /// until they are created.
       /// </summary>
       public UserSettings userSettings = null;
       public UserBookmarks userBookmarks = null;
       public UserStateInfo userStateInfo = null;
       public UserNonSynchronizedData userNonSyncData = null;

       public void InitializeFields()
       {
           // Only missing stores are created, so stores loaded earlier keep their data;
           // userSettings is never re-initialized here, unlike the other three.
           if (userSettings == null) userSettings = new UserSettings();
           if (userStateInfo == null) userStateInfo = new UserStateInfo();
           if (userBookmarks == null) userBookmarks = new UserBookmarks();
           if (userNonSyncData == null) userNonSyncData = new UserNonSynchronizedData();
           userStateInfo.Initialize();
           userBookmarks.Initialize();
           userNonSyncData.Initialize();
    }

       public void Initialize(string userID, string firstName, string lastName, string emailAddress,
           string sharedPassword, string privatePassword, string loginPassword,
           uint contactsAddedCount, string passwordType, bool useWhiteListSystemForEmail)
       {
           // The stores must exist before the copy below, which dereferences the other three
           // without checking them.
           InitializeFields();

           // user settings
           userSettings.Initialize(userID, firstName, lastName, emailAddress, sharedPassword, privatePassword, loginPassword, contactsAddedCount, passwordType, useWhiteListSystemForEmail);
           // The copy has to follow userSettings.Initialize so that the other stores receive the
           // newly set path and address.
           DuplicateUserFieldsAcrossFiles();

           // These static set-up calls come last, after this user's stores have been filled.
           Photos.Initialize();
           Emails.Initialize();
           Browser.Initialize();
           Contact.Initialize();
       }

       public void DuplicateUserFieldsAcrossFiles()
       {
           // Only userSettings is null-checked; the targets must already exist, so call
           // InitializeFields first.
           if (userSettings != null)
           {
               // copy the important fields to other files
               userStateInfo.UserDirectoryPath = userSettings.UserDirectoryPath;
               userStateInfo.EmailAddress = userSettings.EmailAddress;

               userBookmarks.UserDirectoryPath = userSettings.UserDirectoryPath;
               userBookmarks.EmailAddress = userSettings.EmailAddress;


               userNonSyncData.EmailAddress = userSettings.EmailAddress;
               userNonSyncData.UserDirectoryPath = userSettings.UserDirectoryPath;
           }
       }

       //---------------------------------------------------------------------------

       public bool LoadUserSettings(string userSettingsXMLstring)
       {
           // The stored settings are replaced before the null check, so a failed parse leaves
           // userSettings null while the other stores are kept.
           userSettings = Global.LoadUserSettingsFromString(userSettingsXMLstring);
           if (userSettings != null)
           {
               // Stores are created only when missing, so existing bookmarks and state are kept
               // and simply receive the loaded path and address.
               InitializeFields();
               // copy the important fields to other files
               DuplicateUserFieldsAcrossFiles();
               return true;
           }
           return false;
       }


       //---------------------------------------------------------------------------
       public void Save()
       {
           // The version string is computed once and written into each store, so all files saved
           // together carry the same version.
           string versionStr = Global.GetMajorMinorVersionOnly();

           // Each store is saved independently and null ones are skipped; unlike the Update
           // methods, this does not set Dirty.
           if (userSettings != null)
           {
               userSettings.Version = versionStr;
               userSettings.Save();
               Global.Log("Saved User Data to file for " + userSettings.EmailAddress, false);
           }

           if (userStateInfo != null)
           {
               userStateInfo.Version = versionStr;
               userStateInfo.Save();
           }

           if (userBookmarks != null)
           {
               userBookmarks.Version = versionStr;
               userBookmarks.Save();
           }

           if (userNonSyncData != null)
           {
               userNonSyncData.Version = versionStr;
               userNonSyncData.Save();
           }
       }

       public void IncrementDangerousKeyClick()
       {
           // Only counts; the comparison with the threshold happens in DangerousKeyClickTriggered.
           userSettings.NumberOfDangerousKeysHitSinceLastReset++;
       }

       public void ResetDangerousKeyClick()
       {
           userSettings.NumberOfDangerousKeysHitSinceLastReset = 0;
       }

       public bool DangerousKeyClickTriggered()
       {
           // If the threshold were 3, hits 1 and 2 would return false, and the third would return
           // true and zero the count, so the next true needs three more hits.
           if (userSettings.NumberOfDangerousKeysHitSinceLastReset >= ProgramSettings.KEYBOARD_NUMBER_OF_DANGER_KEYS_TO_HIT_BEFORE_ASKING_TO_ENABLE)
           {
               ResetDangerousKeyClick();
               return true;
           }
           return false;
       }

       public void UpdateBookmarksIfCurrentUser(string userEmail)
       {
           // Ordinal, case-sensitive comparison; for any other address nothing is reloaded.
           if (this.EmailAddress == userEmail)
           {
               Global.Log("UserData - UpdateBookmarksIfCurrentUser - Reloading " + userEmail + "'s bookmarks!", false);
               // The loaded object replaces the store as it is; neither Initialize nor the field
               // copy is re-run on it.
               userBookmarks = Global.LoadUserBookmarksFile(BookmarksFileFullPath);
           }
       }

       public void SaveBookmark(WebLink wl)
       {
           // The new link goes to the bookmark store, then UpdateBookmarks marks the store dirty
           // and saves it, so each added link costs one save.
           userBookmarks.SaveBookmark(wl);
           UpdateBookmarks();
       }

       public bool UpdateBookmarks()
       {
           // Each Update method forces Dirty before calling Save and returns true whatever Save
           // does.
           userBookmarks.Dirty = true;
           userBookmarks.Save();
           return true;
       }

       public bool UpdateUserSettings()
       {
           userSettings.Dirty = true;
           userSettings.Save();
           return true;
       }

       public bool UpdateUserStateInfo()
       {
           userStateInfo.Dirty = true;
           userStateInfo.Save();
           return true;
       }

       public bool UpdateUserNonSyncData()
       {
           userNonSyncData.Dirty = true;
           userNonSyncData.Save();
           return true;
       }

       public void SetPhotosHaveBeenDeleted(String photoFile, bool value)
       {
           // The per-email and per-photo setters follow this pattern: update userStateInfo, then
           // mark it dirty and save it at once.
           userStateInfo.SetPhotosHaveBeenDeleted(photoFile, value);
           UpdateUserStateInfo();
       }

       public void SetDownloadTheseEmailsLast(String emailUID, bool value)
       {
           userStateInfo.SetDownloadTheseEmailsLast(emailUID, value);
           UpdateUserStateInfo();
       }

       public void RemoveDownloadTheseEmailsLast(String emailUID)
       {

           // Saves only when the store reports that it removed an entry; an unknown UID writes
           // nothing.
           if (userStateInfo.RemoveDownloadTheseEmailsLast(emailUID) == true)
           {
               UpdateUserStateInfo();
           }
       }

       public void SetEmailHasBeenRepliedTo(String emailUID, bool value)
       {
           userStateInfo.SetEmailHasBeenRepliedTo(emailUID, value);
           UpdateUserStateInfo();
       }

       public void SetEmailReplyDate(String emailUID, DateTime value)
       {
           userStateInfo.SetEmailReplyDate(emailUID, value);
           UpdateUserStateInfo();
       }

       public void SetEmailHasBeenDeleted(String emailUID, bool value)
       {
           userStateInfo.SetEmailHasBeenDeleted(emailUID, value);
           UpdateUserStateInfo();
       }

       public void SetDownloadedEmailIdList(String emailUID, bool value)
       {
           userStateInfo.SetDownloadedEmailIdList(emailUID, value);
           userStateInfo.Save();
       }

       public void SetDownloadedEmailUnreadList(String emailUID, bool value)
       {
           userStateInfo.SetDownloadedEmailUnreadList(emailUID, value);
           UpdateUserStateInfo();
       }

       public void SetProblemEmailIdList(String emailUID, bool value)
       {
           userStateInfo.SetProblemEmailIdList(emailUID, value);
           UpdateUserStateInfo();
       }

       public void SetDownloadedSentEmailIdList(String emailUID, bool value)
       {
           // Sent-mail tracking lives in the non-synchronized store, so these two setters save
           // that store instead of userStateInfo.
           userNonSyncData.SetDownloadedSentEmailIdList(emailUID, value);
           UpdateUserNonSyncData();
       }

       public void SetProblemDownloadedSentEmail(String emailUID, bool value)
       {
           userNonSyncData.SetProblemDownloadedSentEmail(emailUID, value);
           UpdateUserNonSyncData();
       }

       public void RemovedJunkMessage(String userEmail, String contactEmail)
       {
           // Clearing a junk mark sends an empty UID with false; neither junk method stores
           // anything locally.
           POSTUpdateUser.SendJunkMailStatusToServer("", userEmail, contactEmail, false);
       }
       public void ReceivedJunkMessage(String junkEmailUID, String userEmail, String contactEmail)
       {
           
           // The junk UID is sent only on this path, paired with true.
           POSTUpdateUser.SendJunkMailStatusToServer(junkEmailUID, userEmail, contactEmail, true);
       }

       public void SetNewContactAdditionToIgnore(String contactEmail)
       {
           // The ignore list lives in the non-synchronized store and is saved with it right away.
           userNonSyncData.SetNewContactAdditionToIgnore(contactEmail);
           UpdateUserNonSyncData();
       }

       public void RemoveNewContactAdditionToIgnore(String contactEmail)
       {
           // Removal saves unconditionally, unlike RemoveDownloadTheseEmailsLast, which saves only
           // when something was removed.
           userNonSyncData.RemoveNewContactAdditionToIgnore(contactEmail);
           UpdateUserNonSyncData();
       }

       public bool ShouldWeIgnoreThisNewContactAddition(String contactEmail)
       {
           return userNonSyncData.ShouldWeIgnoreThisNewContactAddition(contactEmail);
       }

       //-------------------------------------------------------------------------
       // USER SETTINGS GETTERS
       public String CityOfResidence
       {
           get { return userSettings.CityOfResidence; }
           set { userSettings.CityOfResidence = value; }
       }
       //-------------------------------------------------------------------------

       public String GetPrivatePassword()
       {
           // Settings keep only the encrypted form, and decryption happens on every read, so the
           // plaintext is not held in a field here.
           return Tools.Decrypt(userSettings.PrivatePassword);

       }

       public void SetPrivatePassword(string plaintextPassword)
       {
           // Tools.Encrypt and Tools.Decrypt must remain a matching pair, or previously saved
           // passwords can no longer be read back.
           userSettings.PrivatePassword = Tools.Encrypt(plaintextPassword);
       }

       //DON'T use this field!
       public String EncryptedPrivatePassword
       {
           get { return userSettings.PrivatePassword; }
           set { userSettings.PrivatePassword = value; }
       }

       public String UserDirectoryPath
       {
           get { return userSettings.UserDirectoryPath; }
           set { userSettings.UserDirectoryPath = value; }
       }

       public String EmailAddress
       {
           // Read-only here; the address reaches settings through Initialize or LoadUserSettings,
           // and DuplicateUserFieldsAcrossFiles spreads it to the other stores.
           get { return userSettings.EmailAddress; }
       }

       public String SendCCEmailAddress
       {
           get { return userSettings.SendCCEmailAddress; }
           set { userSettings.SendCCEmailAddress = value; }
       }

      public String LastName
      {
          get { return userSettings.LastName; }
          set { userSettings.LastName = value; }
      }

       public String FirstName
       {
           get { return userSettings.FirstName; }
           set { userSettings.FirstName = value; }
       }

       public String PublicPassword
       {
           get { return userSettings.PublicPassword; }
           set { userSettings.PublicPassword = value; }
       }

       public String FullName
       {
           // Read-only here and taken straight from the settings store.
           get { return userSettings.FullName; }
       }
       //-------------------------------------------------------------------------
       // USER BOOKMARK GETTERS

       public string BrowserFontSizeString
       {
           // The font size lives in the bookmark store, so it is persisted whenever that store is
           // saved.
           get { return userBookmarks.BrowserFontSizeString; }
           set { userBookmarks.BrowserFontSizeString = value; }
       }
       //-------------------------------------------------------------------------
       // USER STATE INFO GETTERS
       public string LoginPassword
       {
           // Despite the section heading above, the login password is read from and written to the
           // settings store.
           get { return userSettings.LoginPassword; }
           set { userSettings.LoginPassword = value; }
       }

       public SerializableDictionary<string, bool> DownloadedEmailIdList
       {
           // Replacing a dictionary through one of these setters changes only memory; nothing here
           // marks the store dirty or saves it.
           get { return userStateInfo.DownloadedEmailIdList; }
           set { userStateInfo.DownloadedEmailIdList = value; }
       }
       public SerializableDictionary<string, bool> DownloadedEmailUnreadList
       {
           get { return userStateInfo.DownloadedEmailUnreadList; }
           set { userStateInfo.DownloadedEmailUnreadList = value; }
       }
       public SerializableDictionary<string, bool> ProblemEmailIdList
       {
           get { return userStateInfo.ProblemEmailIdList; }
           set { userStateInfo.ProblemEmailIdList = value; }
       }
       public SerializableDictionary<string, bool> EmailHasBeenDeleted
       {
           get { return userStateInfo.EmailHasBeenDeleted; }
           set { userStateInfo.EmailHasBeenDeleted = value; }
       }
       public SerializableDictionary<string, bool> EmailHasBeenRepliedTo
       {
           get { return userStateInfo.EmailHasBeenRepliedTo; }
           set { userStateInfo.EmailHasBeenRepliedTo = value; }
       }
       public SerializableDictionary<string, DateTime> EmailReplyDate
       {
           get { return userStateInfo.EmailReplyDate; }
           set { userStateInfo.EmailReplyDate = value; }
       }
       public SerializableDictionary<string, bool> PhotosHaveBeenDeleted
       {
           get { return userStateInfo.PhotosHaveBeenDeleted; }
           set { userStateInfo.PhotosHaveBeenDeleted = value; }
       }
       public SerializableDictionary<string, bool> DownloadTheseEmailsLast
       {
           get { return userStateInfo.DownloadTheseEmailsLast; }
           set { userStateInfo.DownloadTheseEmailsLast = value; }
       }
     
       //--------------------------------------------------------
       // USER NON SYNCHRONIZED DATA GETTERS
       public SerializableDictionary<string, bool> DownloadedSentMessages
       {
           get { return userNonSyncData.DownloadedSentMessages; }
           set { userNonSyncData.DownloadedSentMessages = value; }
       }
       public SerializableDictionary<string, bool> ProblemSentEmailMessagesList
       {
           get { return userNonSyncData.ProblemSentEmailMessagesList; }
           set { userNonSyncData.ProblemSentEmailMessagesList = value; }
       }
       //--------------------------------------------------------
        // USER BOOKMARKS GETTERS
       public List<WebLink> BookmarkList
       {
           // Setting a bookmark list does not save, whereas SaveBookmark and UpdateBookmarks do.
           get { return userBookmarks.BookmarkList; }
           set { userBookmarks.BookmarkList = value; }
       }
       public List<WebLink> Last10List
       {
           get { return userBookmarks.Last10List; }
           set { userBookmarks.Last10List = value; }
       }
       public List<WebLink> FromEmailList
       {
           get { return userBookmarks.FromEmailList; }
           set { userBookmarks.FromEmailList = value; }
       }
       
       
       //--------------------------------------------------------
       // FILE GETTERS!
       public String BookmarksFileFullPath
       {
           get { return Global.CurrentProgramPath + UserDirectoryPath + "user_bookmarks.xml"; }
       }
       public String StateInfoFileFullpath
       {
           get { return Global.CurrentProgramPath + UserDirectoryPath + "user_state_info.xml"; }
       }
       /// <summary>
       /// Only these three file names are built here; the non-synchronized store has no path getter
       /// in this class.
       /// </summary>
       public String SettingsFileFullPath
       {
           get { return Global.CurrentProgramPath + UserDirectoryPath + "user_settings.xml"; }
       }

       //--------------------------------------------------------
       // MORE USER SETTINGS GETTERS
       public String UserID
       {
           get { return userSettings.UserID; }
           set { userSettings.UserID = value; }
       }
     

       public uint ContactsAddedCounter
       {
           get { return userSettings.ContactsAddedCounter; }
           set { userSettings.ContactsAddedCounter = value; }
       }
       public String PasswordType
       {
           get { return userSettings.PasswordType; }
           set { userSettings.PasswordType = value; }
       }

       public Boolean IsGuestAccount
       {
           get
           {
               // Guest status depends only on this case-sensitive substring in the directory path;
               // a null path throws.
               if (UserDirectoryPath.Contains("XXX")) return true;
               return false;
           }
       }

       public Boolean UseWhiteListSystemForEmail
       {
           get { return userSettings.UseWhiteListSystemForEmail; }
           set { userSettings.UseWhiteListSystemForEmail = value; }
       }
    }
}
