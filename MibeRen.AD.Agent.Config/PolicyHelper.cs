/*
 * Translates an account name to its binary SID, opens the local LSA policy, adds one named right
 * to that SID and closes the policy handle. The open call and the add call each give an NT status,
 * which is turned into a Windows error code, logged when nonzero and returned. Callers therefore
 * check the integer rather than catch exceptions, except that a name that does not map to an
 * account throws from Translate before any policy work starts.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using NLog;

namespace MibeRen.AD.Agent.Config
{
    /// <summary>
    /// Grants an account a user right (such as SeServiceLogonRight) through the LSA policy API.
    /// </summary>
    internal static class PolicyHelper
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Access mask bits, OR-ed together in the LsaOpenPolicy call.
        /// </summary>
        private const int POLICY_CREATE_ACCOUNT = 0x00000010;
        private const int POLICY_LOOKUP_NAMES = 0x00000800;
        /// <summary>
        /// Bytes per UTF-16 character, because the LSA_UNICODE_STRING lengths count bytes, not
        /// characters.
        /// </summary>
        private const int UnicodeEncodingSize = 2;

        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_OBJECT_ATTRIBUTES
        {
            public int Length;
            public IntPtr RootDirectory;
            public IntPtr ObjectName;
            public int Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        /// <summary>
        /// CharSet.Unicode marshals Buffer as a pointer to UTF-16 text; Length leaves out the
        /// terminating null, and MaximumLength counts it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct LSA_UNICODE_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            public string Buffer;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint LsaOpenPolicy(IntPtr systemName, ref LSA_OBJECT_ATTRIBUTES objectAttributes, int desiredAccess, out IntPtr policyHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint LsaAddAccountRights(IntPtr policyHandle, byte[] accountSid, LSA_UNICODE_STRING[] userRights, int countOfRights);

        [DllImport("advapi32.dll")]
        private static extern uint LsaClose(IntPtr policyHandle);

        [DllImport("advapi32.dll")]
        private static extern int LsaNtStatusToWinError(uint status);

        /// <summary>
        /// Gives the account the right on this machine; returns the Windows error code, 0 on success.
        /// </summary>
        public static int SetRight(string accountName, string rightName)
        {
            // LsaAddAccountRights takes the SID in binary form, so the translated SID is copied
            // into a byte array of exactly BinaryLength bytes.
            var sid = (SecurityIdentifier)new NTAccount(accountName).Translate(typeof(SecurityIdentifier));
            byte[] sidBytes = new byte[sid.BinaryLength];
            sid.GetBinaryForm(sidBytes, 0);

            // Only Length is set; every other member stays zero, and IntPtr.Zero as the system
            // name opens the policy of the local machine.
            var attributes = new LSA_OBJECT_ATTRIBUTES { Length = Marshal.SizeOf(typeof(LSA_OBJECT_ATTRIBUTES)) };
            int error = LsaNtStatusToWinError(LsaOpenPolicy(IntPtr.Zero, ref attributes, POLICY_CREATE_ACCOUNT | POLICY_LOOKUP_NAMES, out IntPtr policy));
            if (error != 0)
            {
                logger.Error("LsaOpenPolicy failed: {0}", error);
                return error;
            }
            try
            {
                // For "SeServiceLogonRight" (19 characters), Length is 38 and MaximumLength is 40.
                var right = new LSA_UNICODE_STRING
                {
                    Buffer = rightName,
                    Length = (ushort)(rightName.Length * UnicodeEncodingSize),
                    MaximumLength = (ushort)((rightName.Length + 1) * UnicodeEncodingSize)
                };
                error = LsaNtStatusToWinError(LsaAddAccountRights(policy, sidBytes, new[] { right }, 1));
                if (error != 0)
                {
                    logger.Error("LsaAddAccountRights {0} for {1} failed: {2}", rightName, accountName, error);
                }
                return error;
            }
            finally
            {
                // This is reached only after the open succeeded, and it closes the handle whether
                // adding the right failed or not.
                LsaClose(policy);
            }
        }

    }
}
