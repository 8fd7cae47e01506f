/*
 * Parses six command-line arguments into service settings and saves them with one Write call,
 * returning 0; a wrong argument count prints the usage line and returns 1.
 */
using System;

namespace CertifiedReportServiceSetup {
    static class Program {
        static int Main(string[] args) {
            if (args.Length != 6) {
                Console.WriteLine("Usage: CertifiedReportServiceSetup.exe <hour 1-12> <minute 0-59> <AM|PM> <true|false> <user name> <password>");
                return 1;
            }
            CertifiedReportsExpectationRecordsGenerationServiceSettings settings = new CertifiedReportsExpectationRecordsGenerationServiceSettings();
            settings.Hour = int.Parse(args[0]);
            settings.Minute = int.Parse(args[1]);
            // Any third argument other than PM, in any letter case, is stored as 0, so "am" and a
            // typo both mean AM.
            settings.AmPm = String.Equals(args[2], "PM", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            settings.Enabled = bool.Parse(args[3]);
            settings.UserName = args[4];
            settings.Password = args[5];
            settings.Write();
            return 0;
        }
    }
}
