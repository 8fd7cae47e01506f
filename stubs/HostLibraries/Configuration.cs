// Stand-in for the accounting host's libraries: where the host keeps its configuration files.
using System;
using System.IO;

namespace Sage.Configuration {
    public static class Paths {
        public static string ConfigFolder {
            get {
                string folder = Environment.GetEnvironmentVariable("CRG_CONFIG_FOLDER");
                if (String.IsNullOrEmpty(folder)) {
                    folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CertifiedReportGenerator");
                }
                Directory.CreateDirectory(folder);
                return folder;
            }
        }
    }
}
