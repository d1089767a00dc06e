using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace LORVIDEX.Core.Ingest
{
    // Signs in to an SMB share over SMB2 with NTLMv2 inside SPNEGO, building
    // and reading each message itself, and tells whether the typed account is
    // accepted and may list the share. The caller carries the messages over
    // the connection; this only builds and reads them.
    //
    // The answers this must tell apart are have-no-account (1326) and
    // access-denied (5).
    public sealed class SmbSignInProbe
    {
        // NTSTATUS codes, which the SMB2 session answers in
        public const uint StatusSuccess = 0x00000000;
        public const uint StatusMoreProcessingRequired = 0xC0000016;
        public const uint StatusLogonFailure = 0xC000006D;
        public const uint StatusAccountRestriction = 0xC000006E;
        public const uint StatusInvalidLogonHours = 0xC000006F;
        public const uint StatusInvalidWorkstation = 0xC0000070;
        public const uint StatusPasswordExpired = 0xC0000071;
        public const uint StatusAccountDisabled = 0xC0000072;
        public const uint StatusAccessDenied = 0xC0000022;
        public const uint StatusBadNetworkName = 0xC00000CC;
        public const uint StatusLogonTypeNotGranted = 0xC000015B;
        public const uint StatusAccountExpired = 0xC0000193;
        public const uint StatusPasswordMustChange = 0xC0000224;
        public const uint StatusAccountLockedOut = 0xC0000234;

        private const ushort CommandNegotiate = 0x0000;
        private const ushort CommandSessionSetup = 0x0001;
        private const ushort CommandTreeConnect = 0x0003;

        private const uint FlagServerToRedir = 0x00000001;
        private const uint FlagSigned = 0x00000008;

        // SMB2_NEGOTIATE_SIGNING_REQUIRED: the server's bit, not this client's.
        private const ushort SigningRequired = 0x0002;

        // Session flags for a guest or anonymous session, neither of which is
        // the typed account.
        private const ushort SessionFlagIsGuest = 0x0001;
        private const ushort SessionFlagIsNull = 0x0002;

        // NTLM negotiate flags: unicode, request target, sign, NTLM, always
        // sign, extended session security, target info, 128-bit and 56-bit.
        private const uint NtlmFlags = 0xA0888215;

        private static readonly byte[] NtlmSignature = new byte[] { 78, 84, 76, 77, 83, 83, 80, 0 };

        // DER-encoded object identifiers: SPNEGO (1.3.6.1.5.5.2) and
        // NTLMSSP (1.3.6.1.4.1.311.2.2.10).
        private static readonly byte[] SpnegoOid = new byte[] { 0x06, 0x06, 0x2b, 0x06, 0x01, 0x05, 0x05, 0x02 };
        private static readonly byte[] NtlmOid = new byte[] { 0x06, 0x0a, 0x2b, 0x06, 0x01, 0x04, 0x01, 0x82, 0x37, 0x02, 0x02, 0x0a };

        private readonly string mHost;
        private readonly string mShare;
        private readonly string mDomain;
        private readonly string mUser;
        private readonly string mPassword;
        private readonly byte[] mClientChallenge;
        private readonly long mClientTime;
        private readonly Guid mClientGuid;

        private ulong mMessageId;
        private ulong mSessionId;
        private bool mServerRequiresSigning;
        private byte[] mServerChallenge;
        private byte[] mTargetInfo;
        private uint mServerFlags;
        private byte[] mSessionKey;
        private const uint FileListDirectory = 0x00000001;
        private byte[] mNtlmNegotiate;

        // host and share make the \\host\share path of TREE_CONNECT;
        // clientChallenge is the 8-byte client nonce and clientTimeFileTime the
        // FILETIME used when the server sends no timestamp
        public SmbSignInProbe(string host, string share, string domain, string user, string password, byte[] clientChallenge, long clientTimeFileTime, Guid clientGuid)
        {
            mHost = host ?? string.Empty;
            mShare = share ?? string.Empty;
            mDomain = domain ?? string.Empty;
            mUser = user ?? string.Empty;
            mPassword = password ?? string.Empty;
            if (clientChallenge == null || clientChallenge.Length != 8)
            {
                throw new ArgumentException("8 bytes", "clientChallenge");
            }
            mClientChallenge = (byte[])clientChallenge.Clone();
            mClientTime = clientTimeFileTime;
            mClientGuid = clientGuid;
        }

        public uint NegotiateStatus { get; private set; }
        public uint SessionStatus { get; private set; }
        public uint TreeStatus { get; private set; }
        public ushort Dialect { get; private set; }
        public bool SignedInAsGuest { get; private set; }

        public byte[] Negotiate()
        {
            var body = new List<byte>();
            AddU16(body, 36);     // StructureSize
            AddU16(body, 2);      // DialectCount
            AddU16(body, 1);      // SecurityMode: signing enabled
            AddU16(body, 0);      // Reserved
            AddU32(body, 0);      // Capabilities
            body.AddRange(mClientGuid.ToByteArray());
            AddU64(body, 0);      // ClientStartTime
            AddU16(body, 0x0202); // 2.0.2
            AddU16(body, 0x0210); // 2.1
            return Frame(Header(CommandNegotiate, 0, 0, false), body.ToArray());
        }

        public bool ReadNegotiate(byte[] message)
        {
            NegotiateStatus = StatusOf(message);
            if (NegotiateStatus != StatusSuccess || message.Length < 64 + 6)
            {
                return false;
            }
            var body = 64;
            ushort signing = U16(message, body + 2);
            Dialect = U16(message, body + 4);
            mServerRequiresSigning = (signing & SigningRequired) != 0;

            return Dialect == 0x0202 || Dialect == 0x0210;
        }

        public byte[] SessionSetupNegotiate()
        {
            byte[] ntlm = NtlmNegotiateMessage();

            // SPNEGO negTokenInit offering NTLM, with the NTLM negotiate as its
            // mechToken and no mechListMIC
            byte[] spnego = Der(0x60,
                Concat(SpnegoOid,
                Der(0xA0, Der(0x30,
                    Concat(Der(0xA0, Der(0x30, NtlmOid)),
                    Der(0xA2, Der(0x04, ntlm)))))));

            return Frame(Header(CommandSessionSetup, 0, 0, false), SessionSetupBody(spnego));
        }

        // Reads the challenge; only STATUS_MORE_PROCESSING_REQUIRED means more of the handshake follows
        public bool ReadSessionSetupChallenge(byte[] message)
        {
            uint status = StatusOf(message);
            if (status != StatusMoreProcessingRequired)
            {
                SessionStatus = status;
                return false;
            }

            mSessionId = U64(message, 40);

            // The SPNEGO-wrapped Type 2 blob; its NTLMSSP members are unaligned and little-endian
            byte[] blob = SecurityBlob(message);
            int ntlm = IndexOf(blob, NtlmSignature);
            if (ntlm < 0 || blob.Length - ntlm < 48 || U32(blob, ntlm + 8) != 2)
            {
                SessionStatus = StatusLogonFailure;
                return false;
            }
            mServerFlags = U32(blob, ntlm + 20);
            mServerChallenge = Slice(blob, ntlm + 24, 8);

            ushort tiLength = U16(blob, ntlm + 40);
            int tiOffset = (int)U32(blob, ntlm + 44);
            mTargetInfo = tiLength > 0 && ntlm + tiOffset + tiLength <= blob.Length
                ? Slice(blob, ntlm + tiOffset, tiLength)
                : new byte[0];
            return true;
        }

        public byte[] SessionSetupAuthenticate()
        {
            byte[] ntlm = NtlmAuthenticateMessage();
            byte[] spnego = Der(0xA1, Der(0x30, Der(0xA2, Der(0x04, ntlm))));
            return Frame(Header(CommandSessionSetup, mSessionId, 0, false), SessionSetupBody(spnego));
        }

        // True only when this is the account that was typed
        public bool ReadSessionSetupResult(byte[] message)
        {
            SessionStatus = StatusOf(message);
            if (SessionStatus != StatusSuccess)
            {
                return false;
            }
            // SessionFlags, at body offset 2
            ushort flags = message.Length >= 64 + 4 ? U16(message, 64 + 2) : (ushort)0;
            SignedInAsGuest = (flags & (SessionFlagIsGuest | SessionFlagIsNull)) != 0;
            return !SignedInAsGuest;
        }

        // Signed when a session key exists: HMAC-SHA256 over the session key,
        // truncated to the signature field.
        public byte[] TreeConnect()
        {
            byte[] path = Encoding.Unicode.GetBytes("\\\\" + mHost + "\\" + mShare);

            var body = new List<byte>();
            AddU16(body, 9);                    // StructureSize
            AddU16(body, 0);                    // Reserved / Flags
            AddU16(body, 64 + 8);               // PathOffset: header + body
            AddU16(body, (ushort)path.Length);  // PathLength
            body.AddRange(path);

            return Frame(Header(CommandTreeConnect, mSessionId, 0, true), body.ToArray());
        }

        // Connected only when the share grants this account at least listing
        // the directory
        public bool ReadTreeConnect(byte[] message)
        {
            TreeStatus = StatusOf(message);
            MaximalAccess = TreeStatus == StatusSuccess && message.Length >= 64 + 16
                ? U32(message, 64 + 12)
                : 0;
            return TreeStatus == StatusSuccess && (MaximalAccess & FileListDirectory) != 0;
        }
        public uint MaximalAccess { get; private set; }

        // The outcome as an HRESULT over the Win32 code it corresponds to; 0
        // when the account signed in and may list the share
        public int ResultHResult()
        {
            if (SessionStatus != StatusSuccess)
            {
                return Win32HResult(Win32OfStatus(SessionStatus == StatusSuccess ? StatusLogonFailure : SessionStatus));
            }
            if (SignedInAsGuest)
            {
                return Win32HResult(1326); // ERROR_LOGON_FAILURE
            }
            if (TreeStatus != StatusSuccess)
            {
                return Win32HResult(Win32OfStatus(TreeStatus));
            }
            if ((MaximalAccess & FileListDirectory) == 0)
            {
                return Win32HResult(5); // ERROR_ACCESS_DENIED
            }
            return 0;
        }

        public static int Win32OfStatus(uint status)
        {
            switch (status)
            {
                case StatusSuccess:
                    return 0;
                case StatusLogonFailure:
                    return 1326; // ERROR_LOGON_FAILURE
                case StatusAccountLockedOut:
                    return 1909; // ERROR_ACCOUNT_LOCKED_OUT
                case StatusAccountDisabled:
                    return 1331; // ERROR_ACCOUNT_DISABLED
                case StatusAccountRestriction:
                    return 1327; // ERROR_ACCOUNT_RESTRICTION
                case StatusInvalidLogonHours:
                    return 1328; // ERROR_INVALID_LOGON_HOURS
                case StatusInvalidWorkstation:
                    return 1329; // ERROR_INVALID_WORKSTATION
                case StatusPasswordExpired:
                    return 1330; // ERROR_PASSWORD_EXPIRED
                case StatusAccountExpired:
                    return 1330; // ERROR_PASSWORD_EXPIRED
                case StatusPasswordMustChange:
                    return 1907; // ERROR_PASSWORD_MUST_CHANGE
                case StatusAccessDenied:
                    return 5; // ERROR_ACCESS_DENIED
                case StatusBadNetworkName:
                    return 67; // ERROR_BAD_NET_NAME
                case StatusLogonTypeNotGranted:
                    return 1385; // ERROR_LOGON_TYPE_NOT_GRANTED
                default:
                    return 1359; // ERROR_INTERNAL_ERROR
            }
        }

        private static int Win32HResult(int code)
        {
            return code == 0 ? 0 : unchecked((int)0x80070000 | code);
        }

        private byte[] NtlmNegotiateMessage()
        {
            var negotiation = new List<byte>();
            negotiation.AddRange(NtlmSignature);
            AddU32(negotiation, 1);
            AddU32(negotiation, NtlmFlags);

            // Empty domain and workstation buffers
            AddU64(negotiation, 0);
            AddU64(negotiation, 0);

            mNtlmNegotiate = negotiation.ToArray();
            return mNtlmNegotiate;
        }

        private byte[] NtlmAuthenticateMessage()
        {
            byte[] ntowf = NtOwfV2(mPassword, mUser, mDomain);

            // The timestamp signed over: the server's own when it sent one
            long serverTime;
            byte[] temp = Temp(ServerTimestamp(mTargetInfo, out serverTime) ? serverTime : mClientTime, mClientChallenge, mTargetInfo);

            // NTLMv2 response: the proof followed by the blob; the session key
            // is keyed on the proof
            byte[] proof = HmacMd5(ntowf, Concat(mServerChallenge, temp));
            byte[] response = Concat(proof, temp);
            mSessionKey = HmacMd5(ntowf, proof);

            byte[] lmResponse = new byte[24];
            if (!ServerTimestamp(mTargetInfo, out serverTime))
            {
                lmResponse = Concat(HmacMd5(ntowf, Concat(mServerChallenge, mClientChallenge)), mClientChallenge);
            }
            byte[] domain = Encoding.Unicode.GetBytes(mDomain);
            byte[] user = Encoding.Unicode.GetBytes(mUser);
            byte[] workstation = Encoding.Unicode.GetBytes("DRADEZA");
            uint flags = NtlmFlags & (mServerFlags == 0 ? NtlmFlags : mServerFlags | 0x1);

            int offset = 64; // Signature + MessageType + 6 security buffers + Flags
            var message = new List<byte>();
            message.AddRange(NtlmSignature);
            AddU32(message, 3);
            offset = AddField(message, lmResponse.Length, offset);
            offset = AddField(message, response.Length, offset);
            offset = AddField(message, domain.Length, offset);
            offset = AddField(message, user.Length, offset);
            offset = AddField(message, workstation.Length, offset);
            AddField(message, 0, offset);
            AddU32(message, flags);

            message.AddRange(lmResponse);
            message.AddRange(response);
            message.AddRange(domain);
            message.AddRange(user);
            message.AddRange(workstation);
            return message.ToArray();
        }

        // One security buffer: length, maximum length and offset
        private static int AddField(List<byte> message, int length, int offset)
        {
            AddU16(message, (ushort)length);
            AddU16(message, (ushort)length);
            AddU32(message, (uint)offset);
            return offset + length;
        }

        // NTOWFv2: HMAC-MD5 keyed on the MD4 of the UTF-16LE password, over the
        // upper-cased user followed by the domain
        public static byte[] NtOwfV2(string password, string user, string domain)
        {
            byte[] key = Md4.Hash(Encoding.Unicode.GetBytes(password ?? string.Empty));
            byte[] data = Encoding.Unicode.GetBytes((user ?? string.Empty).ToUpperInvariant() + (domain ?? string.Empty));
            return HmacMd5(key, data);
        }

        // blob (1, 1, six zeroes, timestamp as FILETIME, client nonce, zero, target info, zero)
        public static byte[] Temp(long timeFileTime, byte[] clientChallenge, byte[] targetInfo)
        {
            var blob = new List<byte>();
            blob.Add(1); blob.Add(1); blob.Add(0); blob.Add(0);
            blob.Add(0); blob.Add(0); blob.Add(0); blob.Add(0);
            AddU64(blob, (ulong)timeFileTime);
            blob.AddRange(clientChallenge);
            AddU32(blob, 0);
            blob.AddRange(targetInfo ?? new byte[0]);
            AddU32(blob, 0);
            return blob.ToArray();
        }

        public static byte[] NtProofStr(byte[] ntowfV2, byte[] serverChallenge, byte[] temp)
        {
            return HmacMd5(ntowfV2, Concat(serverChallenge, temp));
        }

        // The MsvAvTimestamp (7) in the server's target info; false when it sent none
        private static bool ServerTimestamp(byte[] targetInfo, out long timestamp)
        {
            timestamp = 0;
            int offset = 0;
            while (targetInfo != null && offset + 4 <= targetInfo.Length)
            {
                ushort id = U16(targetInfo, offset);
                ushort length = U16(targetInfo, offset + 2);
                if (id == 0)
                {
                    return false; // MsvAvEOL
                }
                if (id == 0x0007 && length == 8 && offset + 12 <= targetInfo.Length)
                {
                    timestamp = (long)U64(targetInfo, offset + 4);
                    return true;
                }
                offset += 4 + length;
            }
            return false;
        }

        // The 64-byte SMB2 header
        private byte[] Header(ushort command, ulong sessionId, uint treeId, bool sign)
        {
            var header = new List<byte>();
            header.AddRange(new byte[] { 0xFE, (byte)'S', (byte)'M', (byte)'B' });
            AddU16(header, 64);                // StructureSize
            AddU16(header, 0);                 // CreditCharge
            AddU32(header, 0);                 // Status
            AddU16(header, command);
            AddU16(header, 1);                 // Credits requested
            AddU32(header, sign ? FlagSigned : 0);
            AddU32(header, 0);                 // NextCommand: one message per frame, no chaining
            AddU64(header, mMessageId++);
            AddU32(header, 0xFEFF);            // Reserved (ProcessId)
            AddU32(header, treeId);
            AddU64(header, sessionId);
            header.AddRange(new byte[16]);     // Signature: zero until signed
            return header.ToArray();
        }

        // Length-prefixed framing of one message, signed when SessionSetup handed us a key
        private byte[] Frame(byte[] header, byte[] body)
        {
            byte[] message = Concat(header, body);

            if ((U32(message, 16) & FlagSigned) != 0)
            {
                if (mSessionKey == null)
                {
                    message[16] &= unchecked((byte)~(byte)FlagSigned); // no key: unsigned, which a server may still allow
                }
                else
                {
                    // Signed over the whole message with the 16 signature bytes zero, which they are
                    using (var sha = new HMACSHA256(mSessionKey))
                    {
                        byte[] mac = sha.ComputeHash(message);
                        Array.Copy(mac, 0, message, 48, 16); // truncated to 16
                    }
                }
            }

            byte[] frame = new byte[4 + message.Length]; // 4-byte big-endian length, then the message
            frame[0] = 0;
            frame[1] = (byte)(message.Length >> 16);
            frame[2] = (byte)(message.Length >> 8);
            frame[3] = (byte)message.Length;
            Array.Copy(message, 0, frame, 4, message.Length);
            return frame;
        }

        // StructureSize 25, Flags 0, SecurityMode signing enabled, Capabilities
        // and Channel 0, the token at 88, PreviousSessionId 0
        private static byte[] SessionSetupBody(byte[] token)
        {
            var body = new List<byte>();
            AddU16(body, 25);
            body.Add(0);
            body.Add(1);
            AddU32(body, 0);
            AddU32(body, 0);
            AddU16(body, 64 + 24);
            AddU16(body, (ushort)token.Length);
            AddU64(body, 0);
            body.AddRange(token);
            return body.ToArray();
        }

        // The four bytes of DirectTCP framing: the message length as a big-endian 24-bit value
        public static int FrameLength(byte[] prefix4)
        {
            return prefix4 == null || prefix4.Length < 4 ? -1 : (prefix4[1] << 16) | (prefix4[2] << 8) | prefix4[3];
        }

        private static uint StatusOf(byte[] message)
        {
            return message == null || message.Length < 64 || message[0] != 0xFE || message[1] != (byte)'S'
                ? 0xC0000001 // STATUS_UNSUCCESSFUL
                : U32(message, 8);
        }

        // The SPNEGO token from a SESSION_SETUP response: SecurityBufferOffset is relative to the header
        private static byte[] SecurityBlob(byte[] message)
        {
            if (message.Length < 64 + 8)
            {
                return new byte[0];
            }
            int offset = U16(message, 64 + 4);
            int length = U16(message, 64 + 6);
            return offset <= 0 || offset + length > message.Length ? new byte[0] : Slice(message, offset, length);
        }

        // DER tag, length and content, with long-form lengths of up to two octets
        private static byte[] Der(byte tag, byte[] content)
        {
            var b = new List<byte>();
            b.Add(tag);
            int n = content.Length;
            if (n < 0x80)
            {
                b.Add((byte)n);
            }
            else if (n < 0x100)
            {
                b.Add(0x81);
                b.Add((byte)n);
            }
            else
            {
                b.Add(0x82);
                b.Add((byte)(n >> 8));
                b.Add((byte)n);
            }
            b.AddRange(content);
            return b.ToArray();
        }
        internal static byte[] HmacMd5(byte[] key, byte[] data)
        {
            using (var hmac = new HMACMD5(key))
            {
                return hmac.ComputeHash(data);
            }
        }

        private static byte[] Concat(byte[] a, byte[] b)
        {
            var r = new byte[a.Length + b.Length];
            Array.Copy(a, r, a.Length);
            Array.Copy(b, 0, r, a.Length, b.Length);
            return r;
        }

        private static byte[] Slice(byte[] a, int start, int length)
        {
            var r = new byte[length];
            Array.Copy(a, start, r, 0, length);
            return r;
        }

        private static int IndexOf(byte[] hay, byte[] needle)
        {
            for (int i = 0; i + needle.Length <= hay.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && hay[i + j] == needle[j])
                {
                    j++;
                }
                if (j == needle.Length)
                {
                    return i;
                }
            }
            return -1;
        }

        private static void AddU16(List<byte> b, ushort v) { b.Add((byte)v); b.Add((byte)(v >> 8)); }
        private static void AddU32(List<byte> b, uint v) { for (int i = 0; i < 4; i++) { b.Add((byte)(v >> (8 * i))); } }
        private static void AddU64(List<byte> b, ulong v) { for (int i = 0; i < 8; i++) { b.Add((byte)(v >> (8 * i))); } }
        private static ushort U16(byte[] b, int i) { return (ushort)(b[i] | (b[i + 1] << 8)); }
        private static uint U32(byte[] b, int i) { return (uint)(b[i] | (b[i + 1] << 8) | (b[i + 2] << 16) | (b[i + 3] << 24)); }
        private static ulong U64(byte[] b, int i) { return U32(b, i) | ((ulong)U32(b, i + 4) << 32); }
    }
}
