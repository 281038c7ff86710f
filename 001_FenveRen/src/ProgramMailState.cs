using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace FenveRen
{
    /// <summary>
    /// The idea is to store program state. Settings not really, but emails that have already been downloaded
    /// from the admin account and don't want to process anymore.
    /// </summary>
    [System.Serializable]
    public class ProgramMailState
    {
        //*************************************
        // Class Varaibles
        //*************************************

        // uses key of email UID to see if this email should be downloaded
        // This is used as a way to keep track of which admin emails are already downloaded so that it can
        // run the ProgramCheker on newly downloaded files, or just be used again by the Browser Main.
        SerializableDictionary<string, bool> m_downloadedAdminEmailIdList;

        // This is the run-time state of problem emails. They are saved so that on restart of the app, we don't 
        // endlessly download and flag the same problem emails. They will be kept in the archive FailedEmails path.
        // Note: these failed emails won't be saved in the archived (filtered) emails as they were never successfuly
        //       downloaded in the first place.
        SerializableDictionary<string, bool> m_problemAdminEmailIdList;

        // major.minor version number. This is used to check if the old state version number
        // is compatible with the current version.
        string m_version;

        //*************************************
        // Public Class Functions
        //*************************************
        public void Initialize()
        {
            // Existing lists are kept, so calling this after Load does not discard loaded UIDs.
            // Version is always reset to the running program's major.minor.
            if (DownloadedAdminEmailIdList == null)
            {
                DownloadedAdminEmailIdList = new SerializableDictionary<string, bool>();
            }

            if (ProblemAdminEmailIdList == null)
            {
                ProblemAdminEmailIdList = new SerializableDictionary<string, bool>();
            }

            Version = Global.GetMajorMinorVersionOnly();
        }

        //*************************************
        // Public Class Functions
        //*************************************

        /// <summary>
        /// Its use it to ensure some initializations don't happen in case we restored an
        /// instance from the stored xml file.
        /// </summary>
        public void ConfirmInitialize()
        {
            if (DownloadedAdminEmailIdList == null)
            {
                DownloadedAdminEmailIdList = new SerializableDictionary<string, bool>();
            }

            if (ProblemAdminEmailIdList == null)
            {
                ProblemAdminEmailIdList = new SerializableDictionary<string, bool>();
            }
        }

        /// <summary>
        /// Every call rewrites the whole state file, so marking N UIDs costs N full saves, each
        /// with up to 9 attempts.
        /// </summary>
        public void SetDownloadedAdminEmailIdList(string emailUID, bool value)
        {
            DownloadedAdminEmailIdList[emailUID] = value;
            Save();
        }

        public void SetProblemAdminEmailIdList(string emailUID, bool value)
        {
            ProblemAdminEmailIdList[emailUID] = value;
            Save();
        }

        /// <summary>
        /// This version just always stores files in the Admin folder.
        /// Later might always want to store this with the exe file with friendly browser and just accept the read-only/fail previous work.
        /// </summary>
        public void Load()
        {
            XmlSerializer readXML = new XmlSerializer(typeof(ProgramMailState));

            // Admin folder under this location has the state settings and files. 
            // The settings XML should be self-validating, eg. check folder exists etc and set them
            // to defaults if it can't be used.
            string programSettingsForSavingOrRestoring = "Admin\\program_settings_admin_email_state.xml";

            // The path is relative, so it resolves against the current working directory. If the
            // file is missing nothing changes and the lists already set stay in use.
            if (File.Exists(programSettingsForSavingOrRestoring))
            {
                Global.Log("ProgramMailState - Load - Attempting to load " + programSettingsForSavingOrRestoring, false, ProgramSettings.LogLevels.INFO);

                try
                {
                    ProgramMailState savedSettings;
                    using (FileStream savedFile = new FileStream(programSettingsForSavingOrRestoring, FileMode.Open))
                    {
                        savedSettings = (ProgramMailState)readXML.Deserialize(savedFile);
                    }

                    // Fills in lists the file left out, so the assignments below never store null.
                    savedSettings.ConfirmInitialize();

                    // need to copy data 1 by 1 in order to replace reference for existing instance
                    ProblemAdminEmailIdList = savedSettings.ProblemAdminEmailIdList;
                    // Only the two lists are taken from the file. Version keeps the value set by
                    // Initialize, not the one stored in the file.
                    DownloadedAdminEmailIdList = savedSettings.DownloadedAdminEmailIdList;

                    Global.Log("ProgramMailState - Load - Successfuly loaded program admin email state file: " + programSettingsForSavingOrRestoring, false);
                }
                catch (System.Exception e)
                {
                    // A read or parse error is only logged, and this instance keeps its current
                    // lists.
                    Global.Log("ProgramMailState - Load - Error loading program admin email state file: "
                                        + programSettingsForSavingOrRestoring + e.Message, true);
                }
            }
        }

        /// <summary>
        /// This version just always saves the file in the Admin subfolder.
        /// Later might need to store this with .exe files.
        /// </summary>
        public void Save()
        {
            bool fileIsLocked = false;
            // Attempts are counted from 1 and the loop stops when the count reaches 10. That
            // allows at most 9 attempts, each failure followed by a 150 ms sleep, about 1.35 s of
            // waiting in total.
            int retryCount = 1;

            do
            {
                try
                {
                    // write to a separate temp file then copy over existing file.
                    // The copy attempts to lock the file, fails since other thread has already locked the file.
                    // If the file gets copied over without locking it first, then the file in memory is still
                    // referring to the original lock file even after a new xml file is created.
                    string tempFileName = "Admin" + "\\" + "program_settings_admin_email_state.xml" + "1";
                    XmlSerializer xmlSerializerObject = new XmlSerializer(typeof(ProgramMailState));

                    // Clears a temp file left by an earlier failed attempt before writing a fresh
                    // one.
                    if (File.Exists(tempFileName))
                    {
                        File.Delete(tempFileName);
                    }

                    // The Admin folder is not created here. If it does not exist, every attempt
                    // fails.
                    using (FileStream fileWrite = new FileStream(tempFileName, System.IO.FileMode.Create))
                    {
                        TextWriter writer = new StreamWriter(fileWrite);
                        xmlSerializerObject.Serialize(writer, this);

                        Global.Log("Saved program admin email state file: " + "Admin" + "\\" + "program_settings_admin_email_state.xml",
                                    false, ProgramSettings.LogLevels.INFO);

                        writer.Close();
                    }

                    // The real file is replaced only after the temp file is complete and closed. A
                    // failed serialization leaves the last saved state in place.
                    System.IO.File.Copy(tempFileName, "Admin" + "\\" + "program_settings_admin_email_state.xml", true);
                    System.IO.File.Delete(tempFileName);
                    fileIsLocked = false;
                }
                catch (System.Exception e)
                {
                    Global.Log("ProgramMailState - Save - Error while trying to save the file. Error = "
                        + e.Message, true);

                    Global.Log("ProgramMailState - Save - Attempt # " + retryCount + " trying again...", true);

                    fileIsLocked = true;
                    retryCount++;

                    System.Threading.Thread.Sleep(150);            // relax a bit, no rush.
                }
            } while (fileIsLocked && retryCount < 10);

            // After the last failed attempt the error is only logged. Callers are not told, and
            // the in-memory state stays newer than the file.
            if (fileIsLocked)
            {
                Global.Log("ProgramMailState - Save - Unable to save the program admin email state file", true);
            }
        }

        //*************************************
        // Properties
        //*************************************
        public SerializableDictionary<string, bool> DownloadedAdminEmailIdList
        {
            get { return m_downloadedAdminEmailIdList; }
            set { m_downloadedAdminEmailIdList = value; }
        }

        public SerializableDictionary<string, bool> ProblemAdminEmailIdList
        {
            get { return m_problemAdminEmailIdList; }
            set { m_problemAdminEmailIdList = value; }
        }

        public string Version
        {
            get { return m_version; }
            set { m_version = value; }
        }
    }
}
