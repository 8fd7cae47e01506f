// Stand-in for the accounting host's libraries: sessions, the system connection and the opening of data files.
using System.Collections.Generic;
using System.IO;

namespace Sage.Data.CRE {
    public class CRESession {
    }

    public static class CRESessionFactory {
        public static CRESession GetCRESession() {
            return new CRESession();
        }
    }

    public class FileOpenerUtility {
        private static readonly Dictionary<short, string> openFiles = new Dictionary<short, string>();
        private static short lastHandle = 0;
        private readonly string folderPath;

        public FileOpenerUtility(string folderPath, string userName, string password) {
            this.folderPath = folderPath;
        }
        public short OpenDataFile(string name, string ext) {
            string path = Path.Combine(folderPath, name + "." + ext);
            if (!File.Exists(path)) {
                return -1;
            }
            lock (openFiles) {
                lastHandle++;
                openFiles[lastHandle] = path;
                return lastHandle;
            }
        }
        public void CloseDataFile(short handle) {
            lock (openFiles) {
                openFiles.Remove(handle);
            }
        }
        internal static string PathOf(short handle) {
            lock (openFiles) {
                return openFiles[handle];
            }
        }
    }
}

namespace Sage.Data.CRE.Connect {
    public static class ConnectionProvider {
        public static void EstablishSystemConnection(Sage.Data.CRE.CRESession session) {
        }
    }
}
