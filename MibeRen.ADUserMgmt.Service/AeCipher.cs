/*
 * Byte codes naming cipher and MAC algorithms, with zero reserved for an unknown value.
 */
namespace MibeRen.ADUserMgmt.Service
{
    public enum AeCipher : byte
        {
            Unknown = 0x00,
            Aes256CbcPkcs7 = 0x01
        };
        public enum AeMac : byte
        {
            Unknown = 0x00,
            HMACSHA256 = 0x01,
            HMACSHA384 = 0x02
        };
}
