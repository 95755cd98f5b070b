/*
 * Builds an LsaString whose Buffer holds an ANSI copy of a .NET string in unmanaged memory, and
 * frees that memory once, through Dispose or the finalizer.
 */
using System;
using System.Runtime.InteropServices;

namespace MibeRen.ADUserMgmt.Service
{
    public class LsaStringWrapper : IDisposable
    {
        public LsaString AnsiString { get; set; }

        private bool isDisposed = false;

        public LsaStringWrapper(string value)
        {
            // Length and MaximumLength both take the character count, with no terminating null
            // counted.
            AnsiString = new LsaString()
            {
                Length = (ushort)value.Length,
                MaximumLength = (ushort)value.Length,
                Buffer = Marshal.StringToHGlobalAnsi(value)
            };
        }

        ~LsaStringWrapper()
        {
            Dispose(disposing: false);
        }

        protected virtual void Dispose(bool disposing)
        {
            // A second Dispose call returns here, so the buffer is never freed twice.
            if (isDisposed)
            {
                return;
            }

            if (AnsiString.Buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(AnsiString.Buffer);
            }

            isDisposed = true;
        }

        public void Dispose()
        {
            // The buffer is already freed, so the finalizer is not needed.
            Dispose(disposing: true); GC.SuppressFinalize(this);
        }
    }
}
