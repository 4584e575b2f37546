/*
 * Decides whether this instance may keep running when another process with the same name exists.
 * ActiveExistProcessIfThereIsAny calls __IsCurrentInstanceRunnable. That method lists same-named
 * processes and takes the first one that is not this process. It then compares that process's WMI
 * owner with the interactive user from Win32_ComputerSystem. If the owners match, the existing
 * main window is restored and brought to the front; otherwise only a warning is logged. The caller
 * gets true only when no other instance was found and no exception occurred.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Runtime.InteropServices;
using Shareit.Common.Log;

namespace Shareit.Helper
{
    class SingletonProcessHelper
    {
        /// <summary>
        /// Win32 ShowWindow command that restores a minimized window to its previous size and
        /// position.
        /// </summary>
        private const int SW_RESTORE = 9;

        [DllImport("User32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("User32.dll", EntryPoint = "ShowWindow")]
        public static extern int ShowWindow(IntPtr hwnd, int nCmdShow);

        [DllImport("User32.dll", EntryPoint = "BringWindowToTop")]
        public static extern int BringWindowToTop(IntPtr hwnd);

        /// <summary>
        /// Returns true when this instance may continue. isUnderSameUser reports whether the other
        /// instance belongs to the logged-in user. Any exception is logged and yields false.
        /// </summary>
        public static bool ActiveExistProcessIfThereIsAny(out bool isUnderSameUser)
        {
            bool result = false;
            isUnderSameUser = false;

            try
            {
                Process existingProcess = null;
                result = __IsCurrentInstanceRunnable(out isUnderSameUser, out existingProcess);
                if (false == result)
                {
                    if (false == isUnderSameUser)
                    {
                        Logger.Log(string.Format("Show warning cause existing process {0} in another user.", existingProcess.Id), LOGSEVERITY.WARN);
                    }
                    else
                    {
                        Logger.Log(string.Format("Activate existing process {0} cause in same user.", existingProcess.Id), LOGSEVERITY.INFO);
                        // Restoring first makes a minimized window visible before it is brought to
                        // the foreground.
                        ShowWindow(existingProcess.MainWindowHandle, SW_RESTORE);
                        SetForegroundWindow(existingProcess.MainWindowHandle);
                    }
                }
            }
            catch (Exception ex)
            {
                result = false;
                Logger.Log(string.Format("Got exception={0}.", ex.Message), LOGSEVERITY.WARN);
            }

            return result;
        }

        /// <summary>
        /// Asks WMI for the owner of process pID and returns only the GetOwner "User" field,
        /// without the domain. Denied access yields "Guest". A ManagementException sets isOOBE and
        /// leaves the name empty. Any other failure yields an empty string. isOOBE is only ever set
        /// to true here.
        /// </summary>
        private static string __GetProcessUserName(int pID, ref bool isOOBE)
        {
            string userName = "";

            SelectQuery query = new SelectQuery("Select * from Win32_Process WHERE processID=" + pID);
            ManagementObjectSearcher managementObjSearcher = new ManagementObjectSearcher(query);

            try
            {
                foreach (ManagementObject oReturn in managementObjSearcher.Get())
                {
                    ManagementBaseObject argList = oReturn.GetMethodParameters("GetOwner");
                    ManagementBaseObject ownerInfo = oReturn.InvokeMethod("GetOwner", argList, null);

                    userName = ownerInfo["User"].ToString();
                    // Only the first result is used, since one process ID selects one
                    // Win32_Process instance.
                    break;
                }
            }
            catch (UnauthorizedAccessException)
            {
                userName = "Guest";
            }
            catch (ManagementException)
            {
                isOOBE = true;
            }
            catch
            {
                userName = "";
            }

            return userName;
        }

        private static string __GetLoginName()
        {
            string userName = string.Empty;

            try
            {
                ManagementClass objMc = new ManagementClass("Win32_ComputerSystem");
                ManagementObjectCollection mbsList = objMc.GetInstances();

                foreach (ManagementObject mbo in mbsList)
                {
                    // A null UserName makes ToString throw, and the bare catch then turns that
                    // into an empty string.
                    userName = mbo["UserName"].ToString();
                    break;
                }

                objMc = null;
                mbsList = null;

                int windowsSlashID = userName.LastIndexOf('\\');

                if (-1 != windowsSlashID)
                {
                    userName = userName.Substring(windowsSlashID + 1);
                }
            }
            catch (UnauthorizedAccessException)
            {
                return "Guest";
            }
            catch
            {
                return "";
            }

            return userName;
        }

        /// <summary>
        /// Returns false as soon as a second process with this process's name is found. It reports
        /// that process and whether its owner equals the logged-in user, and only the first other
        /// process is checked. On exception it returns false, with bIsUnderSameUser true and no
        /// process.
        /// </summary>
        private static bool __IsCurrentInstanceRunnable(out bool bIsUnderSameUser, out Process oExistingProcess)
        {
            bool result = true;
            bIsUnderSameUser = true;
            oExistingProcess = null;

            try
            {
                Process currentProcess = Process.GetCurrentProcess();
                Process[] processes = Process.GetProcessesByName(currentProcess.ProcessName);
                // GetProcessesByName includes the current process, so a count above 1 means at
                // least one other instance exists.
                if (null != processes && 1 < processes.Length)
                {
                    string currentUserName = __GetLoginName();

                    Logger.Log(string.Format("There are {0} instance(s) running now, current user is {1}, current process is {2}.", processes.Length, currentUserName, currentProcess.Id), LOGSEVERITY.INFO);

                    foreach (Process process in processes)
                    {
                        bool isOOBE = false;

                        if (currentProcess.Id != process.Id)
                        {
                            result = false;
                            string processUserName = __GetProcessUserName(process.Id, ref isOOBE);

                            // String == is ordinal and case-sensitive, and an empty name from
                            // either lookup matches only another empty name.
                            bIsUnderSameUser = (processUserName == currentUserName);
                            oExistingProcess = process;

                            Logger.Log(string.Format("Existing process {0} is running under user {1} now.", process.Id, processUserName), LOGSEVERITY.INFO);
                            break;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                result = false;
                bIsUnderSameUser = true;
                oExistingProcess = null;
                Logger.Log(string.Format("Got exception={0}.", ex.Message), LOGSEVERITY.WARN);
            }

            return result;
        }
    }
}
