using System;
using System.DirectoryServices;
using Microsoft.Data.Sqlite;
using System.Text.Json;
using System.Security.Cryptography;
using System.Resources;
using NLog.Fluent;
using System.Data.Common;
using NLog;

namespace MibeRen.ADUserMgmt.Service
{
    /// <summary>
    /// Default sequential layout, so field order and types must stay as declared for interop.
    /// </summary>
    public struct LsaString
    {
        public UInt16 Length;
        public UInt16 MaximumLength;
        public IntPtr Buffer;
    }
}
