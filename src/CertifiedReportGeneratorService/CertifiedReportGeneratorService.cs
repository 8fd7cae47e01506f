/*
 * Runs as a Windows service that, once a day at a configured clock time, signs in with stored
 * credentials and generates certified reports for all commitments in each data folder the folder
 * list holds. OnStart calls SetTimerInterval, which reads the settings, works out the delay to the
 * next target minute and arms a one-shot timer. OnTimer does the work and then calls
 * SetTimerInterval again, so each run schedules the next. A static inUse flag turns away callbacks
 * that arrive during a run, and a last-run file records the time of the last run in which no
 * folder failed.
 */
using System;
using System.ServiceProcess;
using Sage.Business;
using Sage.ApplicationServices.UI;
using Sage.Data.CRE;
using Sage.Business.CRE.JobCost;
using Microsoft.Win32;
using Sage.Data.CRE.Connect;
using CertifiedReportServiceSetup;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;

namespace CertifiedReportGeneratorService {
    public class CertifiedReportGeneratorService : ServiceBase {
        /// <summary>
        /// Holds the current one-shot timer; it is assigned only when the settings have Enabled
        /// set.
        /// </summary>
        static Timer _timer = null;
        /// <summary>
        /// True for the length of a run, so a callback that arrives mid-run returns at once.
        /// </summary>
        private static bool inUse = false;
        private System.ComponentModel.IContainer components = null;
        public CertifiedReportGeneratorService()  {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            SetTimerInterval();
        }


        /// <summary>
        /// Converts the 12-hour setting to minutes since midnight and schedules the timer for the
        /// next time that minute comes round. If the settings file can't be read, it logs and arms
        /// nothing.
        /// </summary>
        private void SetTimerInterval() {
            try {
                CertifiedReportsExpectationRecordsGenerationServiceSettings settings = new CertifiedReportsExpectationRecordsGenerationServiceSettings();
                try {
                    settings.Read();
                }
                catch (Exception) {
                    logMessage("Failed to read configuration file on startup.");
                    return;
                }
                int nHr = settings.Hour;
                // Hour 12 becomes 0, so 12 AM is midnight and 12 PM becomes 12 once the PM offset
                // is added.
                if (nHr == 12) {
                    nHr = 0;
                }
                // AmPm 1 is PM; any other value is treated as AM.
                if (settings.AmPm == 1) {
                    nHr += 12;
                }
                int nTgt = (nHr * 60) + settings.Minute;
                double dInterval = -1;
                DateTime now = DateTime.Now;
                int ncur = (now.Hour * 60) + now.Minute;
                // A target already past today wraps to tomorrow. With now 23:00 (1380) and target
                // 3 PM (900), the delay is (1440-1380)+900 = 960 minutes = 57,600,000 ms.
                if (nTgt < ncur) {
                    dInterval = ((1440 - ncur) + nTgt) * 1000 * 60;
                }
                else {
                    dInterval = (nTgt - ncur) * 1000 * 60;
                }
                // 90,000,000 ms is 25 hours. A target equal to the current minute gives 0 and
                // lands here too, so it waits 25 hours instead of firing at once.
                if(dInterval > 90000000 || dInterval <= 0)
                    dInterval = 90000000;
                try {
                    double registryInterval = -1;
                    // An optional registry value CertifiedReportGenerationInterval, in
                    // milliseconds, replaces the computed delay when it is above 0.5 and skips the
                    // 25-hour cap. A missing key leaves -1, and a non-string or unparsable value
                    // throws into the empty catch.
                    RegistryKey devKey = Registry.LocalMachine.OpenSubKey(@"Software\Timberline\General");
                    if (null != devKey) {
                        registryInterval = Double.Parse((string)devKey.GetValue("CertifiedReportGenerationInterval", "-1"));
                    }
                    if (registryInterval > .50) {
                        dInterval = registryInterval;
                    }
                }
                catch (Exception) {
                }
                // A period of -1 makes the timer fire once. When the service is disabled, nothing
                // is armed until the service restarts.
                if (settings.Enabled) {
                    _timer = new Timer(OnTimer, null, (long)dInterval, -1);
                }
            }
            catch (Exception ex) {
                logException(ex);
                if(_timer != null){
                    _timer.Dispose();
                    _timer = null;
                }
            }
        }
        protected override void OnStop()  {
        }
        /// <summary>
        /// Appends a timestamp, the message, the full exception text and any inner message to
        /// crgErrorLog.txt in the config folder. Write failures are swallowed so that logging never
        /// throws into the caller.
        /// </summary>
        private static void logException(Exception e) {
            try {
                string logFile = Path.Combine(Sage.Configuration.Paths.ConfigFolder, "crgErrorLog.txt");
                using (TextWriter w = new StreamWriter(logFile, true)) {
                    w.Write(DateTime.Now.ToString() + " : ");
                    w.WriteLine("\t" + e.Message);
                    w.WriteLine("\t" + e.ToString());
                    if (e.InnerException != null) {
                        w.WriteLine("\t" + e.InnerException.Message);
                    }
                }

            }
            catch (Exception) {
                // do nothing
 
            }

        }

        /// <summary>
        /// Writes one timestamped line to the same log file and, likewise, swallows its own
        /// failures.
        /// </summary>
        private static void logMessage(string message) {
            try {
                string logFile = Path.Combine(Sage.Configuration.Paths.ConfigFolder, "crgErrorLog.txt");
                using (TextWriter w = new StreamWriter(logFile, true)) {
                    w.WriteLine(DateTime.Now.ToString() + " : " + message);
                }
            }
            catch (Exception) {
                // do nothing
            }
        }
        /// <summary>
        /// This is when the timer fires off.
        /// </summary>
        /// <param name="state"></param>
        private void OnTimer(Object state) {
            if(inUse){
                return;
            }
            // A missing or unreadable last-run file is ignored and the run goes ahead. If the last
            // clean run was more than 7 whole days ago, the method returns before
            // SetTimerInterval, so no further run is scheduled.
            try {
                string lrPath = Path.Combine(Sage.Configuration.Paths.ConfigFolder, "crgLastRun.bin");
                using (Stream s = File.OpenRead(lrPath)) {
                    DataContractSerializer dcs = new DataContractSerializer(typeof(CertifiedReportsExpectationRecordsGenerationServiceSettings));
                    DateTime dt = (DateTime)dcs.ReadObject(s);
                    TimeSpan ts = DateTime.Now - dt;
                    if (ts.Days > 7) {
                        return;
                    }
                }
            }
            catch(Exception){
            }
            // Set by any folder failure or outer exception; it keeps the last-run file from being
            // updated.
            bool failed = false;
            try {
                inUse = true;
                CertifiedReportsExpectationRecordsGenerationServiceSettings settings = new CertifiedReportsExpectationRecordsGenerationServiceSettings();
                // The settings are read again on every run, so edits to the file take effect
                // without a restart.
                settings.Read();
                String userName = settings.UserName;
                String clearTextPassword = settings.Password;

                CRESession session = CRESessionFactory.GetCRESession();
                ConnectionProvider.EstablishSystemConnection(session);
                Sage.Business.Security.UserServices userService = new Sage.Business.Security.UserServices();
                userService.EntityService = Sage.Business.AOF.EntityServiceFactory.Create(session);
                Sage.Business.Security.SecurityServices.CachedPasswordPolicy();
                // The password is copied character by character because ClearTextPassword takes a
                // SecureString.
                System.Security.SecureString securePassword = new System.Security.SecureString();
                char[] chars = clearTextPassword.ToCharArray();
                foreach (char ch in chars) {
                    securePassword.AppendChar(ch);
                }
                userService.UserIdentifier = userName;
                userService.ClearTextPassword = securePassword;
                bool loggedIn = userService.Authenticate();
                // A failed sign-in reschedules here because this return skips the SetTimerInterval
                // call at the end. It also skips the last-run update.
                if (loggedIn == false) {
                    inUse = false;
                    SetTimerInterval();
                    return;
                }

                DataFolderList dataFolders = new DataFolderList();

                dataFolders.Load();
                for (int i = 0; i < dataFolders.Count; i++) {
                    // -1 means not open; a file id counts as open only when it is positive.
                    short jobCostId = -1;
                    short apId = -1;
                    Sage.Data.CRE.FileOpenerUtility fo = null;
                    CertifiedReportGenerator crg = null;
                    try {
                        IDataFolderInfo curFolder = dataFolders.GetItem(i);
                        fo = new Sage.Data.CRE.FileOpenerUtility(curFolder.Path, userName, clearTextPassword );
                        crg = new CertifiedReportGenerator();
                        jobCostId = fo.OpenDataFile("master", "jcm");
                        apId = fo.OpenDataFile("master", "apm");
                        // Both files must be open. The one that did open is closed, the one that
                        // didn't is logged, and the folder is skipped without setting failed.
                        if (jobCostId <= 0 || apId <= 0) {
                            if (jobCostId > 0) {
                                fo.CloseDataFile(jobCostId);
                            } else {
                                logMessage("Failed to open JCM for " + curFolder.Path + ".");
                            }
                            jobCostId = -1;
                            if (apId > 0) {
                                fo.CloseDataFile(apId);
                            } else {
                                logMessage("Failed to open APM for " + curFolder.Path + ".");
                            }
                            apId = -1;
                         
                            crg.Dispose();
                            continue;
                           
                        }
                        crg.InitJCRepository(jobCostId);
                        crg.InitAPRepository(apId);
                        crg.GenerateCertifiedReportsForAllCommitments();
                        // Nulling the generator and resetting each id after closing keeps the
                        // catch below from disposing or closing anything twice.
                        crg.Dispose();
                        crg = null;
                        fo.CloseDataFile(jobCostId);
                        jobCostId = -1;
                        fo.CloseDataFile(apId);
                        apId = -1;
                    }
                    catch (Exception e) {
                        // Logs the error, releases whatever this folder still holds, marks the run
                        // failed and moves on to the next folder.
                        logException(e);
                        if (crg != null) {
                            crg.Dispose();
                        }
                        if (fo != null) {
                            if (jobCostId > 0) {
                                fo.CloseDataFile(jobCostId);
                            }
                            jobCostId = -1;
                            if (apId > 0) {
                                fo.CloseDataFile(apId);
                            }
                            apId = -1;
                        }
                        failed = true;
                        continue;
                    }
                }
            }
            catch (Exception e) {
                // Catches failures outside the folder loop, such as reading settings, opening the
                // session, authenticating or loading the folder list.
                logException(e);
                failed = true;
            }
            finally{
                inUse = false;
            }
            // The current time is stored only after a run with no failures; errors writing the
            // file are ignored.
            if(!failed){
                try {
                    string lrPath = Path.Combine(Sage.Configuration.Paths.ConfigFolder, "crgLastRun.bin");
                    using(Stream s = File.Create(lrPath)){
                        DataContractSerializer dcs = new DataContractSerializer(typeof(CertifiedReportsExpectationRecordsGenerationServiceSettings));
                        dcs.WriteObject(s, DateTime.Now);
                    }
                }
                catch(Exception){
                }
            }
            SetTimerInterval();
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// This service name must match the ServiceName set in the installer.
        /// </summary>
        private void InitializeComponent()
        {
            // 
            // CertifiedReportGeneratorService
            // 
            this.ServiceName = "SageCertifiedReportGenerator";

        }
    }
}
