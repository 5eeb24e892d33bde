// Stand-in for Unity's UnityEngine.Hash128: a 128-bit hash of data, shown as 32 hex digits.
using System;
using System.Security.Cryptography;
using System.Text;

namespace UnityEngine
{
    [Serializable]
    public struct Hash128 : IEquatable<Hash128>
    {
        ulong u64_0;
        ulong u64_1;

        public Hash128(ulong u64_0, ulong u64_1)
        {
            this.u64_0 = u64_0;
            this.u64_1 = u64_1;
        }

        public static Hash128 Compute(string data)
        {
            // The digest is MD5 of the string's UTF-8 bytes, so equal strings give equal hashes
            // here, but not the values Unity computes for the same string.
            byte[] digest = MD5.HashData(Encoding.UTF8.GetBytes(data ?? ""));
            return new Hash128(BitConverter.ToUInt64(digest, 0), BitConverter.ToUInt64(digest, 8));
        }

        public static Hash128 Parse(string hashString)
        {
            ulong a = 0, b = 0;
            if (hashString != null && hashString.Length >= 32)
            {
                a = Convert.ToUInt64(hashString.Substring(0, 16), 16);
                b = Convert.ToUInt64(hashString.Substring(16, 16), 16);
            }
            return new Hash128(a, b);
        }

        public static bool operator ==(Hash128 a, Hash128 b) { return a.u64_0 == b.u64_0 && a.u64_1 == b.u64_1; }
        public static bool operator !=(Hash128 a, Hash128 b) { return !(a == b); }
        public bool Equals(Hash128 other) { return this == other; }
        public override bool Equals(object other) { return other is Hash128 h && Equals(h); }
        public override int GetHashCode() { return u64_0.GetHashCode() ^ u64_1.GetHashCode(); }
        public override string ToString() { return u64_0.ToString("x16") + u64_1.ToString("x16"); }
    }
}
