/*
 * Changes the macOS application activation policy by calling the Objective-C runtime directly
 * through the AppKit binary. It looks up the NSApplication class and its sharedApplication object
 * once, caches that pointer, and sends setActivationPolicy: with the chosen policy as a native
 * long.
 */
using System;
using System.Runtime.InteropServices;

namespace VcsTray
{
    internal class MacOSInterop
    {
        [DllImport(AppKitLibrary, EntryPoint = "objc_msgSend")]
        static extern IntPtr objc_msgSend_IntPtr(
            IntPtr receiver,
            IntPtr selector);

        /// <summary>
        /// objc_msgSend is bound a second time with another signature, one binding per argument
        /// shape that is sent.
        /// </summary>
        [DllImport(AppKitLibrary, EntryPoint = "objc_msgSend")]
        static extern bool objc_msgSend_bool_long(
            IntPtr receiver,
            IntPtr selector,
            long arg);

        [DllImport(AppKitLibrary, EntryPoint = "sel_registerName")]
        static extern IntPtr sel_registerName(string name);

        [DllImport(AppKitLibrary, EntryPoint = "objc_getClass")]
        static extern IntPtr objc_getClass(string name);

        internal static void SetActivationPolicy(NSApplicationActivationPolicy policy)
        {
            IntPtr sharedApp = GetSharedApplication();
            IntPtr selector = sel_registerName("setActivationPolicy:");
            objc_msgSend_bool_long(sharedApp, selector, (long)policy);
        }

        /// <summary>
        /// The pointer is fetched on first use only; later calls return the cached value.
        /// </summary>
        static IntPtr GetSharedApplication()
        {
            if (mSharedApplication == IntPtr.Zero)
            {
                IntPtr nsAppClass = objc_getClass("NSApplication");   // Get the NSApplication class
                IntPtr selector = sel_registerName("sharedApplication"); // Get the sharedApplication selector
                mSharedApplication = objc_msgSend_IntPtr(nsAppClass, selector);
            }
            return mSharedApplication;
        }

        /// <summary>
        /// Regular is an ordinary app with a Dock icon and menu bar; Accessory runs the app without
        /// a Dock icon.
        /// </summary>
        internal enum NSApplicationActivationPolicy : long
        {
            Regular = 0,
            Accessory = 1,
        }

        const string AppKitLibrary = "/System/Library/Frameworks/AppKit.framework/AppKit";

        static IntPtr mSharedApplication = IntPtr.Zero;
    }
}
