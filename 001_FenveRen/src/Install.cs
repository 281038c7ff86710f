/*
 * Runs program start-up as a background operation that reports progress on a 0 to 1000 scale. It
 * loads program settings, checks the licence account against the server, matches local user
 * directories to the server's user list, then starts background worker threads and saves settings.
 * Start hands InitializeAndLoadProgramSettings to a BackgroundWorker, and the outcome is left in
 * m_returnValue and m_errorString for Complete subscribers to read. A first run after
 * configuration goes through SetupBrandNewInstall; later runs go through IsCurrentLicenseValid,
 * the recycle queue and SetupUsers directly. Most steps read Global.CurrentProgramSettings, and
 * several save it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

namespace FenveRen
{
    public class Install : IProgressOperation
    {
        /* Declarations */
        private int _total;
        /// <summary>
        /// _total and _current back the Total and Current properties. Write them through the
        /// properties so the progress events fire; the constructor is the exception, because it
        /// runs before any handler can be attached.
        /// </summary>
        private int _current;
        private bool _isCancelationPending;

        /// <summary>
        /// Licence serial and private password as given to the constructor. SetupBrandNewInstall
        /// uses them, and so does the error text for a failed new install; a run for an existing
        /// configuration takes its licence account and password from the saved program settings
        /// instead.
        /// </summary>
        private string m_licensePrivatePassword;
        private string m_serialNumber;

        public InstallReturnValues m_returnValue;
        public string m_errorString;

        /// <summary>
        /// Result codes for a run. The two BUT_CONTINUE values are set while the licence check
        /// still passes, during a grace period after a server error or an expired licence. Callers
        /// must tell them apart from hard failures such as INVALID_LICENSE_ACCOUNT_EXPIRED, which
        /// is set once that grace period is used up.
        /// </summary>
        public enum InstallReturnValues : int
        {
            INSTALL_OK = 0,
            INVALID_LICENSE_ACCOUNT_ON_INSTALL = 1,
            INVALID_LICENSE_ACCOUNT_BUT_CONTINUE_NETWORK_ERROR = 2,
            INVALID_LICENSE_ACCOUNT_BUT_CONTINUE_EXPIRED = 3,
            INVALID_LICENSE_ACCOUNT_EXPIRED = 4,
            INVALID_LICENSE_ACCOUNT_DISABLED = 5,
            INVALID_LICENSE_ACCOUNT_LOGIN = 6,
            INVALID_USER_ID_FOR_EMAIL = 7,
            INVALID_USERS_ON_LICENSE = 8,
            INVALID_USER_CONTACT_NOT_VALIDATED = 9
        }

        /// <summary>
        /// Outcome of SetupUsers. ERROR_COULD_NOT_CONNECT_TO_DB is returned whenever the user list
        /// could not be fetched. The two callers map these codes differently: the existing-install
        /// path treats a connection error as continuable, while a new install reports it like an
        /// account with no users.
        /// </summary>
        public enum SETUP_USERS_RETURN_VALUES : int
        {
            OK = 0,
            ERROR_CONTACT_HAS_NOT_VALIDATED_THIS_HOME_USER = 1,
            ERROR_INVALID_USER_ID = 2,
            ERROR_NO_USERS_FOUND = 3,
            ERROR_COULD_NOT_CONNECT_TO_DB = 4
        }

        /// <summary>
        /// Stores the licence credentials and resets progress and result state; nothing runs until
        /// Start is called.
        /// </summary>
        public Install(string serialNumber, string licensePrivatePassword)
        {
            _total = 0;
            _current = 0;
            _isCancelationPending = false;
            m_serialNumber = serialNumber;
            m_licensePrivatePassword = licensePrivatePassword;
            m_returnValue = InstallReturnValues.INSTALL_OK;
            m_errorString = "";
        }
        /// <summary>
        /// Points Global.CurrentUserPath at the current user's directory by plain string
        /// concatenation, so CurrentProgramPath must end with a separator and UserDirectoryPath
        /// must be relative to it. Throws if no current user has been chosen.
        /// </summary>
        internal static void Login()
        {
            if(Global.CurrentUserData == null) { throw new Exception("Logging in but with no current user set!"); }
            Global.CurrentUserPath = Global.CurrentProgramPath + Global.CurrentUserData.UserDirectoryPath;
        }

        /// <summary>
        /// The path is relative, so it is resolved against the process working directory rather
        /// than Global.CurrentProgramPath.
        /// </summary>
        public static bool ProgramSettingsExists()
        {
            if (File.Exists("Admin\\program_settings.xml"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Loads settings and reports whether the configurator flagged them as just modified. It
        /// clears the flag in memory, so a second call in the same process returns false. The
        /// cleared flag reaches disk only through a later Global.SaveProgramSettings, such as the
        /// one in SetupBrandNewInstall or the one at the end of InitializeAndLoadProgramSettings.
        /// </summary>
        public static bool isNewConfiguration()
        {
            Global.LoadProgramSettings();
            if (Global.CurrentProgramSettings.FenveRenConfiguratorJustModifiedProgramSettings)
            {
                Global.CurrentProgramSettings.FenveRenConfiguratorJustModifiedProgramSettings = false; //Note - we set it here, since this is the only place the program will ask for this.
                return true;
            }
            return false;
        }


        /// <summary>
        /// DoWork handler, run on the BackgroundWorker thread. Progress runs on a 1000 scale: 200
        /// after loading settings, 850 if the recycle queue is non-empty, and then SetupUsers adds
        /// steps only while Current is below 800. After that come 900, 950 and finally 1000. Every
        /// early return skips thread start-up and the final settings save, while an exception ends
        /// in worker_RunWorkerCompleted instead. Because Current is set on this thread,
        /// ProgressChanged handlers also run here, not on the thread that called Start.
        /// </summary>
        [STAThread]
        public void InitializeAndLoadProgramSettings(object sender, DoWorkEventArgs e)
        {
            this.Total = 1000;
            this.Current = 0;

            // Reset on each run, so a status left by an earlier run of the same instance does not
            // carry into this one's result.
            m_returnValue = InstallReturnValues.INSTALL_OK;

            Global.Log("FenveRen - " + Global.GetVersion());

            // A configurator change forces the new-install path, which validates the serial and
            // password given to the constructor rather than the saved licence account.
            if (isNewConfiguration())
            {
                if (!SetupBrandNewInstall())
                {
                    // SetupBrandNewInstall can fail while m_returnValue is still INSTALL_OK, for
                    // example when the serial or password is empty or SetupUsers reports
                    // ERROR_INVALID_USER_ID. Those cases are reported here as an invalid licence
                    // with the generic message. Statuses it did set, such as
                    // INVALID_USER_CONTACT_NOT_VALIDATED, are kept.
                    if (m_returnValue == InstallReturnValues.INSTALL_OK)
                    {
                        m_returnValue = InstallReturnValues.INVALID_LICENSE_ACCOUNT_ON_INSTALL;
                        m_errorString = "Not a valid license number <'" + m_serialNumber + "'> and password!";
                    }
                    return;
                }
            }
            else
            {
                // Reloads the settings already loaded by isNewConfiguration. If loading fails the
                // run ends as an invalid licence, so the licence check is not skipped.
                if (Global.LoadProgramSettings())
                {
                    // Moves progress to 20%, that is 200 of 1000, once settings are loaded.
                    this.Current = (int)(this.Total * 0.2); //200/1000

                    // A true result may still carry a BUT_CONTINUE status in m_returnValue, and
                    // start-up then proceeds. A false result ends the run with whatever status
                    // IsCurrentLicenseValid set.
                    if (!IsCurrentLicenseValid(Global.CurrentProgramSettings.LicenseEmailAccount, Global.CurrentProgramSettings.GetLicensePassword()))
                    {
                        return;
                    }

                    // Runs only on the existing-configuration path; a new install does not process
                    // this queue.
                    ProcessFilesMarkedForDeletionQueue();

                    // When the licence check ended with the network-error status, user syncing is
                    // skipped and local user directories are left untouched. An expired licence
                    // within the grace period still syncs.
                    if (m_returnValue != InstallReturnValues.INVALID_LICENSE_ACCOUNT_BUT_CONTINUE_NETWORK_ERROR)
                    {
                        SETUP_USERS_RETURN_VALUES setupUserReturnValue = SetupUsers(Global.CurrentProgramSettings.LicenseEmailAccount, Global.CurrentProgramSettings.GetLicensePassword(), Global.CurrentProgramSettings.SoftwareTypeUsed);
                        // ERROR_COULD_NOT_CONNECT_TO_DB continues start-up with the continuable
                        // network status, while the three user errors end the run. OK keeps the
                        // status from the licence check, for example
                        // INVALID_LICENSE_ACCOUNT_BUT_CONTINUE_EXPIRED.
                        switch (setupUserReturnValue)
                        {
                            case SETUP_USERS_RETURN_VALUES.ERROR_COULD_NOT_CONNECT_TO_DB:
                                m_returnValue = InstallReturnValues.INVALID_LICENSE_ACCOUNT_BUT_CONTINUE_NETWORK_ERROR;
                                break;
                            case SETUP_USERS_RETURN_VALUES.ERROR_NO_USERS_FOUND:
                                m_returnValue = InstallReturnValues.INVALID_USERS_ON_LICENSE;
                                return;
                            case SETUP_USERS_RETURN_VALUES.ERROR_CONTACT_HAS_NOT_VALIDATED_THIS_HOME_USER:
                                m_returnValue = InstallReturnValues.INVALID_USER_CONTACT_NOT_VALIDATED;
                                return;
                            case SETUP_USERS_RETURN_VALUES.ERROR_INVALID_USER_ID:
                                m_returnValue = InstallReturnValues.INVALID_USER_ID_FOR_EMAIL;
                                m_errorString = "This user does not exist in our database.\n\nPlease contact support@vendor.example for assistance.";
                                return;
                            default:
                                break;
                        }
                    }
                }
                else
                {
                    m_returnValue = InstallReturnValues.INVALID_LICENSE_ACCOUNT_ON_INSTALL;
                    m_errorString = "Could not load the program settings!\nPlease run FenveRenConfigure.";
                    return;
                }
            }

            // Both paths reach this point once the licence and users are settled.
            Tools.TrackIPAddressAndMACAddress();

            Global.Log("License Number: " + Global.CurrentProgramSettings.LicenseSerialNumber);

            // Looks for the photo screensaver under the Windows system32 folder and tries the
            // second file name only when the first is missing. Finding neither is logged as an
            // error and does not stop start-up.
            string screenSaverPath = System.Environment.GetEnvironmentVariable("windir") + @"\system32\PhotoScreensaver.scr";
            if (!File.Exists(screenSaverPath))
            {
                screenSaverPath = System.Environment.GetEnvironmentVariable("windir") + @"\system32\ssmypics.scr";
            }
            if (!File.Exists(screenSaverPath))
            {
                Global.Log("Install - InitializeAndLoadProgramSettings - Could not find proper Photos ScreenSaver in both Vista or WinXP folders.", true);
            }

            Global.Log("Install - InitializeAndLoadProgramSettings - Starting debug form");
            this.Current = (int)(this.Total * 0.9);

            Global.Log("Install - InitializeAndLoadProgramSettings - Initializing AdminThread");
            // Each background check is created and stored in Global. The two POST senders below
            // each take a queue folder, a different second argument (5000 or 10000) and a priority
            // label, and they get their wait events from Global by reference.
            Global.ThreadAdminCheck = ThreadAdmin.Initialize();

            Global.Log("Install - InitializeAndLoadProgramSettings - Initializing ThreadCheckEmail");
            Global.ThreadEmailCheck = ThreadCheckEmail.Initialize();

            Global.Log("Install - InitializeAndLoadProgramSettings - Initializing ThreadCheckEmail");
            Global.ThreadPOSTCheck = new ThreadSendPOSTs();
            Global.ThreadPOSTCheck.Initialize(Global.CurrentProgramPath + @"Admin\POST_queue\",5000, "mid", ref Global.threadPOSTWaitEvent);

            Global.ThreadLowPriorityPOSTCheck = new ThreadSendPOSTs();
            Global.ThreadLowPriorityPOSTCheck.Initialize(Global.CurrentProgramPath + @"Admin\POST_queue\LowerPriority\",10000,"low", ref Global.threadPOSTLowPriorityWaitEvent);

            this.Current = (int)(this.Total * 0.95);

            Global.InitializeSpeech();

            Global.Log("Install - InitializeAndLoadProgramSettings - Global Initialization Complete");

            // Persists settings changed during the run, such as NumDaysWithInvalidLicense and the
            // cleared configurator flag.
            Global.SaveProgramSettings();

            // Progress reaches full only on success; runs that end early return before this line
            // and leave Current below Total.
            this.Current = this.Total;

        }

        /// <summary>
        /// Moves each queued path, whether file or directory, into Admin\Recycled\ under the
        /// working directory instead of deleting it. A name already taken there gets a counter
        /// appended with no separator, starting at 2, so report.txt becomes report.txt2, then
        /// report.txt3. Entries that were moved or no longer exist are dropped from the queue.
        /// Entries whose move threw stay queued and are tried again on the next start. Settings are
        /// saved only when the queue was non-empty.
        /// </summary>
        private void ProcessFilesMarkedForDeletionQueue()
        {
            if (Global.CurrentProgramSettings.FilesToDeleteOnStartupQueue.Count > 0)
            {
                this.Current = (int)(this.Total * 0.85);
                Global.Log("Install - InitializeAndLoadProgramSettings - Recycling files marked for deletion.");
                List<string> removeFromMarkedForDeletionList = new List<string>();

                foreach (string curFilename in Global.CurrentProgramSettings.FilesToDeleteOnStartupQueue)
                {
                    // The relative destination is resolved against the working directory;
                    // CreateAllProgramDirectories creates this folder at the same relative path.
                    string destDir = "Admin\\Recycled\\";
                    if (Directory.Exists(curFilename))
                    {
                        try
                        {
                            DirectoryInfo dirInfo = new DirectoryInfo(curFilename);
                            string newFilename = destDir + dirInfo.Name;
                            int i = 2;
                            while (Directory.Exists(newFilename))
                            {
                                newFilename = destDir + dirInfo.Name + i.ToString();
                                i++;
                            }
                            Directory.Move(curFilename, newFilename);
                            removeFromMarkedForDeletionList.Add(curFilename);

                            Global.Log("Install - InitializeAndLoadProgramSettings - Moving folder: " + curFilename + " to recylcing.");
                        }
                        catch (Exception exp)
                        {
                            Global.Log("Install - InitializeAndLoadProgramSettings - Could not recylce the folder " + curFilename + ". Error = " + exp.Message, true);
                        }
                    }
                    else if (File.Exists(curFilename))
                    {
                        try
                        {
                            FileInfo fileInfo = new FileInfo(curFilename);
                            string newFilename = destDir + fileInfo.Name;
                            int i = 2;
                            while (File.Exists(newFilename))
                            {
                                newFilename = destDir + fileInfo.Name + i.ToString();
                                i++;
                            }
                            File.Move(curFilename, newFilename);
                            removeFromMarkedForDeletionList.Add(curFilename);

                            Global.Log("Install - InitializeAndLoadProgramSettings - Moving file: " + curFilename + " to recylcing.");
                        }
                        catch (Exception exp)
                        {
                            Global.Log("Install - InitializeAndLoadProgramSettings - Could not recycle the file " + curFilename + ". Error = " + exp.Message);
                        }
                    }
                    else
                    {
                        // A path that is neither a directory nor a file is treated as already gone
                        // and is removed from the queue.
                        removeFromMarkedForDeletionList.Add(curFilename);
                    }


                }

                //can't do iteration over the list that it is being deleted from
                foreach (string deleted in removeFromMarkedForDeletionList)
                {
                    Global.CurrentProgramSettings.FilesToDeleteOnStartupQueue.Remove(deleted);
                }

                // Saves the shortened queue, so entries moved here are not processed again on the
                // next start.
                Global.SaveProgramSettings();
            }
        }

        /// <summary>
        /// Runs once DoWork has finished, including after an unhandled exception, which
        /// BackgroundWorker places in e.Error rather than letting it propagate. Complete is raised
        /// in every case, so subscribers should read m_returnValue and m_errorString in their
        /// handler.
        /// </summary>
        private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // An exception part way through fails the run, so it cannot pass the licence check.
            if (e.Error != null)
            {
                Global.Log("Install - InitializeAndLoadProgramSettings - Error = " + e.Error.Message, true);
                m_returnValue = InstallReturnValues.INVALID_LICENSE_ACCOUNT_ON_INSTALL;
                m_errorString = e.Error.Message;
            }
            OnComplete(EventArgs.Empty);
        }

        /// <summary>
        /// Creates the program's fixed directory tree under Global.CurrentProgramPath. Logs\ is
        /// created before the first Global.Log call in this method. Directory.CreateDirectory also
        /// creates missing parents, so Admin\Temp\Unzip\ alone would also create Admin\Temp\. Each
        /// Exists check only skips paths that are already present.
        /// </summary>
        public static void CreateAllProgramDirectories()
        {
            Console.WriteLine("FenveRenConfigure Start.... creating folders");

            if (!Directory.Exists(@Global.CurrentProgramPath + @"Logs\"))
            {
                Directory.CreateDirectory(@Global.CurrentProgramPath + @"Logs\");
            }
            Global.Log("Global.Initialize: Creating / checking Program directories...");
            if (!Directory.Exists(@Global.CurrentProgramPath + @"Admin\Temp\"))
            {
                Directory.CreateDirectory(@Global.CurrentProgramPath + @"Admin\Temp\");
            }
            if (!Directory.Exists(@Global.CurrentProgramPath + @"Admin\Temp\Unzip\"))
            {
                Directory.CreateDirectory(@Global.CurrentProgramPath + @"Admin\Temp\Unzip\");
            }
            if (!Directory.Exists(@Global.CurrentProgramPath + @"Admin\Updates\"))
            {
                Directory.CreateDirectory(@Global.CurrentProgramPath + @"Admin\Updates\");
            }
            if (!Directory.Exists(@Global.CurrentProgramPath + @"Admin\AdminEmails\"))
            {
                Directory.CreateDirectory(@Global.CurrentProgramPath + @"Admin\AdminEmails\");
            }
            if (!Directory.Exists(@Global.CurrentProgramPath + @"Admin\AdminEmails\Junk\"))
            {
                Directory.CreateDirectory(@Global.CurrentProgramPath + @"Admin\AdminEmails\Junk\");
            }
            if (!Directory.Exists(@Global.CurrentProgramPath + @"Admin\AdminEmails\Outgoing\"))
            {
                Directory.CreateDirectory(@Global.CurrentProgramPath + @"Admin\AdminEmails\Outgoing\");
            }
            if (!Directory.Exists(@Global.CurrentProgramPath + @"Admin\AdminEmails\Sent\"))
            {
                Directory.CreateDirectory(@Global.CurrentProgramPath + @"Admin\AdminEmails\Sent\");
            }
            // Created relative to the working directory, the same relative path that
            // ProcessFilesMarkedForDeletionQueue moves recycled entries into.
            if (!Directory.Exists(@"Admin\Recycled\"))
            {
                Directory.CreateDirectory(@"Admin\Recycled\");
            }
            if (!Directory.Exists(@Global.CurrentProgramPath + @"Admin\Recycled\Users\"))
            {
                Directory.CreateDirectory(@Global.CurrentProgramPath + @"Admin\Recycled\Users\");
            }
            if (!Directory.Exists(@Global.CurrentProgramPath + @"Users\"))
            {
                Directory.CreateDirectory(@Global.CurrentProgramPath + @"Users\");
            }
            if (!Directory.Exists(@Global.CurrentProgramPath + @"Admin\POST_queue\"))
            {
                Directory.CreateDirectory(@Global.CurrentProgramPath + @"Admin\POST_queue\");
            }
            if (!Directory.Exists(@Global.CurrentProgramPath + @"Admin\POST_queue\Sent\"))
            {
                Directory.CreateDirectory(@Global.CurrentProgramPath + @"Admin\POST_queue\Sent\");
            }
            if (!Directory.Exists(@Global.CurrentProgramPath + @"Admin\POST_queue\LowerPriority\"))
            {
                Directory.CreateDirectory(@Global.CurrentProgramPath + @"Admin\POST_queue\LowerPriority\");
            }
            if (!Directory.Exists(@Global.CurrentProgramPath + @"Binaries\Bin_utils\"))
            {
                Directory.CreateDirectory(@Global.CurrentProgramPath + @"Binaries\Bin_utils\");
            }
            if (!Directory.Exists(@Global.CurrentProgramPath + @"Admin\Usage\"))
            {
                Directory.CreateDirectory(@Global.CurrentProgramPath + @"Admin\Usage\");
            }
            if (!Directory.Exists(@Global.CurrentProgramPath + @"Binaries\Games\"))
            {
                Directory.CreateDirectory(@Global.CurrentProgramPath + @"Binaries\Games\");
            }
        }

        /// <summary>
        /// Creates and saves settings for one user on this machine, returns the saved settings file
        /// path through createdUserSettingsFile, and always returns true. Only the first letter of
        /// each name is upper-cased, so both names must be non-empty, because Substring(0, 1)
        /// throws ArgumentOutOfRangeException on an empty string; "smith" becomes "Smith". Invalid
        /// file name characters are then removed. A default user is recorded in program settings as
        /// "Last,First", for example "Smith,Anna", and stays in memory until settings are saved.
        /// </summary>
        public static bool SetupBrandNewUser(ref UserData curUserData, string userID, string emailAddress, string firstName, string lastName, string sharedPassword, string privatePassword, string loginPassword, bool bMakeDefaultUser, uint contactsAddedCount, string passwordType, bool useWhiteListSystemForEmail, out string createdUserSettingsFile)
        {
            //Normalize spacing and capitalization
            firstName = firstName.Substring(0, 1).ToUpper() + firstName.Substring(1);
            lastName = lastName.Substring(0, 1).ToUpper() + lastName.Substring(1);

            firstName = Email.RemoveInvalidFilenameCharacters(firstName);
            lastName = Email.RemoveInvalidFilenameCharacters(lastName);

            if (bMakeDefaultUser)
            {
                Global.CurrentProgramSettings.DefaultUser = lastName + "," + firstName;
            }
            curUserData.Initialize(userID, firstName, lastName, emailAddress, sharedPassword, privatePassword, loginPassword, contactsAddedCount,passwordType,useWhiteListSystemForEmail);
            curUserData.Save();

            createdUserSettingsFile = curUserData.SettingsFileFullPath;

            return true;
        }


        /// <summary>
        /// Validates the serial and password given to the constructor. It turns the serial into the
        /// licence account address by appending a fixed domain, then stores the account's licence
        /// count, password type and software type in program settings and saves them before syncing
        /// users. Progress advances by one step at each of two points here; most of it comes from
        /// SetupUsers.
        /// </summary>
        public bool SetupBrandNewInstall()
        {
            this.Current += 1;

            // Empty credentials fail without setting m_returnValue;
            // InitializeAndLoadProgramSettings then reports them as an invalid licence.
            if (m_serialNumber == "" || m_licensePrivatePassword == "")
            {
                return false;
            }

            string serialNumber = m_serialNumber;
            string privatePassword = m_licensePrivatePassword;
            string licenseEmail = serialNumber + "@vendor.example";
           
            if (!IsCurrentLicenseValid(licenseEmail, privatePassword))
            {
                // A rejected login is reported with install-specific text. Other failure statuses
                // from IsCurrentLicenseValid, such as a disabled account, are kept as set.
                if(m_returnValue == InstallReturnValues.INVALID_LICENSE_ACCOUNT_LOGIN)
                {
                    m_returnValue = InstallReturnValues.INVALID_LICENSE_ACCOUNT_ON_INSTALL;
                    m_errorString = "Not a valid license number <'" + serialNumber + "'> and password!";
                }
                return false;
            }

            // These lookups run only after the licence check has passed.
            int numLicensesOnAccount = GetUserPosts.GetNumLicensesOnAccount(licenseEmail);
            string multiUserPasswordType = GetUserPosts.GetMultiUserPasswordTypeOnLicenseAccount(licenseEmail);
            string softwareTypeUsed = GetUserPosts.GetSoftwareTypeOnLicenseAccount(licenseEmail);
            this.Current += 1;

            Global.Log("Install - SetupBrandNewInstall - Initializing program settings with a max user count of " + numLicensesOnAccount + " and a multi-user pwd type of " + multiUserPasswordType);
            Global.CurrentProgramSettings.SetRuntimeVariables(numLicensesOnAccount, multiUserPasswordType,softwareTypeUsed);

            // Saved before SetupUsers, so these runtime settings persist even if user syncing
            // fails.
            Global.SaveProgramSettings();

            SETUP_USERS_RETURN_VALUES setupUserReturnValue = SetupUsers(licenseEmail, privatePassword,softwareTypeUsed);
            if (setupUserReturnValue == SETUP_USERS_RETURN_VALUES.OK)
            {
                return true;
            }
            else if (setupUserReturnValue == SETUP_USERS_RETURN_VALUES.ERROR_COULD_NOT_CONNECT_TO_DB || setupUserReturnValue == SETUP_USERS_RETURN_VALUES.ERROR_NO_USERS_FOUND)
            {
                // Unlike the existing-install path, a failed user-list fetch is reported here the
                // same way as an empty list.
                m_returnValue = InstallReturnValues.INVALID_USERS_ON_LICENSE;
                return false;
            }        
            else if (setupUserReturnValue == SETUP_USERS_RETURN_VALUES.ERROR_CONTACT_HAS_NOT_VALIDATED_THIS_HOME_USER)
            {
                m_returnValue = InstallReturnValues.INVALID_USER_CONTACT_NOT_VALIDATED;
                return false;
            }

            // ERROR_INVALID_USER_ID reaches this line and returns false with m_returnValue
            // unchanged, so the caller's generic invalid-licence message applies when the status
            // is still INSTALL_OK.
            return false;
        }

        /// <summary>
        /// Performs only the server lookup and returns the raw result. Unlike
        /// IsCurrentLicenseValid, it changes neither m_returnValue nor the invalid-licence day
        /// count, and it gives no grace period.
        /// </summary>
        public bool IsCurrentLicenseValidStrict(string licenseEmail, string licensePrivatePassword, out GetUserPosts.UserLicenseResult result)
        {
            result = GetUserPosts.getValidLicenseAccount(licenseEmail, licensePrivatePassword);
            if (result == GetUserPosts.UserLicenseResult.VALID_LICENSE_PARAMTERS)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Asks the server about the licence and maps the answer onto m_returnValue. A valid
        /// licence resets the invalid-licence day count. With settings loaded, a server error or
        /// expired licence is recorded through InvalidInstanceOfProgramFound and still passes while
        /// NumDaysWithInvalidLicense is below 15: at 14 the result is true with a BUT_CONTINUE
        /// status, at 15 it is false with INVALID_LICENSE_ACCOUNT_EXPIRED. Without loaded settings
        /// it fails with a connection message. Disabled accounts and bad credentials fail at once.
        /// </summary>
        public bool IsCurrentLicenseValid(string licenseEmail, string licensePrivatePassword)
        {
            Global.Log("Install - IsCurrentLicenseValid - Attempting to validate the current license...");

            GetUserPosts.UserLicenseResult result = GetUserPosts.getValidLicenseAccount(licenseEmail, licensePrivatePassword);
            if (result == GetUserPosts.UserLicenseResult.VALID_LICENSE_PARAMTERS)
            {
                // The null check lets this method run even when no settings are loaded.
                if (Global.CurrentProgramSettings != null)
                {
                    Global.CurrentProgramSettings.NumDaysWithInvalidLicense = 0;
                }
                return true;
            }
            else if (result == GetUserPosts.UserLicenseResult.DISABLED_LICENSE)
            {
                m_returnValue = InstallReturnValues.INVALID_LICENSE_ACCOUNT_DISABLED;
                return false;
            }
            else if (result == GetUserPosts.UserLicenseResult.INVALID_LICENSE_PARAMETERS)
            {
                m_returnValue = InstallReturnValues.INVALID_LICENSE_ACCOUNT_LOGIN;
                return false;
            }
            else if (result == GetUserPosts.UserLicenseResult.ERROR || result == GetUserPosts.UserLicenseResult.EXPIRED_LICENSE)
            {
                if (Global.CurrentProgramSettings != null) //We do have last known program settings to work with...
                {
                    Global.CurrentProgramSettings.InvalidInstanceOfProgramFound();
                    // The count is read after InvalidInstanceOfProgramFound, so any change that
                    // call makes to it is already included.
                    if (Global.CurrentProgramSettings.NumDaysWithInvalidLicense < 15) //2 weeks allowance if no connection...
                    {
                        if (result == GetUserPosts.UserLicenseResult.EXPIRED_LICENSE)
                        {
                            m_returnValue = InstallReturnValues.INVALID_LICENSE_ACCOUNT_BUT_CONTINUE_EXPIRED;
                        }
                        else
                        {
                            m_returnValue = InstallReturnValues.INVALID_LICENSE_ACCOUNT_BUT_CONTINUE_NETWORK_ERROR;
                        }

                        // Returns true although the licence was not confirmed; m_returnValue tells
                        // the caller which grace case applies.
                        return true;
                    }
                    else
                    {
                        m_returnValue = InstallReturnValues.INVALID_LICENSE_ACCOUNT_EXPIRED;
                        return false;
                    }

                }
                else
                {
                    // Without last known settings there is no day count to allow a grace period,
                    // so this case always fails.
                    m_returnValue = InstallReturnValues.INVALID_LICENSE_ACCOUNT_ON_INSTALL;
                    m_errorString = "Could not validate your account information!\nPlease check your internet connection.";
                }
                return false;
            }
            // Any other result fails without changing m_returnValue.
            return false;
        }

        /// <summary>
        /// Fetches the licence's user list and makes local user directories match it. Each listed
        /// user gets its directories, and new users get a settings file that is also posted to the
        /// server. Local user directories not on the list are moved into Admin\Recycled\Users\. The
        /// user list's parallel lists are indexed together with i, so each must have at least as
        /// many entries as UserEmails.
        /// </summary>
        public SETUP_USERS_RETURN_VALUES SetupUsers(string licenseEmail, string licensePrivatePassword, string softwareTypeUsed)
        {

            Global.Log("Install - SetupUsers - Getting the current list of users for this license...");
            ListOfUsers userList = null;

            bool gotUsers = GetUserPosts.GetListOfUsersForLicense(licenseEmail, licensePrivatePassword, out userList);
            if (gotUsers)
            {
                int numUserPathsInInstall = userList.UserEmails.Count;
                if (numUserPathsInInstall == 0)
                {
                    return SETUP_USERS_RETURN_VALUES.ERROR_NO_USERS_FOUND;
                }

                // Shares the progress left below 80% evenly among users. From Current 200 with 3
                // users, each adds (800 - 200) / 3 = 200. On a new install from Current 2 with 4
                // users, each adds 798 / 4 = 199 after truncation. If Current is already past 800,
                // such as 850 after the recycle queue ran, the step is clamped to 0.
                int amountPerUser = Math.Max(0, (int)((this.Total * 0.8 - this.Current) / numUserPathsInInstall));
                // Starts with every local user directory. Each directory matching a listed user is
                // taken off this list, and whatever remains is recycled after the loop. Matching
                // uses exact string equality, so the names must be built the same way
                // GetUserDirectories builds them.
                List<string> listUsersToDelete = Global.GetUserDirectories();

                int i = 0;

                foreach (string curUserEmail in userList.UserEmails)
                {
                    // For home software, each user's contact validation is checked first. The
                    // first failing user ends the whole sync, so later users are not set up, no
                    // directory is recycled and settings are not saved.
                    if (softwareTypeUsed == "home")
                    {
                        string result = "";
                        Global.Log("Install - SetupUsers - Checking if this home user has a validated contact on our server.");
                        // The reply text decides between the two errors: a reply containing "No
                        // user found for UserID" means the user id is unknown, and anything else
                        // is treated as an unvalidated contact.
                        if (!GetUserPosts.GetUsersContactValidationStatus(userList.UserID[i].ToString(), ref result))
                        {
                            if (result.Contains("No user found for UserID"))
                            {
                                Global.Log("Install - SetupUsers - Found that current user does not exist on our server. Result = " + result, true);
                                return SETUP_USERS_RETURN_VALUES.ERROR_INVALID_USER_ID;
                            }
                            else
                            {
                                Global.Log("Install - SetupUsers - Found that current user does not have a validated contact on our server. Result = " + result, true);
                                return SETUP_USERS_RETURN_VALUES.ERROR_CONTACT_HAS_NOT_VALIDATED_THIS_HOME_USER;
                            }
                        }
                    }

                    // firstName first holds the user's directory name from the server list, and
                    // the settings, sent-mail and junk-mail paths are built from it. It is
                    // replaced by the real first name only for a new user below.
                    string firstName = userList.UserDirectories[i];
                    string settingsFile = ProgramSettings.UserSettingsFileFromUserName(firstName);
                    string userDirName = ProgramSettings.UserDirectoryFromUserName(userList.UserDirectories[i]);
                    string sentMailFile = ProgramSettings.UserValidationSentMailFileFromUserName(firstName);
                    string junkMailFile = ProgramSettings.UserJunkMailFileFromUserName(firstName);

                    this.Current += amountPerUser;

                    if (listUsersToDelete.Contains(userDirName))
                    {
                        listUsersToDelete.Remove(userDirName);
                    }


                    UserData curUserData = new UserData();

                    //Create one for each user in the listing
                    Global.CreateAllUserDirectories(userDirName);

                    //This is a hack, but for now we need to clear those up as they were written to before setup files were loaded. This resulted in different checks being performed during the emailChekc thread run, before the setup could get going =(
                    if (File.Exists(sentMailFile))
                    {
                        // Delete errors are ignored, so one locked file does not stop the sync;
                        // the file is simply left in place.
                        try { File.Delete(sentMailFile); }
                        catch (Exception) { }
                    }
                    if (File.Exists(junkMailFile))
                    {
                        try { File.Delete(junkMailFile); }
                        catch (Exception) { }
                    }

                    // Only users without a settings file are created and posted. Existing users
                    // keep their local settings, apart from the two files cleared above.
                    if (!File.Exists(settingsFile))  //a new user!
                    {
                        string sharedPassword = "public99";
                        string privatePassword = "private99";
                        uint contactsAddedCount = 1;
                        string passwordType = "";
                        bool useWhiteListSystemForEmail = false;

                        string city = userList.UserCities[i];

                        privatePassword = userList.UserPrivatePasswords[i];
                        sharedPassword = userList.UserPublicPasswords[i];
                        firstName = userList.UserFirstnames[i];
                        string lastName = userList.UserLastnames[i];
                        string loginPassword = userList.UserPasswords[i];

                        string userID = userList.UserID[i];
                        contactsAddedCount = userList.UserContactsAddedCounters[i];
                        passwordType = userList.UserPasswordType[i];
                        useWhiteListSystemForEmail = userList.UserUseWhiteListSystemForEmail[i];

                        string emailAddressToContact = null;
                        // Only the first user in the server's list becomes the default user, and
                        // only when that user is new on this machine.
                        bool bIsDefaultUser = (i == 0);
                        // gotUsers is reused for this result. emailAddressToContact receives
                        // SetupBrandNewUser's createdUserSettingsFile output, the saved settings
                        // file path, and that value is what gets posted below.
                        gotUsers = SetupBrandNewUser(ref curUserData, userID, curUserEmail, firstName, lastName, sharedPassword, privatePassword, loginPassword, bIsDefaultUser, contactsAddedCount, passwordType, useWhiteListSystemForEmail, out emailAddressToContact);

                        if (gotUsers)
                        {
                            bool bSuccessClear = true;

                            DateTime curTimeStamp = Tools.GetCurrentTimestamp();
                            // A DateTime.MinValue from Tools.GetCurrentTimestamp counts as a
                            // failed time lookup. The post is then skipped and only logged, while
                            // the new user stays created locally.
                            if (curTimeStamp == DateTime.MinValue)
                            {
                                Global.Log("Install - SetupUsers - Couldn't get the current time from the server!", true);
                                bSuccessClear = false;
                            }


                            if (bSuccessClear)
                            {
                                Global.Log("Install - SetupUsers - POSTing the newly created user settings file for " + curUserEmail + " to the server.", false, ProgramSettings.LogLevels.INFO);
                                POSTUpdateUser.UpdateUserSettingsToDatabase(curUserEmail, emailAddressToContact, curTimeStamp, Global.CurrentProgramSettings.SoftwareTypeUsed);
                            }

                            
                        }

                    }

                    i++;

                }

                //Now remove all users that are no longer in the database!
                foreach (string nonexistantUserDirectory in listUsersToDelete)
                {
                    // A recycled user folder whose name is already taken gets a numeric suffix
                    // with no separator, so a second removal of olduser becomes olduser2, then
                    // olduser3. The destination is relative to the working directory. A failed
                    // move is logged and skipped, leaving that directory in place.
                    string curUserName = ProgramSettings.UserNameFromUserDirectory(nonexistantUserDirectory);

                    string curPath = nonexistantUserDirectory;
                    string removedUser = "Admin\\Recycled\\Users\\" + curUserName;
                    int suffix = 2;
                    while (Directory.Exists(removedUser))
                    {
                        removedUser = "Admin\\Recycled\\Users\\" + curUserName + suffix;
                        suffix++;
                    }
                    try { Directory.Move(curPath, removedUser); }
                    catch (Exception exc)
                    {
                        Global.Log("Install - SetupUsers - Error while trying to remove directory " + nonexistantUserDirectory + " to " + removedUser + ". Error = " + exc.Message, true);
                    }
                }

                // Saves settings changed during the sync, including any default user set by
                // SetupBrandNewUser.
                Global.SaveProgramSettings();

                Global.Log("Install - SetupUsers - Initial user creation SUCCESSFUL!");

                return SETUP_USERS_RETURN_VALUES.OK;
            }
            else
            {
                Global.Log("Install - SetupUsers - Failed to get a valid list of users for this account.");
                return SETUP_USERS_RETURN_VALUES.ERROR_COULD_NOT_CONNECT_TO_DB;
            }
        }

        /* Events */
        /* Event handler triggered when the value of the Progress property changes */
        public event EventHandler ProgressChanged;
        /// <summary>
        /// The handler is copied to a local first, so a subscriber removed on another thread
        /// between the null check and the call cannot cause a null reference.
        /// OnProgressTotalChanged and OnComplete use the same pattern.
        /// </summary>
        protected virtual void OnProgressChanged(EventArgs e)
        {
            EventHandler handler = ProgressChanged;
            if (handler != null) { handler(this, e); }
        }

        /* Event handler triggered when the value of the ProgressTotal propert changes */
        public event EventHandler ProgressTotalChanged;
        protected virtual void OnProgressTotalChanged(EventArgs e)
        {
            EventHandler handler = ProgressTotalChanged;
            if (handler != null) { handler(this, e); }
        }

        /* End/Complete event handler */
        public event EventHandler Complete;
        protected virtual void OnComplete(EventArgs e)
        {
            EventHandler handler = Complete;
            if (handler != null) { handler(this, e); }
        }

        /* Properties */
        /* The total number of steps for this operation */
        public int Total
        {
            get { return _total; }
            // Private setters mean only this class changes progress. Each assignment raises its
            // event even when the value is unchanged.
            private set
            {
                _total = value;
                OnProgressTotalChanged(EventArgs.Empty);
            }
        }

        /* The current step of the operation */
        public int Current
        {
            get { return _current; }
            private set
            {
                _current = value;
                OnProgressChanged(EventArgs.Empty);
            }
        }

        /* Methods */
        /* Starts the progress */
        public void Start()
        {
            // Each call creates its own worker, and every worker shares this object's fields and
            // Global state. RunWorkerCompleted is raised on the SynchronizationContext captured
            // here, so Complete reaches a UI thread when Start is called from one.
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += new DoWorkEventHandler(InitializeAndLoadProgramSettings);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);
            worker.RunWorkerAsync();
        }

        /* Simulates a cancelation request */
        public void CancelAsync()
        {
            _isCancelationPending = true;
        }
    }
}
