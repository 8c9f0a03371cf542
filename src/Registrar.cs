/*
 * Loads a native crash-dump library from the application's base directory, passes it a dump folder
 * and a managed callback, and offers calls to run its Fail export and to unload it. The module
 * handle is the only state shared by these methods, and zero means not loaded. Fail needs a prior
 * successful Register, and Free clears the handle so that Register loads the library again.
 */
using System.Runtime.InteropServices;
using System;
using System.IO;

namespace BreakpadClientSharp
{
    public static class Registrar
    {
        static nint BreakpadClient = IntPtr.Zero;

        // keeps the delegate handed to native code from being collected
        static dCallback Callback;
        
        public static void Register(string dumpFolder, dCallback callback )
        {
            // Later calls return early after a successful load, so the first folder and callback
            // stay in effect.
            if (BreakpadClient != IntPtr.Zero)
                return;

            //incase our paths are wrong, give a full path
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BreakpadClient.dll");
                 
            BreakpadClient = NativeMethods.LoadLibrary(path);

            if (BreakpadClient == IntPtr.Zero)
                throw new FileNotFoundException("Native BreakpadClient.dll not present", path);

            // The export is looked up by name, and the delegate type must match its cdecl
            // signature declared below.
            dInitialise Initialise=GetFunction<dInitialise>(BreakpadClient, "Initialise");

            Callback = callback;
            Initialise(dumpFolder, callback);
        }

        private static T GetFunction<T>( nint pDll, string method)
        {
            nint ptr = NativeMethods.GetProcAddress(pDll, method);
            return Marshal.GetDelegateForFunctionPointer<T>(ptr);
        }

        public static void Fail()
        {
            if (BreakpadClient == IntPtr.Zero)
                throw new InvalidOperationException("You didnt call register, or it failed");

            // The export is looked up again on every call rather than cached.
            GetFunction<dFail>(BreakpadClient, "Fail")();
        }

        public static void Free()
        {
            if (BreakpadClient == IntPtr.Zero)
                return;

            NativeMethods.FreeLibrary(BreakpadClient);

            // The handle is cleared whatever FreeLibrary returns.
            BreakpadClient = IntPtr.Zero;
        }

        private static class NativeMethods
        {
            [DllImport("kernel32.dll")]
            public static extern nint LoadLibrary(string dllToLoad);
            [DllImport("kernel32.dll")]
            public static extern nint GetProcAddress(nint hModule, string procedureName);
            [DllImport("kernel32.dll")]
            public static extern bool FreeLibrary(nint hModule);
        }

        /// <summary>
        /// Native code passes a wide string, which is marshaled to a managed string.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void dCallback([MarshalAs(UnmanagedType.LPWStr)] string exception_info);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void dFail();

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void dInitialise([MarshalAs(UnmanagedType.LPWStr)] string dumps, [MarshalAs(UnmanagedType.FunctionPtr)] dCallback callback);

    }
}
