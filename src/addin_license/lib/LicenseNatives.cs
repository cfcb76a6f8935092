/*
 * Wraps license functions exported by a native module loaded from the given path. Each wrapper
 * fetches the export by name as a cdecl delegate, calls it, and casts int results to the ULIC or
 * ULTP enums. Text comes back in StringBuilder buffers whose size the caller chooses and passes to
 * the native side, while inputs go as ANSI strings with their lengths. Exports are requested on
 * every wrapper call rather than at construction.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ValneRia
{
    /// <summary>
    /// アドインのネイティブモジュール（xll）のライセンス関数を呼び出します。
    /// </summary>
    public class LicenseNatives
    {
        private readonly UnManagedDll nativeModule;

        /// <summary>
        /// Delegate shapes, one per native signature and shared between exports, e.g. NoArgFunc
        /// serves GetInvoke, GetACTP, GetRestDays and NoUpdateAccountInf.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int NoArgFunc();
        /// <summary>
        /// bool is marshaled as a 4-byte Win32 BOOL by default.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void BoolArgProc(bool arg);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int BoolArgFunc(bool arg);
        /// <summary>
        /// CharSet.Ansi sends strings and StringBuilders as ANSI text in the system code page.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] private delegate bool TextFunc(StringBuilder text, int size);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] private delegate bool TwoTextFunc(StringBuilder text1, int size1, StringBuilder text2, int size2);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] private delegate bool PathFunc(StringBuilder serverPath, StringBuilder filePath);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] private delegate int VersionsFunc(string addInVer, int addInVerLen, string xlAppVer, int xlAppVerLen, int processID);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] private delegate int CodeVersionsFunc(string code, int codeLen, string addInVer, int addInVerLen, string xlAppVer, int xlAppVerLen, int processID);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] private delegate void TokenProc(string code, int codeLen, StringBuilder token, int tokenSize);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] private delegate int TwoCodeFunc(string code1, int code1Len, string code2, int code2Len);
        /// <summary>
        /// The native side fills ultp, and AccountLicenseCheck turns it into ULTP.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)] private delegate int AccountFunc(out int ultp, string addInVer, int addInVerLen, string xlAppVer, int xlAppVerLen, int processID);

        public LicenseNatives(string xllPath)
        {
            nativeModule = new UnManagedDll(xllPath);
        }

        /// <summary>
        /// T must be one of the delegate types above and match the export's signature; the module
        /// builds the delegate from the named export.
        /// </summary>
        private T Proc<T>(string name) where T : class
        {
            return nativeModule.GetProcDelegate<T>(name);
        }

        /// <summary>
        /// Casting to an enum keeps any int, whether or not it is a named member.
        /// </summary>
        public ULIC GetInvoke() { return (ULIC)Proc<NoArgFunc>("GetInvoke")(); }

        public void SetInvoke(bool dontAsk) { Proc<BoolArgProc>("SetInvoke")(dontAsk); }

        public bool GetDomain(ref string url, int nSize)
        {
            // Both the buffer capacity and the size given to the native side are nSize; url takes
            // whatever was written, even when the call returns false.
            var domain = new StringBuilder(nSize);
            bool ret = Proc<TextFunc>("GetDomain")(domain, nSize);
            url = domain.ToString();
            return ret;
        }

        public ULIC AddInRegStatus(bool invokeByUser) { return (ULIC)Proc<BoolArgFunc>("AddInRegStatus")(invokeByUser); }

        public bool GetLatestVersionInfo(ref string downloadUrl, int downloadUrlLen, ref string latestVersion, int latestVersionLen)
        {
            var url = new StringBuilder(downloadUrlLen);
            var version = new StringBuilder(latestVersionLen);
            // Two buffers sized as in GetDomain, one per output.
            bool ret = Proc<TwoTextFunc>("GetLatestVersionInfo")(url, downloadUrlLen, version, latestVersionLen);
            downloadUrl = url.ToString();
            latestVersion = version.ToString();
            return ret;
        }

        public bool GetServerPublicFile(StringBuilder serverPublicPath, StringBuilder filePath)
        {
            // The caller's buffers go without a size, so their capacity is whatever the caller
            // created them with.
            return Proc<PathFunc>("GetServerPublicFile")(serverPublicPath, filePath);
        }

        /// <summary>
        /// SendDataForTrial and UpdateAccountInf share one signature: version strings with their
        /// lengths, plus a process ID.
        /// </summary>
        public ULIC SendDataForTrial(string addInVer, int addInVerLen, string xlAppVer, int xlAppVerLen, int processID)
        {
            return (ULIC)Proc<VersionsFunc>("SendDataForTrial")(addInVer, addInVerLen, xlAppVer, xlAppVerLen, processID);
        }

        public ULIC SendDataForRegular(string code, int codeLen, string addInVer, int addInVerLen, string xlAppVer, int xlAppVerLen, int processID)
        {
            return (ULIC)Proc<CodeVersionsFunc>("SendDataForRegular")(code, codeLen, addInVer, addInVerLen, xlAppVer, xlAppVerLen, processID);
        }

        public void CreateOfflineAuthToken(string code, int codeLen, ref StringBuilder token, int tokenSize)
        {
            // The caller's builder is filled in place, up to tokenSize.
            Proc<TokenProc>("CreateOfflineAuthToken")(code, codeLen, token, tokenSize);
        }

        public ULIC RecieveAuthenticateCode(string code, int codeLen, string authCode, int authCodeLen)
        {
            return (ULIC)Proc<TwoCodeFunc>("RecieveAuthenticateCode")(code, codeLen, authCode, authCodeLen);
        }

        public int GetACTP() { return Proc<NoArgFunc>("GetACTP")(); }

        public int GetRestDays() { return Proc<NoArgFunc>("GetRestDays")(); }

        internal ULIC AccountLicenseCheck(out ULTP ultp, string addInVer, int addInVerLen, string xlAppVer, int xlAppVerLen, int processID)
        {
            // The return value becomes ULIC, and the out int becomes ULTP.
            ULIC ret = (ULIC)Proc<AccountFunc>("AccountLicenseCheck")(out int type, addInVer, addInVerLen, xlAppVer, xlAppVerLen, processID);
            ultp = (ULTP)type;
            return ret;
        }

        public ULIC UpdateAccountInf(string addInVer, int addInVerLen, string xlAppVer, int xlAppVerLen, int processID)
        {
            return (ULIC)Proc<VersionsFunc>("UpdateAccountInf")(addInVer, addInVerLen, xlAppVer, xlAppVerLen, processID);
        }

        public ULIC NoUpdateAccountInf() { return (ULIC)Proc<NoArgFunc>("NoUpdateAccountInf")(); }
    }
}
