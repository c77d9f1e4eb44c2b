/*
 * Specializes per-key locking so each key, meant to be a file path, gets a named system Mutex,
 * which lets separate processes that use the same path wait on one another. The path is lowercased
 * and stripped of backslashes, slashes and colons to form the name, so "C:\Data\a.txt" and
 * "c:/data/a.txt" both map to "cdataa.txt".
 */
using System;
using System.Threading;

using Common.Logging;

namespace Common.Utility
{
    /// <summary>
    /// A dictionary that can be used to provide reference counted locks on the basis of a file
    /// </summary>
    public class FileLockDictionary : ObjectLockDictionary<string, Mutex>
    {
        private static readonly ILog cLog = Common.Logging.LogFactory.GetLogger(typeof(FileLockDictionary));

        protected override Mutex CreateLockObject(string pObjKey)
        {
            // mutexes unfortunately cannot include the following charaters: \?/:
            // convert the file path in to a valid mutex name by replacing those characters
            string lMutexName = pObjKey.ToLower();
            lMutexName = lMutexName.Replace("\\", "");
            lMutexName = lMutexName.Replace("/", "");
            lMutexName = lMutexName.Replace(":", "");

            // false means the mutex is not owned on creation; ownership comes only from WaitOne in
            // LockObject.
            return new Mutex(false, lMutexName);
        }

        /// <summary>
        /// Runs only after the last Unlock for the key, releasing this process's handle to the
        /// named mutex.
        /// </summary>
        protected override void CloseLockObject(Mutex pLockObj)
        {
            if (pLockObj != null)
            {
                pLockObj.Close();
            }
        }

        protected override void LockObject(Mutex pLockObj)
        {
            // Blocks with no timeout until this thread owns the mutex.
            pLockObj.WaitOne();
        }

        protected override void UnlockObject(Mutex pLockObj)
        {
            if (pLockObj != null)
            {
                // ReleaseMutex throws ApplicationException if the calling thread does not own the
                // mutex, so Unlock must run on the thread that called Lock.
                pLockObj.ReleaseMutex();
            }
        }
    }
}
