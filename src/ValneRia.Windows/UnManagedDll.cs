/*
 * Loads a native library through kernel32 and hands out its exported functions as delegates of a
 * chosen type. Dispose frees the library, and delegates obtained before that must not be called
 * afterwards.
 */
using System;
using System.Runtime.InteropServices;

namespace ValneRia
{
    public class UnManagedDll : IDisposable
    {
        private IntPtr moduleHandle;

        [DllImport("kernel32")]
        private static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("kernel32")]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        [DllImport("kernel32")]
        private static extern bool FreeLibrary(IntPtr hModule);

        public UnManagedDll(string lpFileName)
        {
            // If the library cannot be loaded, the handle is zero.
            moduleHandle = LoadLibrary(lpFileName);
        }

        public IntPtr ModuleHandle
        {
            get
            {
                return moduleHandle;
            }
        }

        /// <summary>
        /// T must be a delegate type whose signature matches the export named by method.
        /// </summary>
        public T GetProcDelegate<T>(string method) where T : class
        {
            return Marshal.GetDelegateForFunctionPointer(GetProcAddress(moduleHandle, method),
                                                         typeof(T)) as T;
        }

        public void Dispose()
        {
            FreeLibrary(moduleHandle);
        }
    }
}
