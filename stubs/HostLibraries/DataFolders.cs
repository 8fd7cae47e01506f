// Stand-in for the accounting host's libraries: the list of data folders, read from datafolders.txt in the config folder.
using System.Collections.Generic;
using System.IO;
using Sage.Business;

namespace Sage.Business {
    public interface IDataFolderInfo {
        string Path { get; }
    }

    public class DataFolderInfo : IDataFolderInfo {
        public DataFolderInfo(string path) {
            Path = path;
        }
        public string Path { get; private set; }
    }
}

namespace Sage.ApplicationServices.UI {
    public class DataFolderList {
        private readonly List<IDataFolderInfo> items = new List<IDataFolderInfo>();

        public int Count {
            get {
                return items.Count;
            }
        }
        public void Load() {
            items.Clear();
            foreach (string line in File.ReadAllLines(Path.Combine(Sage.Configuration.Paths.ConfigFolder, "datafolders.txt"))) {
                if (line.Trim().Length > 0) {
                    items.Add(new DataFolderInfo(line.Trim()));
                }
            }
        }
        public IDataFolderInfo GetItem(int index) {
            return items[index];
        }
    }
}
