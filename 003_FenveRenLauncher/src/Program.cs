/*
 * Applies staged updates and can then restart the main program. Main tries to move each file under
 * Admin\Updates to the matching path relative to the working directory, working through subfolders
 * recursively. It then clears the update folder and reads the first command-line argument to
 * decide whether to start FenveRen.exe, and with which argument. Before a file is replaced, the
 * existing one is moved into Admin\Recycled under a timestamped name. At each folder level that
 * holds files, running processes with four fixed names are killed. Every step reports through Log,
 * which echoes to the console and appends to Logs\Launcher.log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using FenveRen;

namespace FenveRenLauncher
{
    class Program
    {
        /// <summary>
        /// Relative path, so it resolves against the working directory. Log and Main both append to
        /// this file.
        /// </summary>
        private const string LOG_FILENAME = "Logs\\Launcher.log";
        /// <summary>
        /// Counted in minutes. Because the lock loop adds one second per attempt, this allows at
        /// most 300 open attempts.
        /// </summary>
        private const int WAIT_TO_BE_WRITEABLE_TIMEOUT_MIN = 5;
        static void Main(string[] args)
        {
            // Runs before the try block, so an exception thrown here is not caught or logged by
            // Main.
            Install.CreateAllProgramDirectories();

            try
            {
                Log("---------------------Launcher Start----------------------");
                Log("Copying updates to main folder...");

                // An empty relative directory stands for the update root itself. The return value
                // is ignored: if Admin\Updates does not exist, the call just returns false and
                // nothing is copied.
                CopyContentsOfAFolderToMainFolder("Admin\\Updates\\", "");

                Log("Deleting things in updates folder... make sure there's no residual files in the update folder to cause trouble");
                Global.DeleteEverythingInUpdateFolder();

                Log("Now that the updater has finished copying files, let's check to see if we need to restart FenveRen");

                // Only args[0] is read and any further arguments are ignored. With no arguments,
                // nothing is started.
                if (args.Length != 0)
                {
                    // This writer stays open for the whole command branch. Log is not called
                    // inside it, so the log file is never opened twice at once.
                    using (var sw = new StreamWriter(LOG_FILENAME, true))
                    {
                        sw.WriteLine(DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString() + " - launcher argument found = " + args[0] );

                        var fenveRenProcess = new Process();
                        fenveRenProcess.StartInfo.UseShellExecute = true;
                        fenveRenProcess.StartInfo.FileName = "FenveRen.exe";

                        // Incoming commands map to the argument FenveRen.exe receives. The update,
                        // crash and plain restart commands each get their own argument, and the
                        // remote restart reuses "restarted".
                        if (args[0] == "restart_because_updated") // UPDATE
                        {
                            sw.WriteLine(DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString() + " - UPDATE command found ");
                            fenveRenProcess.StartInfo.Arguments = "restarted_updated";
                        }
                        else if (args[0] == "restart_because_crash") // CRASH
                        {
                            sw.WriteLine(DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString() + " - CRASH restart command found ");
                            fenveRenProcess.StartInfo.Arguments = "restarted_crashed";

                        }
                        else if (args[0] == "restart") // REGULAR RESTART
                        {
                            sw.WriteLine(DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString() + " - RESTART command found ");
                            fenveRenProcess.StartInfo.Arguments = "restarted";

                        }
                        else if (args[0] == "restart_because_updated_dont_restart") // UPDATE - no restart
                        {
                            sw.WriteLine(DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString() + " - UPDATE but NO RESTART command found ");
                            // Returning from inside the using and try still disposes the writer,
                            // but the "Launcher Stop" line is never logged. The same holds for the
                            // unknown-option branch below.
                            return; // dont restart
                        }
                        else if (args[0] == "restart_remote_command") // RESTART - From REMOTE
                        {
                            sw.WriteLine(DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString() + " - RESTART REMOTE COMMAND command found ");
                            fenveRenProcess.StartInfo.Arguments = "restarted";
                        } else
                        {
                            sw.WriteLine(DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString() + " - ERROR COMMAND LINE OPTION, ABORTING");
                            return; // dont restart
                        }

                        sw.WriteLine(DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString() + " - executing FenveRen.exe");
                        // With UseShellExecute, the relative FenveRen.exe is looked up from the
                        // working directory, which is the main folder.
                        fenveRenProcess.Start();


                    }
                }
                else
                {
                    Log("Launcher was NOT asked to restart FenveRen!");
                }


                Log("---------------------Launcher Stop----------------------");

            }
            catch (Exception ex)
            {
                Log("Error updating file: " + ex.Message);
            }
        }

        /// <summary>
        /// Takes a process name without ".exe", as GetProcessesByName expects. The try wraps the
        /// whole loop, so one failed Kill skips any remaining processes of that name.
        /// </summary>
        private static void KillProcess(string processNameWithNoExtension)
        {
            try
            {
                var processesToKill = Process.GetProcessesByName(processNameWithNoExtension);
                foreach (var process in processesToKill)
                {
                    process.Kill();
                }
            }
            catch (Exception ex)
            {
                Log("Error killing process! " + ex.Message);
            }
        }

        /// <summary>
        /// Walks one level of the staged tree and recurses into each subfolder. The staged path is
        /// rootDirectory plus relativeDirectory, while the destination is relativeDirectory alone.
        /// For example, with root "Admin\Updates\" and relative "bin\", the file x.dll moves from
        /// "Admin\Updates\bin\x.dll" to "bin\x.dll".
        /// </summary>
        public static bool CopyContentsOfAFolderToMainFolder(string rootDirectory, string relativeDirectory)
        {
            var targetDirectory = rootDirectory + relativeDirectory;


            if (Directory.Exists(targetDirectory))
            {
                DirectoryInfo[] diList = null;
                FileInfo[] fiList = null;

                try
                {
                    var dir = new DirectoryInfo(targetDirectory);
                    diList = dir.GetDirectories();
                    fiList = dir.GetFiles();
                }
                catch (Exception)
                {
                    Log("Error while trying to copy contents from " + targetDirectory);
                    return false;
                }

                // Processes are killed only at levels that contain files, and always before any
                // file at that level is moved.
                if (fiList.Length > 0)
                {
                    KillProcess("FenveRen");
                    KillProcess("FenveRenWatcher");
                    KillProcess("FenveRenBigButtonLauncher");
                    KillProcess("javaw");

                }

                foreach (var file in fiList)
                {
                    var destinationRelativeFilePath = relativeDirectory + file.Name;
                    // The staged source file under the update root. It is passed as the first
                    // argument, and the relative path is passed as the destination.
                    var stagedFilePath = rootDirectory + relativeDirectory + file.Name;

                    try
                    {
                        // At the root level the destination is the working directory itself, so no
                        // folder is created.
                        if (relativeDirectory != "" && !Directory.Exists(relativeDirectory))
                        {
                            Directory.CreateDirectory(relativeDirectory);
                        }

                        // The result is ignored. A non-IOException thrown by the lock check, such
                        // as an access error, escapes that method and is logged by the catch
                        // below.
                        CopyUpdatedFileToMainDirectory(stagedFilePath, destinationRelativeFilePath, file.Name);
                    }
                    catch (Exception ex)
                    {
                        Log("Error while trying to create the directory " + relativeDirectory + ". Error = " + ex.Message);
                    }
                }

                // Subfolders are handled only after this level's files have been moved.
                foreach (var dir in diList)
                {
                    CopyContentsOfAFolderToMainFolder(rootDirectory, relativeDirectory + dir.Name + "\\");
                }


                // DirectoryInfo.Delete() with no argument removes only empty folders. A subfolder
                // still holding a file whose move failed stays behind, and the failure is logged.
                foreach (var dir in diList)
                {
                    try
                    {
                        dir.Delete();
                    }
                    catch (Exception ex)
                    {
                        Log("Error while trying to deleete the directory " + dir.FullName + ". Error = " + ex.Message);

                    }
                }

      

                return true;
            }

            return false;
        }

        /// <summary>
        /// updateFileName is the staged source, destFileFullPath is the destination relative to the
        /// working directory, and destFileName names the recycled copy.
        /// </summary>
        public static bool CopyUpdatedFileToMainDirectory(string updateFileName, string destFileFullPath, string destFileName)
        {
            if (File.Exists(updateFileName))
            {
                Log("Found a new file to copy over: " + updateFileName);

                // Counts simulated time rather than measuring it: one second is added per attempt,
                // matching the one-second sleep after each failed open.
                var timeWaited = new TimeSpan(0, 0, 0);
                Log("Checking locking...");
                var locked = true;
                while (locked)
                {
                    timeWaited = timeWaited.Add(new TimeSpan(0, 0, 1));

                    // The check is strictly greater than, so the loop gives up on the attempt that
                    // would reach 301 seconds.
                    if (timeWaited > new TimeSpan(0, WAIT_TO_BE_WRITEABLE_TIMEOUT_MIN, 0))
                    {
                        Log("Error updating file " + updateFileName + " - Timed Out on waiting for file to be writeable!");
                        return false;
                    }

                    try
                    {
                        // Opening the staged file for read-write with read-only sharing succeeds
                        // only when no other handle blocks it. An IOException here counts as
                        // locked. The handle is closed at once.
                        using (File.Open(updateFileName, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                        {
                            locked = false;
                        }
                    }
                    catch (IOException)
                    {
                        Thread.Sleep(1000);
                        Log("Got a locked executable: " + updateFileName);
                    }
                }
                Log("... Unlocked!");

                try
                {

                    if (!Directory.Exists("Admin\\Recycled\\"))
                    {
                        Directory.CreateDirectory("Admin\\Recycled\\");
                    }

                    // The timestamp prefix keeps recycled copies of the same file name apart, e.g.
                    // pattern yyyyMMdd_HH_mm_ss followed by the file name. Same-named files of
                    // other folders recycled in the same second get a number after the name.
                    var recycledFileBasePath = "Admin\\Recycled\\" + DateTime.Now.ToString("yyyyMMdd_HH_mm_ss") + destFileName;
                    var recycledFileFullPath = recycledFileBasePath;
                    // Appends 2, then 3 and so on, until a free name is found.
                    for (var i = 2; File.Exists(recycledFileFullPath); i++)
                    {
                        recycledFileFullPath = recycledFileBasePath + i;
                    }
                    // When no destination file exists yet, nothing is recycled and the new file is
                    // simply moved in.
                    if (File.Exists(destFileFullPath))
                    {
                        // recycle the destination file before overwriting it with the new one ;)
                        try
                        {
                            File.Move(destFileFullPath, recycledFileFullPath);
                        }
                        catch (Exception ex)
                        {
                            Log("Attempting to move " + destFileFullPath + " to " + recycledFileFullPath + " failed! Error = " + ex.Message);
                            return false;
                        }

                        Log("Moved " + destFileFullPath + " to " + recycledFileFullPath);
                    }

                    // lets move the file from the update directory to the main FenveRen directory
                    try
                    {
                        // File.Move fails if the destination exists, which is why the old file has
                        // to be moved away first.
                        File.Move(updateFileName, destFileFullPath);
                    }
                    catch (Exception ex)
                    {
                        Log("Attempting to move " + updateFileName + " to " + destFileFullPath + " failed! Error = " + ex.Message);
                        return false;
                    }


                    Log("Moved " + updateFileName + " to " + destFileFullPath);


                }
                catch (Exception ex)
                {
                    // After this catch logs, execution falls through to return true.
                    Log("Error updating file " + updateFileName + " to " + destFileFullPath + ". Error = " + ex.Message);
                }

                
            }
            else
            {
                // A missing staged file also returns true.
                Log("Ran update program - nothing to update.");
            }
            return true;
        }



        /// <summary>
        /// Each call opens, appends to and closes the log file, so no handle stays open between
        /// calls. Always returns true.
        /// </summary>
        public static bool Log(string logString)
        {
            Console.WriteLine(logString);

            using (var sw = new StreamWriter(LOG_FILENAME, true))
            {
                sw.WriteLine(DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString() + " - " + logString);
            }

            return true;
        }
    }
}
