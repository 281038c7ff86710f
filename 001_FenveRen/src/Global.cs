/*
 * A static hub for the whole program. It holds the shared state: program settings, the logged-in
 * user's data, form references, worker threads, status flags and locks. It also provides rotating
 * file logging, speech and sound playback, settings load and save, per-user XML loading with retry
 * loops, photo and contact deletion, and the shutdown sequence. Several members read
 * CurrentProgramSettings without a null check (MultiUser, ShutDown, the guest path of
 * LoadUserData, parts of Speak), so LoadProgramSettings or MakeSettings has to run first. The
 * logging methods check for null and fall back to their own defaults. User loading flows from
 * LoadUserData through GetUserDirectories to LoadUserDataFromFiles and the per-file loaders, and a
 * file that fails ten times ends the process through ShutDown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Xml;
using System.Xml.Serialization;
using System.Windows.Threading;
using System.Windows.Media;
using System.Windows.Controls;
using System.Net;
using System.Speech.Synthesis;
using FenveRen;

namespace FenveRen
{
    /// <summary>
    /// Every member is static, so all state is process-wide and shared by the UI and the worker
    /// threads. Within this class, locking is used only around Log's file writes and
    /// CopyAttachment; the flags, form references and settings are plain static fields.
    /// </summary>
    public class Global
    {
        /// <summary>
        /// Returned by SetCurrentServerBranch when no segment of the install path names a branch.
        /// It is also the first entry of LIST_OF_SERVER_BRANCHES.
        /// </summary>
        public const string DEFAULT_SERVER_BRANCH = "Release";

        /// <summary>
        /// Builds a new array on every get, so a caller that changes the returned array does not
        /// affect later reads. SetCurrentServerBranch compares path segments against these entries
        /// with exact, case-sensitive string equality.
        /// </summary>
        public static string[] LIST_OF_SERVER_BRANCHES
        {
            get { return new string[] { DEFAULT_SERVER_BRANCH, "Beta", "Marco", "Ingrid" }; }
        }

        /// <summary>
        /// Fetches the URL and returns only the first line of the body with its last character
        /// removed, decoded as UTF-8. If GetResponse throws for any reason, the error is logged and
        /// the fixed text "could not contact server" is returned instead of an exception. Errors
        /// while reading the body are not caught here and propagate to the caller.
        /// </summary>
        public static string GetDataFromServer(string URL)
        {
            Log("Global.GetDataFromServer: Retrieving <" + URL + ">...");

            UTF8Encoding encoding = new UTF8Encoding();
            WebRequest request = WebRequest.Create(URL);
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (Exception)
            {
                Global.Log("GetDataFromServer: Website down or internet server unreachable", true);
                return "could not contact server";
            }

            Stream input = response.GetResponseStream();
            StreamReader reader = new StreamReader(input, encoding);
            // ReadLine returns null for an empty body; the coalesce turns that into "", so the
            // length check below works and the method returns "".
            string firstLine = reader.ReadLine() ?? "";
            if (firstLine.Length > 0)
            {
                // ReadLine has already removed the line terminator, so this drops one more
                // character from the text itself. For example, a first line "1.2;" is returned as
                // "1.2", and a one-character line becomes "".
                firstLine = firstLine.Substring(0, firstLine.Length - 1);
            }
            reader.Close();
            input.Close();
            Log("Global.GetDataFromServer: ... got response: " + firstLine);
            return firstLine;
        }
        /// <summary>
        /// ShutDown reads this to refuse a second shutdown, and
        /// SendAnyEmailMessagesInProgressBeforeExit checks it for ComposingEmail.
        /// </summary>
        private static ProgramState m_currentProgramState;

        /// <summary>
        /// Serializes the body of Log and also CopyAttachment. AdminLog, PostLog and SentMailLog
        /// write their files without taking it.
        /// </summary>
        private static object m_logLock = new object();
        /// <summary>
        /// Handed out through AccessingEmailListLock and AccessingContactListLock. Mutual exclusion
        /// only holds if every user locks on the object those properties return.
        /// </summary>
        private static object m_savingEmailLock = new object();
        private static object m_savingContactLock = new object();

        /// <summary>
        /// When set and its list box exists, every Log call also posts the message to this form
        /// through its dispatcher.
        /// </summary>
        private static FormDebug m_debugForm;

        /// <summary>
        /// CreateObjects fills the photos, browser, contacts, email and games references.
        /// CloseAllForms closes the first eight of these but not the compose, reply or reader
        /// forms.
        /// </summary>
        private static FormLogin m_loginForm;
        private static FormMainMenu m_mainmenuForm;
        private static FormPhotos m_photosForm;
        private static Homepage m_browserForm;
        private static FormEmailSelector m_emailForm;
        private static FormContacts m_contactsForm;
        private static FormGameSelector m_gamesForm;
        private static FormComposeEmail m_emailComposeForm = null;
        private static FormReplyEmail m_emailReplyForm = null;
        private static FormNewEmailReader m_emailNewEmailReader = null;
        private static FormEmail m_emailOldEmailReader = null;

        /// <summary>
        /// Both are set by InitializeGlobalServerBranchAndVersionSettings and combined in
        /// RelativePostDirectory and HeadServerDirectory.
        /// </summary>
        private static string m_version;
        private static string m_currentServerBranch;

        /// <summary>
        /// Captured once, when the class is first used, with a trailing backslash so relative names
        /// can be appended directly. Many other paths in this class ("Admin\\...", "Logs\\...",
        /// "FenveRenLauncher.exe") are plain relative paths and resolve against whatever the
        /// working directory is at the time of the call.
        /// </summary>
        private static string m_currentProgramPath = System.Environment.CurrentDirectory + "\\";

        private static ProgramSettings m_currentProgramSettings;
        private static UserData m_currentUserData;
        private static Contacts m_currentContactList;

        private static Thread m_threadEmailCheck;
        private static Thread m_threadAdminCheck;
        private static ThreadSendPOSTs m_threadPOSTCheck;
        private static ThreadSendPOSTs m_threadLowPriorityPOSTCheck;

        /// <summary>
        /// These flags are read and written from different threads with no lock or volatile marking
        /// in this class.
        /// </summary>
        private static bool m_checkEmailNow = false;
        private static bool m_downloadingEmailNow = false;
        private static bool m_sendingUserEmailsNow = false;
        private static bool m_sendingAdminEmailsNow = false;
        private static bool m_refreshContactList = false;
        /// <summary>
        /// Starts true; only the property below changes it here.
        /// </summary>
        private static bool m_okayToRestartAndUpdate = true;
        private static bool m_worryAboutDangerousKeys = false;

        private static string m_currentUserPath;
        private static string m_TempPath;

        /// <summary>
        /// All four start unsignaled. They are public so the worker threads and their callers can
        /// signal and wait on them; no member of this class does so.
        /// </summary>
        public static ManualResetEvent threadEmailWaitEvent = new ManualResetEvent(false);
        public static ManualResetEvent threadAdminEmailWaitEvent = new ManualResetEvent(false);
        public static ManualResetEvent threadPOSTWaitEvent = new ManualResetEvent(false);
        public static ManualResetEvent threadPOSTLowPriorityWaitEvent = new ManualResetEvent(false);

        /// <summary>
        /// Zero until assigned, so ScaleWidthFactor and ScaleHeightFactor return 0 before the
        /// screen size is recorded.
        /// </summary>
        private static double m_screenWidth;
        private static double m_screenHeight;

        /// <summary>
        /// One synthesizer is shared by every Speak call. Its voice, rate and volume are set in
        /// InitializeSpeech, and SpeakCancelCurrentlySpeaking acts on it.
        /// </summary>
        private static SpeechSynthesizer m_speechSynth = new SpeechSynthesizer();
        private static System.Media.SoundPlayer m_soundPlayerForThreads = new System.Media.SoundPlayer();
        /// <summary>
        /// PlayAsyncSound, PlaySyncSound and StopAllSounds all use this one player. Each play call
        /// first replaces its SoundLocation, and StopAllSounds stops only this player.
        /// </summary>
        private static System.Media.SoundPlayer m_soundPlayerForGUI = new System.Media.SoundPlayer();

        //http://www.codeproject.com/KB/WPF/Content_scrollviewer.aspx
        //http://forums.msdn.microsoft.com/en-US/wpf/thread/113cbd02-12e9-438e-9d7d-c64f5be3cb95/

        //http://msdn.microsoft.com/en-us/library/system.windows.controls.scrollviewer(VS.85).aspx
        public static ScrollViewer FindScroll(ListBox listBox)
        {
            // Looks only at the first visual child, expecting a Border whose Child is the
            // ScrollViewer, which is the shape of the default ListBox template. It returns null
            // when the template has not been applied yet (zero children) or when the tree has a
            // different shape.
            if (VisualTreeHelper.GetChildrenCount(listBox) > 0)
            {
                Border border = VisualTreeHelper.GetChild(listBox, 0) as Border;
                if (border != null)
                {
                    ScrollViewer scrollViewer = border.Child as ScrollViewer;
                    if (scrollViewer != null)
                    {
                        return scrollViewer;
                    }
                    else
                        return null;
                }
                return null;
            }
            return null;
        }
        //http://forums.msdn.microsoft.com/en-US/wpf/thread/113cbd02-12e9-438e-9d7d-c64f5be3cb95/
        public static void DisableContextMenu(Object wpfObject)
        {
            // Assigns an empty, collapsed ContextMenu instead of leaving it null, which replaces
            // the built-in cut/copy/paste menu of the TextBox. An argument that is not a TextBox,
            // including null, is ignored.
            TextBox thebox = wpfObject as TextBox;
            ContextMenu cm = new ContextMenu();
            cm.Visibility = Visibility.Collapsed;
            if (thebox != null)
                thebox.ContextMenu = cm;
        }

        /// <summary>
        /// Sound is allowed from 07:00 through 22:59. For example, 22:30 gives true, 23:05 gives
        /// false and 06:59 gives false. Speak bypasses this window when ForceProgramToSpeak is set.
        /// </summary>
        public static bool TimeOfDaySafeToSpeakOrMakeSound()
        {
            DateTime time = DateTime.Now;
            if ((time.Hour < 7 || DateTime.Now.Hour > 22))
            {
                return false;
            }
            else
            {
                return true;
            }
        }
        /// <summary>
        /// Exact, case-sensitive comparison against each entry of
        /// ProgramSettings.AUTO_ACCEPTED_EMAIL_ADDRESSES. An address that differs only in letter
        /// case or surrounding spaces does not match.
        /// </summary>
        public static bool TestForEmailsWeShouldAccept(string emailAddress)
        {
            foreach (string maybeMatch in ProgramSettings.AUTO_ACCEPTED_EMAIL_ADDRESSES)
            {
                if (maybeMatch == emailAddress)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Idle means more than a number of seconds since the last keyboard or mouse input. The
        /// limit is a fixed 120 seconds in single-user mode and when no user is logged in. In
        /// multi-user mode with a logged-in user, the limit is IdleTimeBeforeLoggingUserOutSeconds,
        /// and a setting of 0 or less means never idle. For example, with a setting of 300, 301
        /// seconds gives true and 300 gives false. MultiUser reads the settings object, so settings
        /// must be loaded first.
        /// </summary>
        public static bool ComputerIsIdle()
        {
            int secondsSinceLastAction = Tools.GetSecondsSinceLastInput();
            if (MultiUser)
            {
                if (Global.CurrentUserData == null)
                {
                    if (secondsSinceLastAction > 120)
                        return true;
                    else
                        return false;
                }
                else
                {
                    if (secondsSinceLastAction > CurrentProgramSettings.IdleTimeBeforeLoggingUserOutSeconds &&
                        CurrentProgramSettings.IdleTimeBeforeLoggingUserOutSeconds > 0)
                        return true;
                    else
                        return false;
                }
            }
            else
            {
                if (secondsSinceLastAction > 120)
                    return true;
                else
                    return false;
            }

        }
        public static void RunPhotoScreensaver(bool blockOnScreensaver)
        {
            // A SysWOW64 folder under windir counts as a 64-bit system. On such a system the
            // screensaver bundled under Binaries\Bin_utils is run; otherwise one from system32 is
            // used.
            if (RunningOn64bitVista())
            {
                string path = Global.CurrentProgramPath + "Binaries\\Bin_utils\\PhotoScreenSaver.scr";
                Process myProcess = new Process();
                myProcess.StartInfo.FileName = path;
                myProcess.StartInfo.UseShellExecute = true;
                // "/S" is the standard Windows screensaver switch to start the saver full screen.
                // UseShellExecute lets the shell launch the .scr file by its association.
                myProcess.StartInfo.Arguments = "/S";
                myProcess.Start();
                if (blockOnScreensaver)
                {
                    myProcess.WaitForExit();
                }
            }
            else
            {
                // Tries the first system32 screensaver file and falls back to the second. If
                // neither exists, it only logs and starts nothing. When blockOnScreensaver is
                // true, both branches wait for the screensaver process to exit.
                string screenSaverExe = System.Environment.GetEnvironmentVariable("windir") + "\\system32\\PhotoScreensaver.scr";
                if (!File.Exists(screenSaverExe))
                {
                    screenSaverExe = System.Environment.GetEnvironmentVariable("windir") + "\\system32\\ssmypics.scr";
                }

                if (File.Exists(screenSaverExe))
                {
                    Global.Log("MainMenu: No user interaction at main menu. Running ScreenSaver!");
                    Process p = Process.Start(screenSaverExe);
                    if (blockOnScreensaver)
                    {
                        p.WaitForExit();
                    }
                }
                else
                {
                    Global.Log("MainMenu: Tried to run ScreenSaver but could not find file: " + screenSaverExe);
                }
            }
        }
        /// <summary>
        /// A restart is needed when the updates folder holds at least one file at any depth, or
        /// when the settings flag RestartRequested is set. Reading that flag requires loaded
        /// settings.
        /// </summary>
        public static bool IsFenveRenRestartRequired()
        {
            if (IsDirectoryNonEmpty("Admin\\Updates\\"))
                return true;
            if (CurrentProgramSettings.RestartRequested)
                return true;
            return false;
        }
        /// <summary>
        /// Recursive. A tree made only of empty subfolders counts as empty, so it returns false. A
        /// missing directory also gives false. For example, Updates\a\ empty plus Updates\b\x.dll
        /// gives true through the recursion into b. Any I/O exception is logged as an error and the
        /// result is false.
        /// </summary>
        public static bool IsDirectoryNonEmpty(string directory)
        {
            try
            {
                if (Directory.Exists(directory))
                {
                    DirectoryInfo rootDir = new DirectoryInfo(directory);
                    FileInfo[] filesInDir = rootDir.GetFiles();
                    DirectoryInfo[] directoriesInDir = rootDir.GetDirectories();
                    if (filesInDir.Length > 0)
                    {
                        return true;
                    }
                    else
                    {
                        foreach (DirectoryInfo child in directoriesInDir)
                        {
                            if (IsDirectoryNonEmpty(child.FullName))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Global.Log("Global - IsDirectoryNonEmpty - Error while checking " + directory + ". Error = " + e.Message, true);
            }
            return false;

        }

        public static string GetMajorMinorVersionOnly()
        {
            //this implementation may seem strange and weird but i don't want to destroy
            //something that works while i'm in a hurry and don't have time to test things.

            Assembly assem = Assembly.Load("FenveRen");
            // Loads the program's assembly by its simple name on every call and reads its version.
            // Version.ToString prints every component that is defined.
            AssemblyName assemName = assem.GetName();
            string versionString = assemName.Version.ToString();
            string[] versionParts = versionString.Split(new char[] { '.' });
            if (versionParts.Length > 2)
            {
                return versionParts[0] + "." + versionParts[1];
            }
            else
            {
                return "0.0";
            }
        }
        public static string GetVersion()
        {
            //this implementation may seem strange and weird but i don't want to destroy
            //something that works while i'm in a hurry and don't have time to test things.

            Assembly assem = Assembly.Load("FenveRen");
            AssemblyName assemName = assem.GetName();
            return assemName.Version.ToString();
        }

        /// <summary>
        /// Created when the class is first used, so ProgramUsage is never null unless a caller
        /// assigns null.
        /// </summary>
        private static UsageRecorder m_programUsage = new UsageRecorder();

        public static UsageRecorder ProgramUsage
        {
            get { return Global.m_programUsage; }
            set { Global.m_programUsage = value; }
        }

        /// <summary>
        /// Copies the file into Admin\Temp under its own name, overwriting any earlier copy with
        /// that name, and returns the relative destination path. Two attachments with the same file
        /// name from different folders therefore end up in the same temp file. On failure it writes
        /// an admin log entry and returns null. It runs under the log lock, so it never overlaps a
        /// Log write.
        /// </summary>
        public static string CopyAttachment(String attachment)
        {
            lock (Global.m_logLock)
            {
                FileInfo curFile = new FileInfo(attachment);
                string curFName = "Admin\\Temp\\" + curFile.Name;
                try
                {
                    File.Copy(attachment, curFName, true);
                    return curFName;
                }
                catch (Exception ex)
                {
                    Global.AdminLog("Error file copying " + attachment + " to " + curFName + " error = " + ex.Message, true);
                    return null;
                }
            }
        }

        /// <summary>
        /// Before settings are loaded, every message passes. Afterwards, a message passes only when
        /// LowestLoggingLevel is less than or equal to its level in the enum's order, and it then
        /// goes through the two-argument Log, which may still skip the file write.
        /// </summary>
        public static void Log(String msg, bool isError, ProgramSettings.LogLevels level)
        {
            if (CurrentProgramSettings != null)
            {
                if (CurrentProgramSettings.LowestLoggingLevel <= level)
                {
                    Log(msg, isError);
                }
            }
            else
            {
                Log(msg, isError);
            }
        }

        /// <summary>
        /// The message always goes to the console with an "L:" prefix and to the debug form, if one
        /// is open. It is appended to the rolling "logfile" when it is an error or when
        /// LogEverything is on. Before settings load, the default is to write everything. Errors
        /// are written a second time to the rolling "errors" file.
        /// </summary>
        public static void Log(String msg, bool isError = false)
        {
            bool tryAgain = false;
            do
            {
                try
                {
                    Console.WriteLine("L:" + msg);
                    lock (Global.m_logLock)
                    {
                        bool alwaysLog = true;
                        if (CurrentProgramSettings != null)
                        {
                            alwaysLog = CurrentProgramSettings.LogEverything;
                        }
                        WriteLogToDebugForm(msg);
                        if (isError || alwaysLog)
                        {
                            // The file is chosen inside the lock, so the size check and the append
                            // are not interleaved with another thread's Log call picking the same
                            // file.
                            string logFileName = GetCurrentLogfile("logfile", ".txt");
                            using (StreamWriter sw = new StreamWriter(logFileName, true))
                            {
                                sw.WriteLine(DateTime.Now.ToString() + " - " + msg);
                            }
                            if (isError)
                            {
                                string errorFileName = GetCurrentLogfile("errors", ".txt");
                                using (StreamWriter swError = new StreamWriter(errorFileName, true))
                                {
                                    swError.WriteLine(DateTime.Now.ToString() + " - " + msg);
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // A thread abort is detected by comparing the exception's message text, and in
                    // that case the whole write is repeated. Any other failure is reported on the
                    // console only and the message is dropped, so logging never throws to its
                    // caller.
                    if (e.Message == "Thread was being aborted.")
                    {
                        tryAgain = true;
                    }
                    else
                    {
                        Console.WriteLine("LOG FILE: Unrecoverable Error. Could not write to log file! Error = " + e.Message);
                    }
                }
            } while (tryAgain);
        }

        /// <summary>
        /// BeginInvoke queues UpdateLogListbox on the debug form's UI thread and returns at once.
        /// This lets worker threads log without waiting on the UI, but the list box is updated
        /// later than the file.
        /// </summary>
        private static void WriteLogToDebugForm(string msg)
        {
            if (m_debugForm != null)
            {
                if (m_debugForm.listboxLog != null)
                {
                    m_debugForm.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new OneArgDelegate(m_debugForm.UpdateLogListbox), msg);
                }
            }
        }

        /// <summary>
        /// Picks the file to append to. It starts with Logs\name.ext; while the current candidate
        /// is larger than MAX_LOG_FILE_SIZE, it moves on to name1, name2 and so on, and stops at
        /// the first numbered file that is missing or not over the limit. For example, logfile.txt
        /// over the limit, logfile1.txt over the limit and logfile2.txt absent gives
        /// Logs\logfile2.txt. A file exactly at the limit is still used. Files are never trimmed
        /// here; ClearAllSettings deletes some of them.
        /// </summary>
        public static string GetCurrentLogfile(string fileName, string fileExtension)
        {
            string logFile = "Logs\\" + fileName + fileExtension;
            FileInfo fInfo = new FileInfo(logFile);
            long fileSize = 0;
            if (fInfo.Exists)
            {
                fileSize = fInfo.Length;
            }
            int counter = 1;
            while (fileSize > ProgramSettings.MAX_LOG_FILE_SIZE)
            {
                logFile = "Logs\\" + fileName + counter.ToString() + fileExtension;
                fInfo = new FileInfo(logFile);
                if (!fInfo.Exists)
                {
                    break;
                }
                fileSize = fInfo.Length;
                counter = counter + 1;
            }
            return logFile;
        }

        /// <summary>
        /// Unlike Log, this defaults to writing errors only before settings load, takes no lock and
        /// does not write to the debug form. Any failure to write is silently ignored. Error lines
        /// are prefixed with "ERROR! " in the "admin_logfile" series.
        /// </summary>
        public static void AdminLog(String msg, bool isError)
        {
            Console.WriteLine("A:" + msg);
            bool alwaysLog = false;
            if (CurrentProgramSettings != null)
            {
                alwaysLog = CurrentProgramSettings.LogEverything;
            }
            if (isError || alwaysLog)
            {
                string logFileName = "";
                try
                {
                    logFileName = GetCurrentLogfile("admin_logfile", ".txt");
                    using (StreamWriter sw = new StreamWriter(logFileName, true))
                    {
                        if (isError)
                        {
                            sw.WriteLine("ERROR! " + DateTime.Now.ToString() + " - " + msg);
                        }
                        else
                        {
                            sw.WriteLine(DateTime.Now.ToString() + " - " + msg);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// The console and file lines carry "P" plus the caller's thread ID. A failed write is
        /// retried after a one-second sleep, with three attempts in total. Trace: a failure with
        /// attemptsLeft 3 sets it to 2, then 1, then 0, and the loop ends; a success breaks out
        /// immediately.
        /// </summary>
        public static void PostLog(String msg, bool isError, string threadID)
        {
            Console.WriteLine("P" + threadID + ":" + msg);
            bool alwaysLog = false;
            if (CurrentProgramSettings != null)
            {
                alwaysLog = CurrentProgramSettings.LogEverything;
            }
            if (isError || alwaysLog)
            {
                string logFileName = "";
                int attemptsLeft = 3;
                do
                {
                    try
                    {
                        logFileName = GetCurrentLogfile("POST_logfile", ".txt");
                        using (StreamWriter sw = new StreamWriter(logFileName, true))
                        {
                            if (isError)
                            {
                                sw.WriteLine("P" + threadID + ":ERROR! " + DateTime.Now.ToString() + " - " + msg);
                            }
                            else
                            {
                                sw.WriteLine("P" + threadID + ":" + DateTime.Now.ToString() + " - " + msg);
                            }
                        }
                        break;
                    }
                    catch (Exception)
                    {
                        if (attemptsLeft > 0)
                        {
                            attemptsLeft--;
                        }
                        System.Threading.Thread.Sleep(1000);
                    }
                } while (attemptsLeft > 0);
            }
        }

        /// <summary>
        /// Same rules as AdminLog (errors-only default before settings, no lock, failures ignored),
        /// but it writes to the "DownloadSentMail_logfile" series with an "SM:" console prefix.
        /// </summary>
        public static void SentMailLog(String msg, bool isError)
        {
            Console.WriteLine("SM:" + msg);
            bool alwaysLog = false;
            if (CurrentProgramSettings != null)
            {
                alwaysLog = CurrentProgramSettings.LogEverything;
            }
            if (isError || alwaysLog)
            {
                string logFileName = "";
                try
                {
                    logFileName = GetCurrentLogfile("DownloadSentMail_logfile", ".txt");
                    using (StreamWriter sw = new StreamWriter(logFileName, true))
                    {
                        if (isError)
                        {
                            sw.WriteLine("ERROR! " + DateTime.Now.ToString() + " - " + msg);
                        }
                        else
                        {
                            sw.WriteLine(DateTime.Now.ToString() + " - " + msg);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }


        /** ------------------------------------------------------------------------------------------------------
         * 
         *                              ENVIRONMENT STUFF
         *                              
        ------------------------------------------------------------------------------------------------------ **/
        public static void InitializeSpeech()
        {
            // Selects the one named voice if it is installed and stops looking. The poor-quality
            // message is logged once for each voice examined before a match, and once for every
            // voice when none matches. Without a match the synthesizer keeps its default voice.
            Log("Global.Initialize: Initializing Speech...");
            foreach (InstalledVoice voice in m_speechSynth.GetInstalledVoices())
            {
                if (voice.VoiceInfo.Name == "Microsoft Anna")
                {
                    m_speechSynth.SelectVoice("Microsoft Anna");
                    Log("Global.Initialize: Speech... Got GOOD Microsoft Anna Voice!");
                    break;
                }
                Log("Global.Initialize: Speech... Could not get good Windows Vista voice - speech quality will be poor!");
            }
            // Rate and volume come from ProgramSettings constants and are applied whichever voice
            // was chosen.
            m_speechSynth.Rate = ProgramSettings.SOUND_SPEECH_SYNTH_RATE;
            m_speechSynth.Volume = ProgramSettings.SOUND_SPEECH_VOLUME;
        }

        /// <summary>
        /// The checks run in order. With no settings or with DisableTextToSpeech set, nothing is
        /// said. Outside the 07:00–22:59 window, nothing is said unless ForceProgramToSpeak is set.
        /// On an OS with major version 5 or lower (and no force), only a prerecorded WAV named
        /// after the text is played. Otherwise the text is synthesized live. A null text throws at
        /// the Length check.
        /// </summary>
        public static void Speak(String text, bool isSync)
        {

            if (CurrentProgramSettings == null ||
                CurrentProgramSettings.DisableTextToSpeech == true)
            {
                return;
            }
            if (!TimeOfDaySafeToSpeakOrMakeSound() && !CurrentProgramSettings.ForceProgramToSpeak)
            {
                return;
            }

            if (m_speechSynth.State == System.Speech.Synthesis.SynthesizerState.Speaking)
            {
                Log("Global - Speak - text to speech function called while the program is already speaking!! Text was: " + text, false, ProgramSettings.LogLevels.INFO);
            }
            string pathForSpokenText;
            // The cache file is named after at most the first 200 characters of the text. For
            // example, a 250-character sentence maps to Data\Sounds\Speech\ followed by its first
            // 200 characters and ".wav", so long texts that share those 200 characters share one
            // file.
            if (text.Length > 200)
            {
                pathForSpokenText = "Data\\Sounds\\Speech\\" + text.Substring(0, 200) + ".wav";
            }
            else
            {
                pathForSpokenText = "Data\\Sounds\\Speech\\" + text + ".wav";
            }

            // RunningOnVista is true for any major version above 5, so this branch covers major
            // version 5 and lower. A missing WAV is only logged, and the method returns without
            // any fallback to the synthesizer.
            if (!RunningOnVista() && !Global.CurrentProgramSettings.ForceProgramToSpeak)
            {// On Windows XP we play speech from disk only and don't speak.

                if (File.Exists(pathForSpokenText))
                {
                    if (isSync)
                    {
                        PlaySyncSound(pathForSpokenText);
                    }
                    else
                    {
                        PlayAsyncSound(pathForSpokenText);
                    }
                }
                else
                {
                    Global.Log("Global.Speak() - On Windows XP tried to speak: " + text + "but file didn't exist: " + pathForSpokenText);
                }
                return;
            }

            // When WriteSpeechToFile is on, the full text contains no characters that are invalid
            // in file names, and the WAV does not exist yet, the text is first rendered into the
            // WAV and output is switched back to the speakers. This rendering is synchronous and
            // is not inside the try below. The text is then spoken again live, so the first use of
            // a phrase is synthesized twice.
            if (CurrentProgramSettings.WriteSpeechToFile &&
                text.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
                !File.Exists(pathForSpokenText))
            {
                m_speechSynth.SetOutputToWaveFile(pathForSpokenText);
                m_speechSynth.Speak(text);
                m_speechSynth.SetOutputToDefaultAudioDevice();
            }
            // Exceptions from live speech are logged and swallowed. SpeakAsync queues behind
            // anything already speaking and returns immediately, while Speak blocks the calling
            // thread until the text has been spoken.
            try
            {
                if (isSync)
                {
                    m_speechSynth.Speak(text);
                }
                else
                {
                    m_speechSynth.SpeakAsync(text);
                }
            }
            catch (Exception ex)
            {
                Global.Log("Some exception while speaking: " + ex.Message);
            }
        }

        /// <summary>
        /// Cancels every queued and current asynchronous utterance. It does not stop a synchronous
        /// Speak already running on another thread, or a WAV being played through the sound player.
        /// </summary>
        public static void SpeakCancelCurrentlySpeaking()
        {
            if (m_speechSynth != null)
            {
                m_speechSynth.SpeakAsyncCancelAll();
            }
        }
        /// <summary>
        /// True for any OS major version above 5. For example, version 6.1 gives true and 5.1 gives
        /// false.
        /// </summary>
        public static bool RunningOnVista()
        {
            var osVersion = System.Environment.OSVersion.Version;
            if (osVersion.Major > 5)
                return true;
            else
                return false;

        }
        /// <summary>
        /// Decides 64-bit only by whether a SysWOW64 folder exists under the windir environment
        /// variable.
        /// </summary>
        public static bool RunningOn64bitVista()
        {

            if (Directory.Exists(System.Environment.GetEnvironmentVariable("windir") + "\\SysWOW64"))
                return true;
            else
                return false;

        }
        /// <summary>
        /// Returns immediately while the WAV plays in the background. It replaces whatever location
        /// the shared GUI player held.
        /// </summary>
        public static void PlayAsyncSound(string fileName)
        {
            Global.m_soundPlayerForGUI.SoundLocation = fileName;
            Global.m_soundPlayerForGUI.Play();
        }

        /// <summary>
        /// Blocks the calling thread until the WAV finishes.
        /// </summary>
        public static void PlaySyncSound(string fileName)
        {
            Global.m_soundPlayerForGUI.SoundLocation = fileName;
            Global.m_soundPlayerForGUI.PlaySync();
        }
        public static void StopAllSounds()
        {
            Global.m_soundPlayerForGUI.Stop();
        }


        public static FormLogin LoginForm
        {
            get { return m_loginForm; }
            set { m_loginForm = value; }
        }
        public static FormMainMenu MainmenuForm
        {
            get { return m_mainmenuForm; }
            set { m_mainmenuForm = value; }
        }

        /// <summary>
        /// Creates the photos, browser, contacts, email-selector and games forms in one step. The
        /// games form is assigned through its property, which only sets the field. Login, main
        /// menu, debug and the email compose, reply and reader forms are created elsewhere.
        /// </summary>
        internal static void CreateObjects()
        {
            m_photosForm = new FormPhotos();
            m_browserForm = new Homepage();
            m_contactsForm = new FormContacts();
            m_emailForm = new FormEmailSelector();
            GamesForm = new FormGameSelector();
        }


        public static FormEmailSelector EmailsForm
        {
            get { return m_emailForm; }
            set { m_emailForm = value; }
        }

        //form data/program state


        internal static ProgramState CurrentProgramState
        {
            get { return m_currentProgramState; }
            set { m_currentProgramState = value; }
        }

        public static FormGameSelector GamesForm
        {
            get { return m_gamesForm; }
            set { m_gamesForm = value; }
        }
        public static FormPhotos PhotosForm
        {
            get { return m_photosForm; }
            set { m_photosForm = value; }
        }
        public static Homepage BrowserForm
        {
            get { return m_browserForm; }
            set { m_browserForm = value; }
        }
        public static FormContacts ContactsForm
        {
            get { return m_contactsForm; }
            set { m_contactsForm = value; }
        }

        // debugging and controls
        public static FormDebug DebugForm
        {
            get { return m_debugForm; }
            set { m_debugForm = value; }
        }

        /// <summary>
        /// Resolves the path against the current working directory and returns it as an absolute
        /// path, or null when no such file exists.
        /// </summary>
        public static string getFullPathForURI(string file)
        {
            FileInfo fileInfo = new FileInfo(file);
            if (fileInfo.Exists)
                return fileInfo.FullName;
            return null;
        }



        public static ProgramSettings CurrentProgramSettings
        {
            get { return Global.m_currentProgramSettings; }
            set { Global.m_currentProgramSettings = value; }
        }
        public static UserData CurrentUserData
        {
            get { return Global.m_currentUserData; }
            set { Global.m_currentUserData = value; }
        }
        public static Contacts CurrentContactList
        {
            get { return Global.m_currentContactList; }
            set { Global.m_currentContactList = value; }
        }
        public static Thread ThreadAdminCheck
        {
            get { return Global.m_threadAdminCheck; }
            set { Global.m_threadAdminCheck = value; }
        }
        public static Thread ThreadEmailCheck
        {
            get { return Global.m_threadEmailCheck; }
            set { Global.m_threadEmailCheck = value; }
        }
        public static ThreadSendPOSTs ThreadPOSTCheck
        {
            get { return Global.m_threadPOSTCheck; }
            set { Global.m_threadPOSTCheck = value; }
        }
        public static ThreadSendPOSTs ThreadLowPriorityPOSTCheck
        {
            get { return Global.m_threadLowPriorityPOSTCheck; }
            set { Global.m_threadLowPriorityPOSTCheck = value; }
        }
        public static Object AccessingEmailListLock
        {
            get { return m_savingEmailLock; }
            set { m_savingEmailLock = value; }
        }
        public static Object AccessingContactListLock
        {
            get { return m_savingContactLock; }
            set { m_savingContactLock = value; }
        }
        /// <summary>
        /// More than one allowed user means multi-user mode. Reading it before settings are loaded
        /// throws a null reference exception.
        /// </summary>
        public static bool MultiUser
        {
            get { return (m_currentProgramSettings.MaxUserCount > 1); }
        }
        public static bool CheckEmailNow
        {
            get { return m_checkEmailNow; }
            set { m_checkEmailNow = value; }
        }
        public static string CurrentProgramPath
        {
            get { return m_currentProgramPath; }
        }
        public static string CurrentUserPath
        {
            get { return m_currentUserPath; }
            set { m_currentUserPath = value; }
        }

        public static double ScreenWidth
        {
            get { return m_screenWidth; }
            set { m_screenWidth = value; }
        }

        public static double ScreenHeight
        {
            get { return m_screenHeight; }
            set { m_screenHeight = value; }
        }

        /// <summary>
        /// Width scale relative to the design resolution. For example, if the design width were
        /// 1024 and ScreenWidth were 1280, the factor would be 1.25. It is 0 until ScreenWidth is
        /// set.
        /// </summary>
        internal static double ScaleWidthFactor()
        {
            return ScreenWidth / ProgramSettings.SCALING_SCREEN_WIDTH_WE_DESIGNED_FOR;
        }

        internal static double ScaleHeightFactor()
        {
            return ScreenHeight / ProgramSettings.SCALING_SCREEN_HEIGHT_WE_DESIGNED_FOR;
        }
        /// <summary>
        /// True while either the user-mail sender or the admin-mail sender has its flag set.
        /// </summary>
        public static bool SendingEmailsNow
        {
            get { return (SendingUserEmailsNow || SendingAdminEmailsNow); }
        }
        public static bool OkayToRestartAndUpdate
        {
            get { return m_okayToRestartAndUpdate; }
            set { m_okayToRestartAndUpdate = value; }
        }

        public static bool SendingUserEmailsNow
        {
            get { return m_sendingUserEmailsNow; }
            set { m_sendingUserEmailsNow = value; }
        }

        public static bool SendingAdminEmailsNow
        {
            get { return m_sendingAdminEmailsNow; }
            set { m_sendingAdminEmailsNow = value; }
        }
        public static bool DownloadingEmailNow
        {
            get { return m_downloadingEmailNow; }
            set { m_downloadingEmailNow = value; }
        }

        public static bool RefreshContactList
        {
            get { return m_refreshContactList; }
            set { m_refreshContactList = value; }
        }

        public static FormReplyEmail EmailReplyForm
        {
            get { return m_emailReplyForm; }
            set { m_emailReplyForm = value; }
        }
        public static FormComposeEmail EmailComposeForm
        {
            get { return m_emailComposeForm; }
            set { m_emailComposeForm = value; }
        }
        public static FormNewEmailReader EmailNewEmailReader
        {
            get { return m_emailNewEmailReader; }
            set { m_emailNewEmailReader = value; }
        }
        public static FormEmail EmailOldEmailReader
        {
            get { return m_emailOldEmailReader; }
            set { m_emailOldEmailReader = value; }
        }
        public static bool WorryAboutDangerousKeys
        {
            get { return m_worryAboutDangerousKeys; }
            set { m_worryAboutDangerousKeys = value; }
        }
        /// <summary>
        /// Deletes program settings, every user directory, and the numbered log files in the
        /// Logs folder.
        /// </summary>
        public static void ClearAllSettings()
        {
            // CleanOutOldLogFilesAndProgramSettings  
            if (File.Exists("Admin\\program_settings.xml"))
            {
                // Program settings are removed first, so the next LoadProgramSettings finds no
                // file and rebuilds defaults.
                File.Delete("Admin\\program_settings.xml");
            }
            // delete user directories
            if (Directory.Exists("users"))
            {
                // Recursive delete, so every user's files and subfolders go at once.
                Directory.Delete("users", true);
            }
            // delete log files
            String logFile = "Logs\\logfile.txt";
            // Deletes logfile.txt, then logfile1.txt, logfile2.txt and so on, and stops at the
            // first missing number, so files after a gap stay. Only the logfile and admin_logfile
            // series are handled here; the errors, POST_logfile and DownloadSentMail_logfile
            // series are left in place.
            int counter = 1;
            while (File.Exists(logFile))
            {
                File.Delete(logFile);
                logFile = "Logs\\logfile" + counter.ToString() + ".txt";
                counter++;
            }
            logFile = "Logs\\admin_logfile.txt";
            counter = 1;
            while (File.Exists(logFile))
            {
                File.Delete(logFile);
                logFile = "Logs\\admin_logfile" + counter.ToString() + ".txt";
                counter++;
            }


        }
        // Load Program Settings
        public static bool LoadProgramSettings()
        {
            // Returns false when the file cannot be read or fails ConfirmInitialize. A missing file
            // is replaced by defaults and saved before Load runs.
            Global.Log("Global.LoadProgramSettings: Attempting to load Program Settings...");
            // On success the deserialized object is stored straight into m_currentProgramSettings.
            // If ConfirmInitialize then reports false, the method returns before Load, but the
            // object stays in the field.
            System.Xml.Serialization.XmlSerializer x = new XmlSerializer(typeof(ProgramSettings));
            if (File.Exists("Admin\\program_settings.xml"))
            {
                try
                {
                    using (FileStream fs = new FileStream("Admin\\program_settings.xml", FileMode.Open))
                    {
                        m_currentProgramSettings = (ProgramSettings)x.Deserialize(fs);
                    }
                    if (m_currentProgramSettings.ConfirmInitialize())
                    {
                        Global.Log("Global.LoadProgramSettings: Successfuly loaded program settings file: Admin\\program_settings.xml");
                    }
                    else
                    {
                        Global.Log("Global.LoadProgramSettings: Error confirming the initialization of the program settings : Admin\\program_settings.xml");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Global.Log("Global.LoadProgramSettings: Error loading settings file: Admin\\program_settings.xml" + ex.Message, true);
                    return false;
                }

            }
            else
            {
                Log("Global.LoadProgramSettings: ProgramSettings.xml does not exist, creating it from scratch.");
                // The new defaults are written at once. SaveSettings also saves the empty UserData
                // that MakeSettings created.
                MakeSettings();
                SaveSettings();
                Log("Created new configuration file from default config.");
            }
            // Load runs on both successful paths, for a file that was read and for a newly created
            // default.
            m_currentProgramSettings.Load();
            return true;
        }
        public static void MakeSettings()
        {
            // Starts from ProgramSettings.Instance and overwrites a fixed set of values. These are
            // single user, log everything, the major.minor version, launch at Windows start, the
            // watcher, large cursor and caret, wallpaper, usage statistics, exit to Windows on
            // shutdown, disabled keys and an empty audio input device.
            Global.CurrentProgramSettings = ProgramSettings.Instance;
            Global.CurrentProgramSettings.MaxUserCount = 1;

            Global.CurrentProgramSettings.LogEverything = true;
            Global.CurrentProgramSettings.Version = GetMajorMinorVersionOnly();
            Global.CurrentProgramSettings.StartFenveRenWhenWindowsStarts = true;
            Global.CurrentProgramSettings.UseFenveRenWatcher = true;
            Global.CurrentProgramSettings.UseLargeCursorCaret = true;
            Global.CurrentProgramSettings.UseLargeMouseCursor = true;
            Global.CurrentProgramSettings.UseWallpaperFenveRenStyle = true;
            Global.CurrentProgramSettings.RecordUsageStatistics = true;
            Global.CurrentProgramSettings.ShutDownMode = ProgramSettings.ShutDownOptions.ExitToWindows;
            Global.CurrentProgramSettings.DisableKeys = true;
            Global.CurrentProgramSettings.AudioInputDevice = "";

            // Replaces any logged-in user with a blank UserData, so the next
            // SaveCurrentUserSettings writes that blank object.
            Global.CurrentUserData = new UserData();

        }
        internal static void CreateSettingsFromScratch()
        {
            // The order matters: the old files are deleted first, defaults are built next, and
            // only the program settings are saved. Unlike SaveSettings, the blank user data is not
            // written.
            ClearAllSettings();
            MakeSettings();
            SaveProgramSettings();
        }
        public static void SaveSettings()
        {
            // Program settings are saved before the current user. Either step is skipped when its
            // object is null.
            SaveProgramSettings();
            SaveCurrentUserSettings();

        }
        public static void SaveProgramSettings()
        {
            if (m_currentProgramSettings != null)
            {
                m_currentProgramSettings.Save();
            }
        }
        public static void SaveCurrentUserSettings()
        {
            if (Global.m_currentUserData != null)
            {
                Global.m_currentUserData.Save();
            }
        }

        public static bool CreateAllUserDirectories(string userDirectoryPath)
        {
            Log("Global - Creating all user directories inside " + userDirectoryPath, false, ProgramSettings.LogLevels.INFO);
            string[] toCreate = {   userDirectoryPath,
                                    userDirectoryPath + "Contacts\\",
                                    userDirectoryPath + "Contacts\\Recycled\\",
                                    userDirectoryPath + "Emails\\",
                                    userDirectoryPath + "Emails\\Recycled\\",
                                    userDirectoryPath + "Emails\\Outbox\\",
                                    userDirectoryPath + "Emails\\Sent Messages\\",
                                    userDirectoryPath + "Emails\\Control History\\",
                                    userDirectoryPath + "Emails\\Junk\\",
                                    userDirectoryPath + "Emails\\Voicemail\\",
                                    userDirectoryPath + "Emails\\Downloaded Sent Messages\\",
                                    userDirectoryPath + "Emails\\Downloaded Sent Messages\\Attachments\\",
                                    userDirectoryPath + "Photos\\",
                                    userDirectoryPath + "Photos\\Originals\\",
                                    userDirectoryPath + "Photos\\Optimized\\",
                                    userDirectoryPath + "Photos\\Recycled\\",
                                    userDirectoryPath + "Photos\\Thumbnails\\"};

            foreach (string curDir in toCreate)
            {
                if (!Directory.Exists(curDir))
                {
                    // Each missing directory gets up to five attempts, with a one-second sleep
                    // after every failure. Trace: failures 1 to 4 leave triesLeft at 4, 3, 2, 1
                    // and retry; the fifth failure reaches 0, logs "Giving up" and moves to the
                    // next directory. The method returns true whether or not every directory was
                    // created.
                    int triesLeft = 5;
                    bool tryAgain = false;
                    do
                    {
                        try
                        {
                            Directory.CreateDirectory(curDir);
                            tryAgain = false;
                        }
                        catch (Exception)
                        {
                            triesLeft--;
                            Global.Log("Global - CreateAllUserDirectories - Couldn't create the directory " + curDir, true);
                            if (triesLeft == 0)
                            {
                                Global.Log("Global - CreateAllUserDirectories - Giving up...", true);
                                tryAgain = false;
                            }
                            else
                            {
                                Global.Log("Global - CreateAllUserDirectories - Try # " + triesLeft + ". Trying again in 10 seconds...", true);
                                tryAgain = true;
                            }
                            System.Threading.Thread.Sleep(1000);
                        }
                    } while (tryAgain);
                }
            }
            return true;
        }

        public static void EraseAllUsers()
        {
            // Each directory path is passed as a user name. LoadUserData matches it exactly,
            // and a null result is skipped by EraseCurrentUser.
            List<string> userDirs = GetUserDirectories();
            // Each path from GetUserDirectories is in the exact "Users\\name\\" form that
            // LoadUserData matches, so every listed user with a readable settings file is loaded
            // and erased.
            foreach (string userDir in userDirs)
            {
                UserData curData = LoadUserData(userDir);
                EraseCurrentUser(curData);
            }
        }
        public static void EraseCurrentUser(UserData currentUserData)
        {
            //delete the photos they have
            //reset their email data
            //erase their contact lists
            if (currentUserData != null)
            {
                // Clears every tracking list and dictionary on the user object first. The Save at
                // the end writes those emptied collections back to disk.
                Global.Log("Global - EraseCurrentUser - Trying to erase " + currentUserData.UserDirectoryPath);
                currentUserData.DownloadedEmailIdList.Clear();
                currentUserData.DownloadedEmailUnreadList.Clear();
                currentUserData.EmailHasBeenDeleted.Clear();
                currentUserData.ProblemEmailIdList.Clear();
                currentUserData.EmailHasBeenRepliedTo.Clear();
                currentUserData.EmailReplyDate.Clear();
                currentUserData.PhotosHaveBeenDeleted.Clear();
                currentUserData.DownloadTheseEmailsLast.Clear();
                currentUserData.DownloadedSentMessages.Clear();
                currentUserData.ProblemSentEmailMessagesList.Clear();
                currentUserData.BookmarkList.Clear();
                // Only files directly inside these folders are deleted. Subfolders such as
                // Emails\Outbox, Emails\Sent Messages, Emails\Recycled, Contacts\Recycled and
                // Photos\Recycled are left alone. Directory.GetFiles throws if one of these
                // folders is missing, and that exception is not caught here.
                string[] toDelete = {   currentUserData.UserDirectoryPath + "Emails\\", 
                                        currentUserData.UserDirectoryPath + "Emails\\Junk\\",
                                        currentUserData.UserDirectoryPath + "Emails\\Voicemail\\",
                                        currentUserData.UserDirectoryPath + "Contacts\\",
                                        currentUserData.UserDirectoryPath + "Photos\\Originals\\",
                                        currentUserData.UserDirectoryPath + "Photos\\Optimized\\",
                                        currentUserData.UserDirectoryPath + "Photos\\Thumbnails\\"};

                foreach (string curDir in toDelete)
                {
                    foreach (string messageFile in Directory.GetFiles(curDir, "*"))
                    {
                        try
                        {
                            // The check is on the whole path, so any file whose name contains
                            // UnknownContact.png is kept. A failed delete of a single file is
                            // logged, and the loop continues.
                            if (!messageFile.Contains("UnknownContact.png"))
                            {
                                File.Delete(messageFile);
                            }
                        }
                        catch (Exception)
                        {
                            Global.Log("EraseCurrentUser - Error while trying to delete file " + messageFile, true);
                        }
                    }
                }
                {
                    {
                        {
                            // The POST queue folders are relative to the working directory. Queued
                            // files are matched by name prefix: the user's address with characters
                            // that are invalid in file names removed, followed by anything.
                            string[] inboxFiles = {"Admin\\POST_queue\\", "Admin\\POST_queue\\Sent\\"};
                            string escapedEmail = Email.RemoveInvalidFilenameCharacters(currentUserData.EmailAddress);
                            foreach (string dir in inboxFiles)
                            {
                                foreach (string file in Directory.GetFiles(dir, escapedEmail + "*"))
                                {
                                    try
                                    {
                                        File.Delete(file);
                                    }
                                    catch (Exception)
                                    {
                                        Global.Log("Global - EraseCurrentUser - Error while trying to delete the file " + file, true);
                                    }
                                }
                            }
                            // Persists the cleared collections, so an erased user stays empty
                            // after a restart.
                            currentUserData.Save();
                        }
                    }
                }
            }
        }
        public static List<string> GetUserDirectories()
        {

            try
            {

                List<string> realDirs = new List<string>();
                string[] dirs = Directory.GetDirectories(CurrentProgramPath + "Users\\");
                foreach (string dir in dirs)
                {
                    DirectoryInfo info = new DirectoryInfo(dir);
                    realDirs.Add("Users\\" + info.Name + "\\"); //chop off the .\
                }
                return realDirs;
            }
            catch (Exception e)
            {
                Global.Log("Global - GetUserDirectories - Can't find " + CurrentProgramPath + "Users\\. Error = " + e.Message, true);
                return new List<string>();
            }
        }


        public static UserData LoadUserData(string userName)
        {
            string settingsFile = "";
            string bookmarksFile = "";
            string stateInfoFile = "";
            string validationSentMailFile = "";
            string nonSyncFile = "";
            string junkMailFile = "";

            if ((userName != null) &&
                (userName != ""))
            {
                bool userFound = false;
                Log("Global - LoadUserData - Trying to find user " + userName, false, ProgramSettings.LogLevels.INFO);
                foreach (string path in GetUserDirectories())
                {
                    if (path == userName)
                    {
                        userFound = true;
                        settingsFile = path + "user_settings.xml";
                        bookmarksFile = path + "user_bookmarks.xml";
                        stateInfoFile = path + "user_state_info.xml";
                        validationSentMailFile = path + "user_validation_sent_mail.xml";
                        nonSyncFile = path + "user_no_sync_settings.xml";
                        junkMailFile = path + "user_junk_mail.xml";
                        break;
                    }
                }
                if (!userFound)//try guest login
                {
                    // The guest folder does not need to be in the listing. It is recognised only
                    // as "Users\\" followed by GUEST_USER_DIRECTORY, with a backslash added before
                    // each file name, so that setting is expected without a trailing backslash.
                    // Reading it requires loaded settings.
                    if (userName == "Users\\" + CurrentProgramSettings.GUEST_USER_DIRECTORY)
                    {
                        settingsFile = userName + "\\user_settings.xml";
                        bookmarksFile = userName + "\\user_bookmarks.xml";
                        stateInfoFile = userName + "\\user_state_info.xml";
                        validationSentMailFile = userName + "\\user_validation_sent_mail.xml";
                        nonSyncFile = userName + "\\user_no_sync_settings.xml";
                        junkMailFile = userName + "\\user_junk_mail.xml";
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            else
            {
                // With no name given, a user is loaded only when exactly one user folder exists.
                // Zero folders or two or more give null.
                List<string> existingUsers = GetUserDirectories();
                if (existingUsers.Count == 1)
                {
                    settingsFile = existingUsers[0] + "user_settings.xml";
                    bookmarksFile = existingUsers[0] + "user_bookmarks.xml";
                    stateInfoFile = existingUsers[0] + "user_state_info.xml";
                    validationSentMailFile = existingUsers[0] + "user_validation_sent_mail.xml";
                    nonSyncFile = existingUsers[0] + "user_no_sync_settings.xml";
                    junkMailFile = existingUsers[0] + "user_junk_mail.xml";
                }
                else
                {
                    return null;
                }
            }
            Global.Log("LoadUserSettings: Found username: " + userName, false, ProgramSettings.LogLevels.INFO);
            // A null result from here means the settings file was missing or failed validation,
            // even though a user folder was found.
            return LoadUserDataFromFiles(userName, settingsFile, bookmarksFile, stateInfoFile, validationSentMailFile, nonSyncFile, junkMailFile);
        }

        public static UserData LoadUserDataFromFiles(string userName, string userSettingsPath, string userBookmarksPath, string userStateInfoPath, string userValidationSentMailPath,
            string userNonSynchronizedDataPath, string userJunkMailPath)
        {
            UserData u = new UserData();
            u.userSettings = null;
            u.userBookmarks = null;
            u.userStateInfo = null;

            // Only the settings file is required. If it is missing or invalid, the whole user is
            // rejected with null. The state, bookmarks and non-synchronized files are loaded only
            // after it succeeds.
            u.userSettings = LoadUserSettingsFile(userSettingsPath);
            if (u.userSettings != null)
            {
                u.userStateInfo = LoadUserStateInfoFile(userStateInfoPath);
                u.userBookmarks = LoadUserBookmarksFile(userBookmarksPath);
                u.userNonSyncData = LoadUserNonSynchronizedDataFromFile(userNonSynchronizedDataPath);
                // If any of the three secondary files is missing or unreadable, the fields are
                // initialized, user fields are copied across the files and everything is saved,
                // which recreates the missing files.
                if (u.userStateInfo == null || u.userBookmarks == null || u.userNonSyncData == null)
                {
                    u.InitializeFields();
                    u.DuplicateUserFieldsAcrossFiles();
                    u.Save();
                }
            }
            else
            {
                return null;
            }
            return u;
        }
        public static UserSettings LoadUserSettingsFromString(string userSettingsFile)
        {
            try
            {
                UserSettings returnObj = null;
                // UTF-8, the encoding the settings XML declares.
                Stream myStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(userSettingsFile));
                // The string is turned into UTF-8 bytes in memory. A parse error, or any other
                // exception, logs the whole input and gives null; a failed ConfirmInitialize also
                // gives null through the callee.
                returnObj = LoadUserSettingsFile(myStream);
                return returnObj;
            }
            catch (Exception)
            {
                Global.Log("Global - LoadUserSettingsFromString - Failure to load from file: " + userSettingsFile, true);
                return null;
            }
        }
        private static UserSettings LoadUserSettingsFile(Stream fs)
        {
            UserSettings returnObj = null;
            XmlSerializer x = new XmlSerializer(typeof(UserSettings));
            try
            {
                // Rewinds when the stream supports seeking; the exception from a non-seekable
                // stream is ignored. Deserialization errors are not caught here and reach the
                // caller.
                fs.Seek(0, SeekOrigin.Begin);
            }
            catch (Exception)
            {
            }
            returnObj = (UserSettings)x.Deserialize(fs);
            // Validation failure returns null without throwing, so the file-based caller treats it
            // as a successful read and does not retry.
            if (returnObj.ConfirmInitialize())
            {
                return returnObj;
            }
            return null;
        }
        private static UserSettings LoadUserSettingsFile(string userSettingsPath)
        {
            UserSettings returnObj = null;
            // A missing file returns null at once, without any retries.
            if (File.Exists(userSettingsPath))
            {
                int curAttempt = 0;
                bool tryLoadUserSettings = true;
                // Up to ten attempts with 150 ms between them, which covers a file briefly held by
                // another writer. The first attempt that does not throw ends the loop, even if it
                // produced null.
                do
                {
                    FileStream fs = null;
                    try
                    {
                        fs = new FileStream(userSettingsPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                        returnObj = LoadUserSettingsFile(fs);
                        // Closed and set to null here so the finally block does not close it a
                        // second time.
                        fs.Close();
                        fs = null;
                        Global.Log("Global - LoadUserSettings - Successfuly loaded USER settings file: " + userSettingsPath, false, ProgramSettings.LogLevels.TRACE);
                        tryLoadUserSettings = false;
                    }
                    catch (Exception ex)
                    {
                        Global.Log("Global - LoadUserSettings - Error loading user file: " + userSettingsPath + ex.Message, true);
                        curAttempt++;
                        Global.Log("Global - LoadUserSettings - Attempt # " + curAttempt, true);
                        System.Threading.Thread.Sleep(150);
                    }
                    finally
                    {
                        if (fs != null)
                        {
                            fs.Close();
                            fs = null;
                        }
                    }
                } while (tryLoadUserSettings && curAttempt < 10);
                // curAttempt reaches 10 only when every attempt threw. ShutDown then ends the
                // process, so null is returned only if a shutdown was already under way.
                if (curAttempt == 10)
                {
                    Global.Log("Global - LoadUserSettings - Still unable to load the user settings file...giving up.", true);
                    ShutDown(false, true);
                }
            }
            return returnObj;
        }

        // load user bookmarks file
        public static UserBookmarks LoadUserBookmarksFile(string userBookmarksPath)
        {
            // Same ten-attempt, 150 ms retry pattern as the settings loader, with a shutdown when
            // all attempts fail. A missing file returns null, which makes LoadUserDataFromFiles
            // rebuild the bookmarks.
            UserBookmarks returnObj = null;
            XmlSerializer x = new XmlSerializer(typeof(UserBookmarks));
            if (File.Exists(userBookmarksPath))
            {
                int curAttempt = 0;
                bool tryLoadUserBookmarks = true;
                do
                {
                    FileStream fs = null;
                    try
                    {
                        fs = new FileStream(userBookmarksPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                        Stream myStream = fs;
                        // The first attempt parses the raw file. Every retry first passes the
                        // content through RemoveEscapeCharactersFromStream, so a file with escaped
                        // backslashes or line breaks can still be read.
                        if (curAttempt > 0)
                        {
                            myStream = RemoveEscapeCharactersFromStream(myStream);
                        }
                        returnObj = (UserBookmarks)x.Deserialize(myStream);
                        // The result of ConfirmInitialize is ignored here; only an exception from
                        // it causes a retry.
                        returnObj.ConfirmInitialize();
                        Global.Log("Global - LoadUserBookmarksFile - Successfuly loaded user Bookmarks file: " + userBookmarksPath, false, ProgramSettings.LogLevels.TRACE);
                        tryLoadUserBookmarks = false;
                    }
                    catch (Exception ex)
                    {
                        Global.Log("Global - LoadUserBookmarksFile - Error loading user file: " + userBookmarksPath + ex.Message, true);
                        curAttempt++;
                        Global.Log("Global - LoadUserBookmarksFile - Attempt # " + curAttempt, true);
                        System.Threading.Thread.Sleep(150);
                    }
                    finally
                    {
                        if (fs != null)
                        {
                            fs.Close();
                            fs = null;
                        }
                    }
                } while (tryLoadUserBookmarks && curAttempt < 10);
                if (curAttempt == 10)
                {
                    Global.Log("Global - LoadUserBookmarksFile - Still unable to load the user bookmarks file...giving up.", true);
                    ShutDown(false, true);
                }
            }
            return returnObj;
        }
        //load user nonsync data file
        public static UserNonSynchronizedData LoadUserNonSynchronizedDataFromFile(string userNonSynchronizedDataFile)
        {
            // Ten attempts with 150 ms pauses, but unlike the other loaders it never shuts down.
            // After ten failures it returns whatever returnObj holds, which is null if every
            // deserialization failed.
            UserNonSynchronizedData returnObj = null;
            XmlSerializer x = new XmlSerializer(typeof(UserNonSynchronizedData));
            if (File.Exists(userNonSynchronizedDataFile))
            {
                int curAttempt = 0;
                bool tryUserNonSyncData = true;
                do
                {
                    try
                    {
                        using (FileStream fs = new FileStream(userNonSynchronizedDataFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            returnObj = (UserNonSynchronizedData)x.Deserialize(fs);
                        }
                        // If deserialization succeeded but ConfirmInitialize throws, the loop
                        // retries while returnObj keeps the last deserialized object.
                        returnObj.ConfirmInitialize();
                        Global.Log("Global - LoadUserNonSynchronizedDataFromFile - Successfuly loaded UserNonSynchronizedData file: " + userNonSynchronizedDataFile, false, ProgramSettings.LogLevels.TRACE);
                        tryUserNonSyncData = false;
                    }
                    catch (Exception ex)
                    {
                        Global.Log("Global - LoadUserNonSynchronizedDataFromFile - Error loading user file: " + userNonSynchronizedDataFile + ex.Message, true);
                        curAttempt++;
                        Global.Log("Global - LoadUserNonSynchronizedDataFromFile - Attempt # " + curAttempt, true);
                        System.Threading.Thread.Sleep(150);
                    }
                } while (tryUserNonSyncData && curAttempt < 10);
            }
            return returnObj;
        }

        public static Stream RemoveEscapeCharactersFromStream(Stream s)
        {
            try
            {
                // Rewinds when possible. Reading Length below still needs a seekable stream and
                // throws otherwise.
                s.Seek(0, SeekOrigin.Begin);
            }
            catch (Exception)
            { }
            // An empty stream gives null, which LoadUserStateInfoStream turns into a null result.
            if (s.Length > 0)
            {
                byte[] bytes = new byte[s.Length];
                s.Read(bytes, 0, (int)s.Length);
                string str = Encoding.UTF8.GetString(bytes);
                str = str.Trim();
                // Line breaks are removed everywhere, including inside element text, not only
                // between tags.
                str = str.Replace("\n", String.Empty);
                str = str.Replace("\r", String.Empty);
                // Regex.Unescape is applied repeatedly until no double backslash remains, and then
                // every remaining single backslash is doubled. Trace: the text a\\\\b (four
                // backslashes) becomes a\\b, then a\b, and leaves the loop as a\\b (two
                // backslashes). An escape sequence that Regex.Unescape does not recognise throws,
                // and that exception is not caught here.
                do
                {
                    str = System.Text.RegularExpressions.Regex.Unescape(str);
                } while (str.Contains("\\\\"));
                str = str.Replace(@"\", @"\\");
                return new MemoryStream(Encoding.UTF8.GetBytes(str));
            }
            return null;
        }

        public static UserStateInfo LoadUserStateInfoStream(Stream s)
        {
            // Unlike the file loader, every incoming stream is cleaned before it is parsed, not
            // only on retry.
            s = RemoveEscapeCharactersFromStream(s);
            if (s == null)
            { return null; }
            UserStateInfo returnObj = null;
            XmlSerializer x = new XmlSerializer(typeof(UserStateInfo));
            try
            {
                s.Seek(0, SeekOrigin.Begin);
            }
            catch (Exception)
            { }
            try
            {
                // A corrupt or invalid stream is logged and null is returned.
                // MergeUserStateInfoFile then does nothing.
                returnObj = (UserStateInfo)x.Deserialize(s);
                returnObj.ConfirmInitialize();
                return returnObj;
            }
            catch (Exception ex) // If xml is corrupt we ignore file and download all messages
            {
                Global.Log("UserStateInfo constructor - Could not load from Stream! Error = " + ex.Message, true);
            }
            return null;
        }

        public static UserStateInfo LoadUserStateInfoFile(string userStateInfoPath)
        {
            // Same pattern as the other file loaders: ten attempts 200 ms apart, and ShutDown
            // after ten failures. An exception from ConfirmInitialize also counts as a failed
            // attempt.
            UserStateInfo returnObj = null;
            XmlSerializer x = new XmlSerializer(typeof(UserStateInfo));
            if (File.Exists(userStateInfoPath))
            {
                int curAttempt = 0;
                bool tryUserStateInfo = true;
                do
                {
                    FileStream fs = null;
                    try
                    {
                        fs = new FileStream(userStateInfoPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                        returnObj = (UserStateInfo)x.Deserialize(fs);
                        returnObj.ConfirmInitialize();
                        Global.Log("Global - LoadUserStateInfoFile - Successfuly loaded UserStateInfo file: " + userStateInfoPath, false, ProgramSettings.LogLevels.TRACE);
                        tryUserStateInfo = false;
                    }
                    catch (Exception ex)
                    {
                        Global.Log("Global - LoadUserStateInfoFile - Error loading user file: " + userStateInfoPath + ex.Message, true);
                        curAttempt++;
                        Global.Log("Global - LoadUserStateInfoFile - Attempt # " + curAttempt, true);
                        System.Threading.Thread.Sleep(200);
                    }
                    finally
                    {
                        if (fs != null)
                        {
                            fs.Close();
                        }
                        fs = null;
                    }
                } while (tryUserStateInfo && curAttempt < 10);
                if (curAttempt == 10)
                {
                    Global.Log("Global - LoadUserStateInfoFile - Still unable to load the UserStateInfo file...giving up.", true);
                    ShutDown(false, true);
                }
            }
            return returnObj;
        }

        public static void MergeUserStateInfoFile(string userDirectoryPath, string userStateInfoFilePath, string userEmail, Stream newUserStateFile)
        {
            // Reads the incoming state from a stream. If it cannot be parsed, nothing is changed.
            UserStateInfo newUserStateInfo = LoadUserStateInfoStream(newUserStateFile);
            if (newUserStateInfo != null)
            {
                // If the incoming state belongs to the logged-in user, the in-memory objects are
                // updated. Marked photos are deleted through the current-user path, the email list
                // form is asked to resync, the state is saved and the main menu is notified of new
                // mail.
                if (CurrentUserData != null && CurrentUserData.EmailAddress == userEmail)
                {
                    MergeUserStateInfoFiles(CurrentUserData.userStateInfo, newUserStateInfo);
                    DeleteMarkedPhotosForUser(userDirectoryPath, userEmail, CurrentUserData.PhotosHaveBeenDeleted);
                    if (EmailsForm != null)
                    {
                        EmailsForm.DelegateSynchronizeEmailListWithUserStateInfo();
                    }
                    CurrentUserData.userStateInfo.Save();
                    FormMainMenu.NewEmailFound();
                    return;
                }
                // For any other user, the state file is read from disk, merged, and applied to
                // that user's photo folders and email XML files.
                UserStateInfo curUserStateInfo = LoadUserStateInfoFile(userStateInfoFilePath);
                if (curUserStateInfo != null)
                {
                    MergeUserStateInfoFiles(curUserStateInfo, newUserStateInfo);
                    DeleteMarkedPhotosForUser(userDirectoryPath, userEmail, curUserStateInfo.PhotosHaveBeenDeleted);
                    UpdateEmailsForNotLoggedInUser(userDirectoryPath, curUserStateInfo);
                    // The merged state is attached to ThreadCheckEmail.checkEmailForThisUser and
                    // saved through it, so that object must be set whenever this branch runs.
                    ThreadCheckEmail.checkEmailForThisUser.userStateInfo = curUserStateInfo;
                    ThreadCheckEmail.checkEmailForThisUser.userStateInfo.Save();
                }
            }
        }

        public static void MergeUserStateInfoFiles(UserStateInfo curUserStateInfo, UserStateInfo newUserStateInfo)
        {
            // Replaces rather than combines: each assigned field takes the incoming value as a
            // whole, so local entries missing from the incoming state are lost. Fields not
            // assigned here keep their local values, and Dirty is cleared so the merged state is
            // not treated as a local change.
            curUserStateInfo.DownloadedEmailUnreadList = newUserStateInfo.DownloadedEmailUnreadList;
            curUserStateInfo.EmailAddress = newUserStateInfo.EmailAddress;
            curUserStateInfo.EmailHasBeenDeleted = newUserStateInfo.EmailHasBeenDeleted;
            curUserStateInfo.EmailHasBeenRepliedTo = newUserStateInfo.EmailHasBeenRepliedTo;
            curUserStateInfo.EmailReplyDate = newUserStateInfo.EmailReplyDate;
            curUserStateInfo.LastSyncDateTime = newUserStateInfo.LastSyncDateTime;
            curUserStateInfo.PhotosHaveBeenDeleted = newUserStateInfo.PhotosHaveBeenDeleted;
            curUserStateInfo.ProblemEmailIdList = newUserStateInfo.ProblemEmailIdList;
            curUserStateInfo.UserDirectoryPath = newUserStateInfo.UserDirectoryPath;
            curUserStateInfo.Dirty = false;
        }

        public static void UpdateEmailsForNotLoggedInUser(string userDirectoryPath, UserStateInfo curUserStateInfo)
        {
            // Processes only the *.xml files directly inside the user's Emails folder. A file that
            // cannot be deserialized is logged and skipped.
            foreach (string emailFile in Directory.GetFiles(userDirectoryPath + "Emails\\", "*.xml"))
            {
                Email email = null;
                try
                {
                    email = Email.Deserialize(emailFile);
                }
                catch (Exception ex)
                {
                    Global.Log("Thread " + System.Threading.Thread.CurrentThread.ManagedThreadId + " Global - UpdateEmailsForNotLoggedInUser - Error while trying to load email (" + emailFile + ". Error = " + ex.Message, true);
                    continue;
                }
                bool changed = false;
                // An unread email that is absent from the incoming unread list is marked read. An
                // email that is already read is never marked unread again here.
                if (email.UnRead && !curUserStateInfo.DownloadedEmailUnreadList.ContainsKey(email.EmailUID))
                {
                    email.UnRead = false;
                    changed = true;
                }
                // Any email with a reply date in the state is marked replied with that date. The
                // email file is saved only when one of the two changes was made.
                if (curUserStateInfo.EmailReplyDate.ContainsKey(email.EmailUID))
                {
                    email.Replied = true;
                    email.DateReplied = curUserStateInfo.EmailReplyDate[email.EmailUID];
                    changed = true;
                }
                if (changed)
                {
                    email.Save();
                }
                // Recycling happens after the save, so an email that is both updated and marked
                // deleted is written once and then moved.
                if (curUserStateInfo.EmailHasBeenDeleted.ContainsKey(email.EmailUID))
                {
                    Global.Log("Global - UpdateEmailsForNotLoggedInUser - Email " + email.EmailUID + " has been found that should be deleted. Removing now.", false, ProgramSettings.LogLevels.INFO);
                    Emails.RecycleEmail(email, userDirectoryPath);
                }
            }
        }

        public static void DeleteMarkedPhotosForUser(string userDirectoryPath, string emailAddress, SerializableDictionary<string, bool> deletedPhotos)
        {
            Global.Log("Global - DeleteMarkedPhotosForUser - Attempting to delete all photos marked in the user state info dictionary not already deleted.", false, ProgramSettings.LogLevels.INFO);
            // The logged-in user's photos go through DeletePhotoForCurrentUser, which defers some
            // deletions; other users' photos are deleted at once. The log line is written only
            // when something was found.
            if (CurrentUserData != null && CurrentUserData.EmailAddress == emailAddress)
            {
                foreach (string photo in deletedPhotos.Keys)
                {
                    if (DeletePhotoForCurrentUser(photo, true))
                    {
                        Global.Log("Global - DeleteMarkedPhotosForUser - Attempting to delete " + photo, false, ProgramSettings.LogLevels.INFO);
                    }
                }
            }
            else
            {
                foreach (string photo in deletedPhotos.Keys)
                {
                    if (DeletePhotoForInactiveUser(userDirectoryPath, photo, true))
                    {
                        Global.Log("Global - DeleteMarkedPhotosForUser - Attempting to delete " + photo, false, ProgramSettings.LogLevels.INFO);
                    }
                }
            }
        }

        private static bool IsPlainFileName(string fileName)
        {
            // Rejects null or empty names, names with any invalid file-name character (which
            // includes both path separators and the colon), and "." or "..". An accepted name
            // therefore adds exactly one file-name segment to the folder it is appended to.
            return !String.IsNullOrEmpty(fileName) &&
                fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
                fileName != "." && fileName != "..";
        }

        public static bool DeletePhotoForCurrentUser(string fileName, bool bSupressWarnings)
        {
            bool deletedSomething = false;
            if (CurrentUserData == null)
            {
                return false;
            }
            if (!IsPlainFileName(fileName))
            {
                Global.Log("Global - DeletePhotoForCurrentUser - Ignoring photo name that is not a plain file name: " + fileName, true);
                return false;
            }
            // Thumbnail and optimized copies are not deleted now. They are added to
            // FilesToDeleteOnStartupQueue and still count as deleted.
            string photoPath = CurrentUserData.UserDirectoryPath + "Photos\\Thumbnails\\" + fileName;
            if (File.Exists(photoPath))
            {
                CurrentProgramSettings.FilesToDeleteOnStartupQueue.Add(photoPath);
                deletedSomething = true;
            }
            photoPath = CurrentUserData.UserDirectoryPath + "Photos\\Optimized\\" + fileName;
            if (File.Exists(photoPath))
            {
                CurrentProgramSettings.FilesToDeleteOnStartupQueue.Add(photoPath);
                deletedSomething = true;
            }
            // The original copy is built from the absolute program path and deleted now, with
            // errors logged only when warnings are not suppressed. The copy in the pictures folder
            // used by the screensaver is handled the same way below.
            photoPath = CurrentProgramPath + CurrentUserData.UserDirectoryPath + "Photos\\Originals\\" + fileName;
            try
            {
                if (File.Exists(photoPath))
                {
                    File.Delete(photoPath);
                    deletedSomething = true;
                }
            }
            catch (Exception ex)
            {
                if (!bSupressWarnings)
                {
                    Global.Log(ex.Message, true);
                }
            }
            photoPath = Photos.GetMyPicturesPath() + fileName;
            try
            {
                if (File.Exists(photoPath))
                {
                    File.Delete(photoPath);
                    deletedSomething = true;
                }
            }
            catch (Exception ex)
            {
                if (!bSupressWarnings)
                {
                    Global.Log(ex.Message, true);
                }
            }
            // The photos form is told to drop the name even when no file was found.
            if (PhotosForm != null)
            {
                PhotosForm.DelegateDeletePhotoFromList(fileName);
            }
            return deletedSomething;
        }

        public static bool DeletePhotoForInactiveUser(string userDirectoryPath, string fileName, bool bSupressWarnings)
        {
            // Like the current-user version, but all four copies are deleted immediately, each in
            // its own try, so one failure does not stop the others. The result is true when any
            // copy existed and was removed.
            bool deletedSomething = false;
            if (!IsPlainFileName(fileName))
            {
                Global.Log("Global - DeletePhotoForInactiveUser - Ignoring photo name that is not a plain file name: " + fileName, true);
                return false;
            }
            string photoPath = userDirectoryPath + "Photos\\Thumbnails\\" + fileName;
            try
            {
                if (File.Exists(photoPath))
                {
                    File.Delete(photoPath);
                    deletedSomething = true;
                }
            }
            catch (Exception ex)
            {
                if (!bSupressWarnings)
                {
                    Global.Log("Global - DeletePhotoForInactiveUser - Error while trying to delete the thumbnail photo " + photoPath + ". Error = " + ex.Message, true);
                }
            }
            photoPath = userDirectoryPath + "Photos\\Optimized\\" + fileName;
            try
            {
                if (File.Exists(photoPath))
                {
                    File.Delete(photoPath);
                    deletedSomething = true;
                }
            }
            catch (Exception ex)
            {
                if (!bSupressWarnings)
                {
                    Global.Log("Global - DeletePhotoForInactiveUser - Error while trying to delete the optimized photo " + photoPath + ". Error = " + ex.Message, true);
                }
            }
            photoPath = CurrentProgramPath + userDirectoryPath + "Photos\\Originals\\" + fileName;
            try
            {
                if (File.Exists(photoPath))
                {
                    File.Delete(photoPath);
                    deletedSomething = true;
                }
            }
            catch (Exception ex)
            {
                if (!bSupressWarnings)
                {
                    Global.Log("Global - DeletePhotoForInactiveUser - Error while trying to delete the original photo " + photoPath + ". Error = " + ex.Message, true);
                }
            }
            photoPath = Photos.GetMyPicturesPath() + fileName;
            try
            {
                if (File.Exists(photoPath))
                {
                    File.Delete(photoPath);
                    deletedSomething = true;
                }
            }
            catch (Exception ex)
            {
                if (!bSupressWarnings)
                {
                    Global.Log("Global - DeletePhotoForInactiveUser - Error while trying to delete the screensaver photo " + photoPath + ". Error = " + ex.Message, true);
                }
            }
            return deletedSomething;
        }

        public static bool DeleteContactForCurrentUser(Contact contact, bool bDeletedFromUI)
        {
            // The contact image is queued for deletion before anything else is checked, so it
            // stays queued even when the move below fails. CurrentUserData must be non-null.
            CurrentProgramSettings.FilesToDeleteOnStartupQueue.Add(contact.Image);
            string contactFile = contact.RelativeFilePath;
            string recycledDirectory = CurrentUserData.UserDirectoryPath + "Contacts\\Recycled\\";
            string recycledFile = recycledDirectory + contact.FileName;
            // An older recycled copy is deleted first, because File.Move throws when the
            // destination already exists. This delete is outside the try, so a failure here
            // reaches the caller.
            if (File.Exists(recycledFile))
            {
                File.Delete(recycledFile);
            }
            Global.Log("Global - DeleteContactForCurrentUser - Deleting " + contactFile + " for " + CurrentUserData.UserDirectoryPath, false, ProgramSettings.LogLevels.INFO);
            try
            {
                if (File.Exists(contactFile))
                {
                    File.Move(contactFile, recycledFile);
                    // The server is told about the deletion only after the move succeeds. The
                    // separate delete-contact message is sent only when the deletion started in
                    // the UI.
                    POSTUpdateUser.DeleteContact(CurrentUserData.EmailAddress, contact.Email);
                    if (bDeletedFromUI)
                    {
                        POSTUpdateUser.SendDeleteContactMessage(CurrentUserData.EmailAddress, contact.Email);
                    }
                }
                else
                {
                    Global.Log("Global - DeleteContactForCurrentUser - Could not find " + contactFile + " to move to recylcing.", true);
                    return false;
                }
            }
            catch (Exception ex)
            {
                Global.Log("Global - DeleteContactForCurrentUser - Error while moving " + contactFile + " to " + recycledFile + ". Error = " + ex.Message, true);
                return false;
            }
            return true;
        }

        public static bool DeleteContactForNotLoggedInUser(Contact contact, string userDirectoryPath, string userEmail)
        {
            Global.Log("Global - DeleteContactForNotLoggedInUser - Deleting Contact " + contact.Email + " for " + userDirectoryPath, false, ProgramSettings.LogLevels.INFO);
            string contactFile = contact.RelativeFilePath;
            string recycledDirectory = userDirectoryPath + "Contacts\\Recycled\\";
            // The image is moved into Recycled rather than queued. A failure is logged and the
            // contact deletion continues.
            if (File.Exists(contact.Image))
            {
                try
                {
                    FileInfo imageInfo = new FileInfo(contact.Image);
                    string recycledImage = recycledDirectory + imageInfo.Name;
                    imageInfo.MoveTo(recycledImage);
                }
                catch (Exception)
                {
                    Global.Log("Global - DeleteContactForNotLoggedInUser - Error while trying to move contact image " + contact.Image + " to recylcing. Ignoring.", true);
                }
            }
            string recycledFile = recycledDirectory + contact.FileName;
            try
            {
                if (File.Exists(contactFile))
                {
                    // An existing recycled file is not removed first, so File.Move throws in that
                    // case; this is logged and false is returned. Only the server DeleteContact
                    // update is sent for a user who is not logged in.
                    File.Move(contactFile, recycledFile);
                    POSTUpdateUser.DeleteContact(userEmail, contact.Email);
                }
                else
                {
                    Global.Log("Global - DeleteContactForNotLoggedInUser - Could not find contact " + contact.RelativeFilePath + " to move to recylcing. Ignoring.", true);
                    return false;
                }
            }
            catch (Exception)
            {
                Global.Log("Global - DeleteContactForNotLoggedInUser - Error while trying to move contact " + contact.RelativeFilePath + " to recylcing. Ignoring.", true);
                return false;
            }
            return true;
        }

        public static bool ShouldWeSendMailResponseMessageToSender(string emailUID, string sendersEmail, string responseSubjectTemplate, UserData checkEmailForThisUser)
        {
            // Two vetoes are checked in order: a sender on the ignore list, then the global
            // DisableSendingNotificationEmails setting. Otherwise the answer is true.
            if (isEmailWeShouldIgnore(sendersEmail))
            {
                Global.Log("Email - ShouldWeSendMailResponseMessageToSender - Choosing not to send a response email regarding junk from " + sendersEmail);
                return false;
            }
            if (CurrentProgramSettings.DisableSendingNotificationEmails)
            {
                Global.Log("Email - ShouldWeSendMailResponseMessageToSender - Choosing not to send a response email regarding message from " + sendersEmail + " because DisableSendingNotificationEmails is on.");
                return false;
            }
            return true;
        }

        public static bool isEmailWeShouldIgnore(string emailAddress)
        {
            emailAddress = emailAddress.ToLower();
            emailAddress = emailAddress.Trim();
            foreach (string ignoredAddress in ProgramSettings.IGNORE_THESE_EMAIL_ADDRESSES)
            {
                if (emailAddress.Contains(ignoredAddress))
                {
                    Global.Log("Email - isEmailWeShouldIgnore - Received a message from an email address we choose to ignore " + ignoredAddress);
                    return true;
                }
            }
            return false;
        }

        public static bool WaitUntilFileUnlocked(string filename)
        {
            bool fileBeingWrittenTo = true;
            int attemptCount = 0;
            // At most 20 passes. Each pass succeeds if the file can be opened for reading while
            // allowing others only to read, which fails while another handle has it open for
            // writing. A missing file never succeeds, so it returns false after 20 passes of about
            // 50 ms. A locked file costs about 250 ms per pass, so the method gives up after
            // roughly 5 seconds.
            while (fileBeingWrittenTo)
            {
                attemptCount++;
                if (attemptCount > 20)
                {
                    return false;
                }
                try
                {
                    if (File.Exists(filename))
                    {
                        using (FileStream fs = File.Open(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            fileBeingWrittenTo = false;
                        }
                        Global.Log("WaitUntilFileUnlocked() - now unlocked: " + filename, false, ProgramSettings.LogLevels.TRACE);
                    }
                }
                catch (Exception ex)
                {
                    System.Threading.Thread.Sleep(200);
                    Global.Log("WaitUntilFileUnlocked() - now locked: " + filename + ex.Message, false, ProgramSettings.LogLevels.TRACE);
                }
                System.Threading.Thread.Sleep(50);
            }
            return true;
        }

        public static void ShutDown(bool userTriggered, bool bypassRestart)
        {
            Log(" ------------- Starting SHUTDOWN Sequence...");

            // Re-entry guard. A second call while shutting down only logs and returns, which is
            // also how the loaders' ShutDown calls can return.
            if (Global.CurrentProgramState == ProgramState.ShuttingDown)
            {
                Log("Shutdown command given but we're already in shut down state!", true);
                return;
            }

            // This runs while the mail and POST threads are still alive. AbortActiveThreads comes
            // after it. It must run before the state below replaces ComposingEmail, which it checks.
            SendAnyEmailMessagesInProgressBeforeExit();

            // Set before the thread aborts and form closes that follow, so any ShutDown call made
            // during the rest of the sequence stops at the guard.
            Global.CurrentProgramState = ProgramState.ShuttingDown;

            // The update timestamp is adjusted before the settings are saved, so the change is
            // written.
            ChangeLastUpdateTimeIfNeeded();
            Global.CurrentProgramSettings.Save();
            // Threads are aborted after the settings are saved and before the forms close.
            AbortActiveThreads();

            CloseAllForms();

            if (userTriggered)
            {//called by the user
                Global.Log("ShutDown: USER requested shutdown.");
                if (Global.CurrentProgramSettings != null)
                {
                    // With a user-triggered shutdown, the configured mode decides. Going to the
                    // login screen, standby and hibernate all restart the program through the
                    // launcher unless bypassRestart is set. A full computer shutdown and the
                    // default mode run the launcher only if updates or a remote restart are
                    // pending, and then without restarting.
                    switch (Global.CurrentProgramSettings.ShutDownMode)
                    {
                        case ProgramSettings.ShutDownOptions.GoToLoginScreen:
                            {
                                RunLauncherAndRestartIfNecessary(!bypassRestart);
                                break;
                            }
                        case ProgramSettings.ShutDownOptions.StandbyComputer:
                        case ProgramSettings.ShutDownOptions.HibernateComputer:
                            {
                                RunLauncherAndRestartIfNecessary(!bypassRestart);
                                if (Global.CurrentProgramSettings.ShutDownMode == ProgramSettings.ShutDownOptions.HibernateComputer)
                                {
                                    Global.Log("ShutDown: Putting computer into hibernate mode...");
                                    // The arguments request hibernation, forcing it (true) and
                                    // leaving wake events enabled (false).
                                    System.Windows.Forms.Application.SetSuspendState(System.Windows.Forms.PowerState.Hibernate, true, false);
                                }
                                else
                                {
                                    Global.Log("ShutDown: Putting computer into standby mode...");
                                    System.Windows.Forms.Application.SetSuspendState(System.Windows.Forms.PowerState.Suspend, true, false);
                                }
                                break;
                            }
                        case ProgramSettings.ShutDownOptions.ShutDownComputer:
                            {
                                RunLauncherAndRestartIfNecessary(false);
                                Global.Log("ShutDown: User wanted a HARD SHUTDOWN!");
                                // Runs the Windows shutdown command: -s shuts down, -f forces
                                // running applications to close, and -t 0 removes the delay.
                                System.Diagnostics.Process.Start("ShutDown", "-s -f -t 0");
                                break;
                            }
                        default:
                            {
                                RunLauncherAndRestartIfNecessary(false);
                                break;
                            }
                    }
                }
            }
            else
            {
                // A shutdown that was not user-triggered restarts through the launcher. With
                // bypassRestart set, which the loaders pass after ten failures, no launcher is run
                // at all.
                if (!bypassRestart)
                {//ShutDown - Not User triggered ==> we update and restart!
                    RunLauncherAndRestartIfNecessary(true);
                    Global.Log("ShutDown: UPDATE requested shutdown.");
                }
            }
            Global.Log("ShutDown: This should be the last thing written in log file. \"Goodbye!\"");
            Global.Log("------------------------------------------------");
            Global.Log("");
            Global.Log("");
            Global.Log("");
            Application.Current.Shutdown(); //Shutsdown the OTHER forms that might be open, however, we close all forms as well.
            // Exit ends the process with code 0 immediately. The only way ShutDown returns to its
            // caller is the re-entry guard above.
            Environment.Exit(0);
        }

        private static void ChangeLastUpdateTimeIfNeeded()
        {
            // Only acts when an update is waiting. The stored time is moved forward only, never
            // back: a current timestamp that is earlier than or equal to the saved one leaves it
            // unchanged.
            if (IsDirectoryNonEmpty("Admin\\Updates\\"))
            {
                DateTime curr = Tools.GetCurrentTimestamp();
                if (curr.CompareTo(Global.CurrentProgramSettings.TimeOfLastUpdate) > 0)
                {//don't want to accidentally update to an older time
                    Global.Log("Changed update time from: " + Global.CurrentProgramSettings.TimeOfLastUpdate.ToString() + " to " + curr.ToString());
                    Global.CurrentProgramSettings.TimeOfLastUpdate = curr;
                }
            }
        }

        private static void RunLauncherAndRestartIfNecessary(bool haveTheLauncherRestartFenveRen)
        {
            // Arguments when a restart is wanted: pending updates give "restart_because_updated",
            // otherwise a remote restart request gives "restart_remote_command", otherwise
            // "restart". Without a restart: updates give "restart_because_updated_dont_restart", a
            // remote request still gives "restart_remote_command", and with neither no launcher is
            // started.
            if (haveTheLauncherRestartFenveRen)
            {
                if (IsDirectoryNonEmpty("Admin\\Updates\\"))
                {
                    RunFenveRenLauncher("restart_because_updated");
                }
                else if (Global.CurrentProgramSettings.RestartRequested)
                {
                    RunFenveRenLauncher("restart_remote_command");
                }
                else
                {
                    RunFenveRenLauncher("restart");
                }
            }
            else
            {
                if (IsDirectoryNonEmpty("Admin\\Updates\\"))
                {
                    RunFenveRenLauncher("restart_because_updated_dont_restart");
                }
                else if (Global.CurrentProgramSettings.RestartRequested)
                {
                    RunFenveRenLauncher("restart_remote_command");
                }
            }
            // Cleared on every path and saved again, because the settings Save in ShutDown has
            // already happened by this point.
            Global.CurrentProgramSettings.RestartRequested = false;
            Global.CurrentProgramSettings.Save();
        }

        private static void RunFenveRenLauncher(string commandLineArgument)
        {
            // The launcher runs hidden with no window. Its path is relative to the working
            // directory, and if the file is missing the problem is only logged and the shutdown
            // continues.
            Process myProcess = new Process();
            myProcess.StartInfo.CreateNoWindow = true;
            myProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            myProcess.StartInfo.FileName = "FenveRenLauncher.exe";
            Global.Log("ShutDown: Starting FenveRenLauncher with command: " + commandLineArgument);
            myProcess.StartInfo.Arguments = commandLineArgument;

            // The launcher will kill (and resurrect) itself as needed, so it needs to be in the binaries folder.
            if (File.Exists("FenveRenLauncher.exe"))
            {
                myProcess.Start();
            }
            else
            {
                Global.Log("Shutdown: Program Update Launcher missing! FenveRenLauncher.exe", true);
            }
        }

        private static void CloseAllForms()
        {
            // Closes the debug, login, main menu, photos, browser, email selector, contacts and
            // games forms in that order. The compose, reply and reader forms are not closed here;
            // Application.Current.Shutdown in ShutDown ends whatever remains.
            Global.Log("ShutDown: Closing all forms....");
            if (m_debugForm != null)
            {
                m_debugForm.Close();
            }
            if (m_loginForm != null)
            {
                m_loginForm.Close();
            }
            if (m_mainmenuForm != null)
            {
                m_mainmenuForm.Close();
            }
            if (m_photosForm != null)
            {
                m_photosForm.Close();
            }
            if (m_browserForm != null)
            {
                m_browserForm.Close();
            }
            if (m_emailForm != null)
            {
                m_emailForm.Close();
            }
            if (m_contactsForm != null)
            {
                m_contactsForm.Close();
            }
            if (m_gamesForm != null)
            {
                m_gamesForm.Close();
            }

        }

        static private void AbortActiveThreads()
        {
            // The admin thread is stopped with Thread.Abort. The email and POST threads are
            // stopped through their own Abort methods. A thread aborted during Log hits that
            // method's thread-abort branch.
            Global.Log("ShutDown: Aborting Admin Thread...");
            if (Global.m_threadAdminCheck != null)
            {
                Global.m_threadAdminCheck.Abort();
            }
            Global.Log("ShutDown: Aborting Email Thread...");
            ThreadCheckEmail.Abort();
            POSTing_AbortThreads(); //abort admin thread, abort POST thread
        }

        private static void SendAnyEmailMessagesInProgressBeforeExit()
        {// because we don't rid the queue when a message sits in the UI (currently composing email)
         // if the user doesn't return within X amount of seconds we log them out (without deleting queue) send whatever is in
         // the UI at the time.

            if (CurrentProgramState == ProgramState.ComposingEmail)
            {
                // Runs only while the state is ComposingEmail. Either open compose or reply form
                // sends its current text, and both send if both are open.
                if (EmailComposeForm != null)
                {
                    Global.Log("Global - ShutDown - User is composing message but idle for too long. Sending what they've written and logging out.");
                    EmailComposeForm.MessageSendUserIdleTooLong();
                }
                if (EmailReplyForm != null)
                {
                    Global.Log("Global - ShutDown - User is replying to message but idle for too long. Sending what they've written and logging out.");
                    EmailReplyForm.MessageSendUserIdleTooLong();
                }
            }
        }



        #region POST MONITOR


        public static bool POSTing_IsDone()
        {
            // With no POST thread, posting counts as done. Only the main POST thread is asked; the
            // low-priority one is not consulted.
            if (ThreadPOSTCheck == null)
            {
                return true;
            }
            return ThreadPOSTCheck.IsDone();
        }

        public static void POSTing_Finish()
        {
            // Asks both POST threads, whichever exist, to finish their queued work.
            if (ThreadPOSTCheck != null)
            {
                ThreadPOSTCheck.FinishPosting();
            }
            if (ThreadLowPriorityPOSTCheck != null)
            {
                ThreadLowPriorityPOSTCheck.FinishPosting();
            }
        }
        public static void POSTing_AbortThreads()
        {
            Global.Log("ShutDown: Aborting POST Thread....");
            if (ThreadPOSTCheck != null)
            {
                ThreadPOSTCheck.Abort();
            }
            if (ThreadLowPriorityPOSTCheck != null)
            {
                ThreadLowPriorityPOSTCheck.Abort();
            }
        }


        #endregion

        public static string Version
        {
            get { return m_version; }
            set { m_version = value; }
        }
        public static string CurrentServerBranch
        {
            get { return m_currentServerBranch; }
            set { m_currentServerBranch = value; }
        }
        public static string RelativePostDirectory
        {
            // For example, branch "Beta" with Version "3.7" gives "Beta/3.7/". HeadServerDirectory
            // below would give "Beta/Head/".
            get { return CurrentServerBranch + "/" + Version + "/"; }
        }
        public static string HeadServerDirectory
        {
            get { return CurrentServerBranch + "/Head/"; }
        }
        public static string SetCurrentServerBranch(string currentFullPathToFile)
        {
            string fullpath = currentFullPathToFile;

            // Users don't yet have the benefit of tracking when they are using a "Beta" build,
            // so there is no easy way to find it. We'll use the directory as a hint for this purpose.
            // This is a more generic code to handle this issue.
            string[] dirs = fullpath.Split(new char[] { '\\' } );
            // Walks the path segments left to right; the first segment that equals a branch name
            // wins. For example, "C:\Apps\Beta\bin" gives "Beta", and a path with no branch
            // segment gives DEFAULT_SERVER_BRANCH.
            bool binaryLocationFound = false;
            string curDir = "";
            foreach (string dir in dirs)
            {
                curDir = dir.ToLower();
                if (curDir.Length > 1)
                {
                    // Only the first letter is raised to upper case, and the rest of the original
                    // segment is kept as it was. Trace: "beta" becomes "Beta" and matches, while
                    // "BETA" stays "BETA" and does not. A one-character or empty segment is simply
                    // upper-cased.
                    curDir = dir.Substring(0,1).ToUpper() + dir.Substring(1);
                }
                else
                {
                    curDir = dir.ToUpper();
                }
                foreach (string potentialBranch in LIST_OF_SERVER_BRANCHES)
                {
                    if (potentialBranch == curDir)
                    {
                        binaryLocationFound = true;
                        curDir = potentialBranch;
                        break;
                    }
                }
                if (binaryLocationFound)
                {
                    break;
                }
            }
            if (binaryLocationFound)
            {
                return curDir;
            }
            else
            {
                return Global.DEFAULT_SERVER_BRANCH;
            } 
        }

        public static void InitializeGlobalServerBranchAndVersionSettings()
        {
            // Uses the major.minor version and the current working directory, so it must run while
            // the working directory is still the install folder.
            Version = GetMajorMinorVersionOnly();
            CurrentServerBranch = SetCurrentServerBranch(System.Environment.CurrentDirectory);
        }

        public static void DeleteEverythingInUpdateFolder()
        {
            string updatesDirectory = "Admin\\Updates\\";

            // Deletes every subfolder recursively, then every file directly in the folder. Each
            // failure is silently skipped, so locked items can remain, and IsDirectoryNonEmpty
            // will then still report a pending update.
            if (Directory.Exists(updatesDirectory))
            {
                DirectoryInfo[] dirInfos = null;
                try
                {
                    DirectoryInfo updatesDirInfo = new DirectoryInfo(updatesDirectory);
                    dirInfos = updatesDirInfo.GetDirectories();
                }
                catch (Exception)
                {
                }
                if (dirInfos != null)
                {
                    foreach (DirectoryInfo i in dirInfos)
                    {
                        try
                        {
                            Directory.Delete(i.FullName, true);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

                FileInfo[] fileInfos = null;
                try
                {
                    DirectoryInfo updatesDirInfo = new DirectoryInfo(updatesDirectory);
                    fileInfos = updatesDirInfo.GetFiles();
                }
                catch (Exception)
                {
                }
                if (fileInfos != null)
                {
                    foreach (FileInfo i in fileInfos)
                    {
                        try
                        {
                            File.Delete(i.FullName);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }
        }

        public delegate void NoArgDelegate();

        /// <summary>
        /// The signature WriteLogToDebugForm uses to post log lines to the debug form's
        /// UpdateLogListbox.
        /// </summary>
        public delegate void OneArgDelegate(string arg);
        public delegate void TwoArgDelegate(FileSystemEventArgs arg, string arg2);
    }
}
