// Stand-in for Microsoft Office's shared library (office.dll, Microsoft.Office.Core):
// only the members LOOKMR calls, as plain in-memory objects.
using System;
using System.Collections.Generic;

namespace Microsoft.Office.Core
{
    public enum MsoAppLanguageID { msoLanguageIDUI = 2 }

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
        public bool Connect { get; set; } = true;
    }

    public interface IRibbonUI
    {
        void Invalidate();
    }

    public interface IRibbonControl
    {
    }

    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }
}
