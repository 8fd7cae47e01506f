// Stand-in for the accounting host's libraries: writes certifiedreports.txt beside the Job Cost file,
// one line for each commitment (each non-blank line) of that file.
using System;
using System.IO;
using System.Linq;
using Sage.Data.CRE;

namespace Sage.Business.CRE.JobCost {
    public class CertifiedReportGenerator : IDisposable {
        private string jobCostFile;

        public void InitJCRepository(short handle) {
            jobCostFile = FileOpenerUtility.PathOf(handle);
        }
        public void InitAPRepository(short handle) {
            FileOpenerUtility.PathOf(handle);
        }
        public void GenerateCertifiedReportsForAllCommitments() {
            string[] commitments = File.ReadAllLines(jobCostFile).Where(line => line.Trim().Length > 0).ToArray();
            File.WriteAllLines(Path.Combine(Path.GetDirectoryName(jobCostFile), "certifiedreports.txt"), commitments);
        }
        public void Dispose() {
        }
    }
}
