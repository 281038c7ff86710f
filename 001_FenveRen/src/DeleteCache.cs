using System;
using System.Diagnostics;

namespace FenveRen
{
    /// <summary>
    /// Clears the cache of the browser control (the Internet Explorer cache of this Windows user).
    /// </summary>
    public static class DeleteCache
    {
        public static void ClearCache()
        {
            try
            {
                // 8 clears the temporary internet files. The call returns once they are gone.
                Process process = Process.Start("RunDll32.exe", "InetCpl.cpl,ClearMyTracksByProcess 8");
                process.WaitForExit();
            }
            catch (Exception ex)
            {
                Global.Log("DeleteCache - ClearCache - Error while clearing the browser cache. Error = " + ex.Message, true);
            }
        }
    }
}
