using System;
using System.Collections.Generic;
using System.Net;

namespace LORVIDEX.Core.Identity
{
    public sealed class QueryRetrievePeerDecision
    {
        internal QueryRetrievePeerDecision(
            bool allowed,
            bool isRegistered,
            string reason,
            string gateMode,
            string registeredHost = null)
        {
            Allowed = allowed;
            IsRegistered = isRegistered;
            Reason = reason;
            GateMode = gateMode;
            RegisteredHost = registeredHost;
        }

        /// <summary>The registered row's host when the calling AE was found (may be empty); otherwise null.</summary>
        public string RegisteredHost { get; }
        public bool Allowed { get; }
        public bool IsRegistered { get; }
        public string Reason { get; }
        public string GateMode { get; }
    }

    public static class QueryRetrievePeerGateModes
    {
        public const string SettingKey = "dicomQueryRetrievePeerGate";

        public const string Open = "open";
        public const string Registered = "registered";

        // Bool true, "registered" or "true" (optionally JSON-quoted) mean registered;
        // anything else is open.
        public static string Parse(object stored)
        {
            if (stored == null) return Open;
            if (stored is bool) return ((bool)stored) ? Registered : Open;
            var text = (stored as string);
            if (text == null) return Open;
            text = text.Trim();
            if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"')
            {
                text = text.Substring(1, text.Length - 2).Trim();
            }
            return (string.Equals(text, Registered, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase))
                ? Registered
                : Open;
        }
    }

    public static class QueryRetrievePeerGate
    {
        // Reason codes: the canonical wording the refusal surface may surface.
        public const string ReasonRegisteredPeer = "registered-peer";
        public const string ReasonCallingAeMissing = "calling-ae-missing";
        public const string ReasonRegistryUnavailable = "registry-unavailable";
        public const string ReasonRegistryEmpty = "registry-empty";
        public const string ReasonCallingAeNotRegistered = "calling-ae-not-registered";
        public const string ReasonCallingAeDisabled = "calling-ae-disabled";
        public const string ReasonGateError = "gate-error";
        public const string ReasonHostMismatch = "host-mismatch";

        /// <summary>Decision for a gate that threw while evaluating. <c>open</c> admits, anything else refuses.</summary>
        public static QueryRetrievePeerDecision GateError(string gateMode)
        {
            var mode = QueryRetrievePeerGateModes.Parse(gateMode);
            return new QueryRetrievePeerDecision(mode == QueryRetrievePeerGateModes.Open, false, ReasonGateError, mode);
        }

        /// <summary>
        /// The refusal comment, worded after the reason: a disabled AE says "disabled"; an
        /// unregistered or missing calling AE, or an empty registry, says "not registered".
        /// </summary>
        public static string RefusalComment(string reason)
        {
            switch (reason)
            {
                case ReasonCallingAeDisabled:
                    return "Calling AE disabled in DradeZa Options > DICOM";
                case ReasonCallingAeNotRegistered:
                case ReasonRegistryEmpty:
                case ReasonCallingAeMissing:
                    return "Calling AE not registered in DradeZa Options > DICOM";
                default:
                    return "Query/retrieve gate: see DradeZa Options > DICOM";
            }
        }

        /// <summary>Host-less lookup (tests, and callers with no remote host at hand).</summary>
        public static QueryRetrievePeerDecision Evaluate(
            string callingAe,
            IEnumerable<QueryRetrievePeer> registeredPeers,
            string gateMode)
        {
            return Evaluate(callingAe, registeredPeers, gateMode, null);
        }

        /// <summary>
        /// Decides whether a Query/Retrieve association's calling AE may proceed.
        /// <paramref name="registeredPeers"/> is what the peer store resolved; <c>null</c>
        /// means the store could not be read. When the registered row carries an IP-literal
        /// host that is <b>different</b> from <paramref name="remoteHost"/>, the reason is
        /// <see cref="ReasonHostMismatch"/> (refused unless the gate is open) and
        /// <see cref="QueryRetrievePeerDecision.RegisteredHost"/> carries the registered host.
        /// </summary>
        public static QueryRetrievePeerDecision Evaluate(
            string callingAe,
            IEnumerable<QueryRetrievePeer> registeredPeers,
            string gateMode,
            string remoteHost)
        {
            var mode = QueryRetrievePeerGateModes.Parse(gateMode);

            string registeredHost;
            var reason = Lookup(callingAe, registeredPeers, remoteHost, out registeredHost);
            // Only ReasonRegisteredPeer and ReasonHostMismatch count as registered.
            var isRegistered = (reason == ReasonRegisteredPeer || reason == ReasonHostMismatch);
            var allowed = (reason == ReasonRegisteredPeer || mode == QueryRetrievePeerGateModes.Open);
            return new QueryRetrievePeerDecision(allowed, isRegistered, reason, mode, registeredHost);
        }

        /// <summary>
        /// The "how to fix" half of a refusal comment; a host mismatch names the remote host.
        /// </summary>
        public static string RefusalFixHint(string reason, string remoteHost)
        {
            if (reason == ReasonHostMismatch && !string.IsNullOrWhiteSpace(remoteHost))
            {
                return "set the row's Host to " + remoteHost.Trim() + " or a hostname in Options > DICOM";
            }
            return RefusalFixHint(reason);
        }

        /// <summary>
        /// The "how to fix" half of a refusal comment, worded after the reason.
        /// </summary>
        public static string RefusalFixHint(string reason)
        {
            if (reason == ReasonCallingAeDisabled
                || reason == ReasonCallingAeNotRegistered
                || reason == ReasonRegistryEmpty
                || reason == ReasonCallingAeMissing)
            {
                return "register and enable the calling AE in Options > DICOM";
            }
            return "see Options > DICOM";
        }

        /// <summary>
        /// True when both texts are IPv4 or IPv6 literals and denote DIFFERENT addresses.
        /// IPv4-mapped IPv6 forms compare as IPv4. When either address is a loopback
        /// address the result is false. Hostnames are not representable here — both must
        /// be IP literals.
        /// </summary>
        public static bool IsDifferentIpLiteral(string registeredHost, string remoteHost)
        {
            IPAddress registered;
            IPAddress remote;
            if (!TryParseIpLiteral(registeredHost, out registered)
                || !TryParseIpLiteral(remoteHost, out remote))
            {
                return false;
            }
            // Loopback on either side is never reported as a mismatch.
            if (IPAddress.IsLoopback(registered) || IPAddress.IsLoopback(remote)) return false;
            var registeredBytes = registered.GetAddressBytes();
            var remoteBytes = remote.GetAddressBytes();
            if (registeredBytes.Length != remoteBytes.Length) return true;
            for (var i = 0; i < registeredBytes.Length; i++)
            {
                if (registeredBytes[i] != remoteBytes[i]) return true;
            }
            return false;
        }

        /// <summary>True when both texts are IP literals and denote the SAME address (IPv4 or IPv6).
        /// Hostnames are not representable here.</summary>
        public static bool IsSameIpLiteral(string registeredHost, string remoteHost)
        {
            IPAddress registered;
            IPAddress remote;
            if (!TryParseIpLiteral(registeredHost, out registered)
                || !TryParseIpLiteral(remoteHost, out remote))
            {
                return false;
            }
            // Loopback forms are all the same device, and a loopback and a non-loopback
            // address are NOT the same sender.
            if (IPAddress.IsLoopback(registered) || IPAddress.IsLoopback(remote))
            {
                return IPAddress.IsLoopback(registered) && IPAddress.IsLoopback(remote);
            }
            return !IsDifferentIpLiteral(registeredHost, remoteHost);
        }

        /// <summary>
        /// True when <paramref name="text"/> is an IPv4 dotted-quad (four decimal octets of at
        /// most three digits, each at most 255) or an IPv6 literal, optionally wrapped in
        /// brackets and with an optional %zone-id suffix.
        /// </summary>
        public static bool IsIpLiteral(string text)
        {
            IPAddress address;
            return TryParseIpLiteral(text, out address);
        }

        private static bool TryParseIpLiteral(string text, out IPAddress address)
        {
            address = null;
            if (string.IsNullOrWhiteSpace(text)) return false;
            var value = text.Trim();
            if (value.Length >= 2 && value[0] == '[' && value[value.Length - 1] == ']')
            {
                value = value.Substring(1, value.Length - 2);
            }
            if (value.IndexOf(':') >= 0)
            {
                // IPv6 literal with an optional zone-id suffix; IPv4-mapped forms become IPv4.
                var zoneIndex = value.IndexOf('%');
                if (zoneIndex >= 0) value = value.Substring(0, zoneIndex);
                if (!IPAddress.TryParse(value, out address)
                    || address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)
                {
                    address = null;
                    return false;
                }
                if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
                return true;
            }
            // Dotted-quad form: exactly four decimal octets.
            var octets = value.Split('.');
            if (octets.Length != 4) return false;
            foreach (var octet in octets)
            {
                int parsed;
                if (octet.Length == 0 || octet.Length > 3 || !IsAllDigits(octet)
                    || !int.TryParse(octet, out parsed) || parsed > 255)
                {
                    return false;
                }
            }
            return IPAddress.TryParse(value, out address)
                && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
        }

        private static bool IsAllDigits(string text)
        {
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] < '0' || text[i] > '9') return false;
            }
            return true;
        }

        private static string Lookup(
            string callingAe,
            IEnumerable<QueryRetrievePeer> registeredPeers,
            string remoteHost,
            out string registeredHost)
        {
            registeredHost = null;
            if (AeTitle.Normalize(callingAe) == null) return ReasonCallingAeMissing;
            if (registeredPeers == null) return ReasonRegistryUnavailable;

            var sawCallable = false;
            foreach (var peer in registeredPeers)
            {
                if (peer == null || AeTitle.Normalize(peer.AeTitle) == null) continue;
                sawCallable = true;
                if (!AeTitle.Equals(peer.AeTitle, callingAe)) continue;
                registeredHost = peer.Host;
                if (!peer.IsEnabled) return ReasonCallingAeDisabled;
                return IsDifferentIpLiteral(peer.Host, remoteHost)
                    ? ReasonHostMismatch
                    : ReasonRegisteredPeer;
            }
            return sawCallable ? ReasonCallingAeNotRegistered : ReasonRegistryEmpty;
        }
    }
}
