/*
 * Abstracts loading and freeing a native library and looking up its symbols through IntPtr
 * handles.
 */
using System;

namespace AlmeLio.Utilities
{
    internal interface DllLoadUtils
    {
        IntPtr LoadLibrary(string fileName);
        void FreeLibrary(IntPtr handle);
        IntPtr GetProcAddress(IntPtr dllHandle, string name);
    }
}
