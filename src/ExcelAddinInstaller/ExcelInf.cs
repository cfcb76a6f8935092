/*
 * Detects the installed Excel's major version and its processor architecture, and caches both in
 * static fields. Each property returns its cached value, or on first use calls SetExcelInf, which
 * fills both fields in one pass. SetExcelInf finds the executable path in the registry, takes the
 * major part of its file version, and reads the machine type from its PE header. Failures are
 * thrown as plain Exceptions whose message is one of the keys in Error.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Reflection;
using Microsoft.Win32;

namespace ExcelAddinInstaller
{
    class ExcelInf
    {
        #region ==== Properties ====

        /// <summary>
        /// Null until detection runs. Reading either property fills this field and _ExcelPlatform
        /// together.
        /// </summary>
        static volatile string _ExcelVersionNum;

        internal static string ExcelVersionNum
        {
            get
            {
                // SetExcelInf receives this property's name through CallerMemberName and uses it
                // to pick which cached field to return.
                return _ExcelVersionNum
                    ?? SetExcelInf();
            }
        }

        static volatile string _ExcelPlatform;

        internal static string ExcelPlatform
        {
            get
            {
                return _ExcelPlatform
                    ?? SetExcelInf();
            }
        }

        #endregion

        #region ==== Getter ====
        private delegate string GetterFunc();

        // getter
        private static string GetExcelPath()
        {
            try
            {
                // Looks first in the machine-wide App Paths key, then in the current user's
                // Extensions key, and uses the first key that exists.
                InstallerMsg.RecordLog("Looking for Excel.exe path.");

                // App path
                exeInf = Registry.LocalMachine.OpenSubKey
                    (@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\excel.exe");

                if (exeInf != null)
                {
                    return (string)exeInf.GetValue("");
                }

                // file extension asso path
                exeInf = Registry.CurrentUser.OpenSubKey
                    (@"Software\Microsoft\Windows\CurrentVersion\Extensions");

                if (exeInf != null)
                {
                    // The value holds a path, then a caret, then the extension. Trim removes the
                    // space left before the caret.
                    return ((string)exeInf.GetValue("xls")).Split('^')[0].Trim();   // "path ^.xls"
                }

                // Reached only when neither registry key exists.
                throw new Exception(ExcelInf.Error.ErrorDetectPath);
            }
            finally
            {
                // exeInf is a shared static field, so after this point it still refers to a key
                // that has been disposed.
                if (exeInf != null)
                {
                    exeInf.Dispose();
                    InstallerMsg.RecordLog("Detected Excel.exe path.");
                }
            }
        }

        // setter
        private static string SetExcelInf([CallerMemberName] string name = null)
        {
            string path = GetExcelPath();

            ExcelInf.version = FileVersionInfo.GetVersionInfo(path);

            // A file version such as 16.0.x.y gives the string "16".
            _ExcelVersionNum = version.FileMajorPart.ToString();  // convert file version to Excel version

            InstallerMsg.RecordLog("Detected Excel version is " + _ExcelVersionNum + ".");

            BinaryType Type;

            // A header that cannot be read, or a machine type other than x86 or x64, ends
            // detection with ErrorDetectPlatform.
            if (GetBinaryTypeFixed(path, out Type))
            {
                switch (Type)
                {
                    case BinaryType.SCS_32BIT_BINARY: _ExcelPlatform = "x86"; break;
                    case BinaryType.SCS_64BIT_BINARY: _ExcelPlatform = "x64"; break;
                    case BinaryType.SCS_DOS_BINARY: _ExcelPlatform = "dos"; break;
                    case BinaryType.SCS_OS216_BINARY: _ExcelPlatform = "os2"; break;
                    case BinaryType.SCS_PIF_BINARY: _ExcelPlatform = "pif"; break;
                    case BinaryType.SCS_POSIX_BINARY: _ExcelPlatform = "posix"; break;
                    case BinaryType.SCS_WOW_BINARY: _ExcelPlatform = "x16"; break;
                }
            }
            else
            {
                throw new Exception(ExcelInf.Error.ErrorDetectPlatform);
            }

            InstallerMsg.RecordLog("Detected Excel platform is " + _ExcelPlatform + ".");

            // For a caller named ExcelPlatform, this reads the field _ExcelPlatform. Renaming a
            // property without renaming its matching field makes GetField return null, and this
            // line then throws.
            return typeof(ExcelInf).GetField("_" + name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null).ToString();
        }

        
        /// <summary>
        /// The values follow the Win32 SCS_ binary-type codes.
        /// </summary>
        internal enum BinaryType : uint
        {
            SCS_32BIT_BINARY = 0,
            SCS_64BIT_BINARY = 6,
            SCS_DOS_BINARY = 1,
            SCS_OS216_BINARY = 5,
            SCS_PIF_BINARY = 3,
            SCS_POSIX_BINARY = 4,
            SCS_WOW_BINARY = 2
        }

        internal static RegistryKey exeInf;
        internal static FileVersionInfo version;

        /// <summary>
        /// Reads the PE header offset stored at 0x3C, checks the signature at that offset, and then
        /// reads the Machine field that follows it. The result is true only for x86 or x64.
        /// </summary>
        private static bool GetBinaryTypeFixed(string path, out BinaryType binTypeFlag)
        {
            // An out parameter must be assigned before any return, including the early false
            // returns below.
            binTypeFlag = BinaryType.SCS_WOW_BINARY;

            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
            {
                fs.Seek(0x3C, SeekOrigin.Begin);

                using (BinaryReader br = new BinaryReader(fs))
                {
                    // Each read is preceded by a length check, so a truncated file returns false
                    // instead of throwing at end of stream.
                    if (fs.Position + 4 > fs.Length)
                        return false;

                    var peOffset = br.ReadInt32();
                    fs.Seek(peOffset, SeekOrigin.Begin);

                    // Check PE Signature (PE\0\0)
                    if (fs.Position + 4 > fs.Length)
                        return false;

                    if (br.ReadUInt32() != 0x00004550) // "PE\0\0"
                        return false;

                    // Read COFF Header
                    if (fs.Position + 2 > fs.Length)
                        return false;

                    UInt16 machineType = br.ReadUInt16();

                    switch (machineType)
                    {
                        case 0x014c: // x86
                            binTypeFlag = BinaryType.SCS_32BIT_BINARY;
                            return true;
                        case 0x8664: // x64
                            binTypeFlag = BinaryType.SCS_64BIT_BINARY;
                            return true;
                        default:
                            return false;
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Holds the keys used as exception messages when Excel's path or platform cannot be
        /// detected.
        /// </summary>
        internal static class Error
        {
            internal const string
            ErrorDetectPath = "ErrorDetectPath",
            ErrorDetectPlatform = "ErrorDetectPlatform";
        }
    }
}
