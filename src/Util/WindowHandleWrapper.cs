/*
 * Presents a raw window handle as an IWin32Window, so it can be passed where Windows Forms expects
 * one, such as a dialog owner.
 */
namespace VBARuntime.Util
{
    using System;
    using System.Windows.Forms;

    internal class WindowHandleWrapper : IWin32Window
    {
        public IntPtr handle = IntPtr.Zero;

        public WindowHandleWrapper(IntPtr handle)
        {
            this.handle = handle;
        }

        public virtual IntPtr Handle
        {
            get { return this.handle; }
        }
    }
}
