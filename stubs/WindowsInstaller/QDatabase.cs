// Stand-in for WiX DTF's Microsoft.Deployment.WindowsInstaller(.Linq): only what the installer calls.
// QDatabase reads an MSI package's Property table with msitools (`msiinfo export <msi> Property`).
using System;
using System.Diagnostics;
using System.Linq;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum DatabaseOpenMode { ReadOnly = 0, Transact = 1, Direct = 2, Create = 3, CreateDirect = 4 }
}

namespace Microsoft.Deployment.WindowsInstaller.Linq
{
    public class QDatabase : IDisposable
    {
        private readonly string filePath;

        public QDatabase(string filePath, DatabaseOpenMode mode)
        {
            this.filePath = filePath;
        }

        /// <summary>The rows of the Property table.</summary>
        public IQueryable<Entities.Property_> Properties
        {
            get
            {
                var info = new ProcessStartInfo("msiinfo", "export \"" + filePath + "\" Property")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };
                using (Process msiinfo = Process.Start(info))
                {
                    string[] lines = msiinfo.StandardOutput.ReadToEnd().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                    msiinfo.WaitForExit();
                    if (msiinfo.ExitCode != 0) throw new Exception("Could not read the Property table of " + filePath);
                    // the first three lines are the table's column names, types and key
                    return lines.Skip(3).Select(line => line.Split(new[] { '\t' }, 2))
                        .Select(row => new Entities.Property_ { Property = row[0], Value = row.Length > 1 ? row[1] : "" })
                        .ToList().AsQueryable();
                }
            }
        }

        public void Dispose() { }
    }
}

namespace Microsoft.Deployment.WindowsInstaller.Linq.Entities
{
    public class Property_
    {
        public string Property { get; set; }
        public string Value { get; set; }
    }
}
