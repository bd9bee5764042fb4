// Stand-in for the ScanPack device library: the native library that finds and locks the laser
// scanners on the LAN. The LAN is a text file named by the environment variable SCANPACK_LAN
// (default scanpack-lan.txt in the working directory), read again on every call: one scanner name
// a line, followed by the word busy where another application holds that scanner.
namespace ScanPackHelper
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    /// <summary>
    /// Return codes of the library calls.
    /// </summary>
    public enum SPK_RC
    {
        SPK_RC_SUCCESS = 0,
        SPK_RC_FAIL
    }

    public static class ScanPackLib
    {
        #region Supporting structs
        public struct SyncDomainName
        {
            public string name;
            /// <summary>
            /// 1 offered (available), 2 busy.
            /// </summary>
            public int ConnectionStatus;
        }

        public struct SyncDomainNamesBag
        {
            public SyncDomainName[] sdn;
        }

        public struct SyncDomainInformation
        {
            public string name;
        }
        #endregion

        #region fields
        /// <summary>
        /// Scanner names by handle: the handle of a name is its index here plus one.
        /// </summary>
        private static readonly List<string> handleNames = new List<string>();

        /// <summary>
        /// Names of the scanners locked through this library.
        /// </summary>
        private static readonly HashSet<string> locked = new HashSet<string>();
        #endregion fields

        #region public methods
        public static int spk_get_sync_domain_names(ref SyncDomainNamesBag bag, uint capacity, ref uint count)
        {
            Dictionary<string, bool> lan = ReadLan();
            if (lan == null)
                return (int)SPK_RC.SPK_RC_FAIL;

            bag.sdn = new SyncDomainName[capacity];
            count = 0;
            foreach (KeyValuePair<string, bool> scanner in lan)
            {
                if (count == capacity)
                    break;
                bag.sdn[count].name = scanner.Key;
                bag.sdn[count].ConnectionStatus = scanner.Value || locked.Contains(scanner.Key) ? 2 : 1;
                count++;
            }
            return (int)SPK_RC.SPK_RC_SUCCESS;
        }

        public static int spk_get_sync_domain(string name, ref uint handle)
        {
            Dictionary<string, bool> lan = ReadLan();
            if (lan == null || !lan.ContainsKey(name))
                return (int)SPK_RC.SPK_RC_FAIL;

            if (!handleNames.Contains(name))
                handleNames.Add(name);
            handle = (uint)handleNames.IndexOf(name) + 1;
            return (int)SPK_RC.SPK_RC_SUCCESS;
        }

        public static int spk_lock_sync_domain(uint handle)
        {
            string name = NameOf(handle);
            Dictionary<string, bool> lan = ReadLan();
            bool busy;
            if (name == null || lan == null || !lan.TryGetValue(name, out busy) || busy || !locked.Add(name))
                return (int)SPK_RC.SPK_RC_FAIL;
            return (int)SPK_RC.SPK_RC_SUCCESS;
        }

        public static int spk_unlock_sync_domain(uint handle)
        {
            string name = NameOf(handle);
            return name != null && locked.Remove(name) ? (int)SPK_RC.SPK_RC_SUCCESS : (int)SPK_RC.SPK_RC_FAIL;
        }

        public static int spk_close_sync_domain(uint handle)
        {
            return NameOf(handle) != null ? (int)SPK_RC.SPK_RC_SUCCESS : (int)SPK_RC.SPK_RC_FAIL;
        }

        public static int spk_get_sync_domain_info(uint handle, ref SyncDomainInformation info)
        {
            string name = NameOf(handle);
            if (name == null)
                return (int)SPK_RC.SPK_RC_FAIL;
            info.name = name;
            return (int)SPK_RC.SPK_RC_SUCCESS;
        }
        #endregion public methods

        #region private methods
        private static string NameOf(uint handle)
        {
            return handle >= 1 && handle <= handleNames.Count ? handleNames[(int)handle - 1] : null;
        }

        /// <summary>
        /// Reads the LAN file into busy flags by scanner name; null when the file is missing.
        /// </summary>
        private static Dictionary<string, bool> ReadLan()
        {
            string path = Environment.GetEnvironmentVariable("SCANPACK_LAN");
            if (string.IsNullOrEmpty(path))
                path = "scanpack-lan.txt";
            if (!File.Exists(path))
                return null;

            Dictionary<string, bool> lan = new Dictionary<string, bool>();
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0)
                    continue;
                int last = line.LastIndexOfAny(new char[] { ' ', '\t' });
                bool busy = last > 0 && line.Substring(last + 1) == "busy";
                lan[busy ? line.Substring(0, last).TrimEnd() : line] = busy;
            }
            return lan;
        }
        #endregion private methods
    }
}
