// Stand-in for Microsoft Office's shared library (office.dll, Microsoft.Office.Core) and the
// add-in interfaces of Extensibility.dll: only the members LOOKMR calls, as plain in-memory objects.
using System;
using System.Collections.Generic;

namespace Microsoft.Office.Core
{
    public enum MsoAppLanguageID { msoLanguageIDInstall = 1, msoLanguageIDUI = 2, msoLanguageIDHelp = 3 }

    /// <summary>The application's languages: LanguageID[which] as Office gives it.</summary>
    public class LanguageSettings
    {
        public LanguageIDs LanguageID { get; } = new LanguageIDs();

        public class LanguageIDs
        {
            private readonly Dictionary<MsoAppLanguageID, int> ids = new Dictionary<MsoAppLanguageID, int>();
            public int this[MsoAppLanguageID id]
            {
                get { return ids.TryGetValue(id, out int lcid) ? lcid : 1033; }
                set { ids[id] = value; }
            }
        }
    }

    /// <summary>The COM add-in entry that Excel keeps for a loaded add-in.</summary>
    public class COMAddIn
    {
        public string ProgId { get; set; }
        public bool Connect { get; set; } = true;
        public object Object { get; set; }
    }

    public interface IRibbonUI
    {
        void Invalidate();
        void InvalidateControl(string ControlID);
    }

    public interface IRibbonControl
    {
        string Id { get; }
        string Tag { get; }
    }

    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }
}

namespace Extensibility
{
    public enum ext_ConnectMode { ext_cm_AfterStartup = 0, ext_cm_Startup = 1, ext_cm_External = 2, ext_cm_CommandLine = 3 }

    public enum ext_DisconnectMode { ext_dm_HostShutdown = 0, ext_dm_UserClosed = 1 }

    public interface IDTExtensibility2
    {
        void OnConnection(object Application, ext_ConnectMode ConnectMode, object AddInInst, ref Array custom);
        void OnDisconnection(ext_DisconnectMode RemoveMode, ref Array custom);
        void OnAddInsUpdate(ref Array custom);
        void OnStartupComplete(ref Array custom);
        void OnBeginShutdown(ref Array custom);
    }
}
