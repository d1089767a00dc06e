// Stand-in for fo-dicom 5 (FellowOakDicom), which no registry here serves: DIMSE status codes (PS3.7 Annex C, PS3.4 Annex C), priority and query/retrieve level.
using System;
using System.Collections.Generic;

namespace FellowOakDicom.Network
{
    public enum DicomState { Success, Cancel, Pending, Warning, Failure }

    // Priority (0000,0700) values of PS3.7 §E.1.
    public enum DicomPriority : ushort { Medium = 0, High = 1, Low = 2 }

    public enum DicomQueryRetrieveLevel { Patient, Study, Series, Image, Worklist }

    public sealed class DicomStatus : IEquatable<DicomStatus>
    {
        private static readonly Dictionary<ushort, DicomStatus> Known = new Dictionary<ushort, DicomStatus>();

        private DicomStatus(ushort code, string description, bool register = true)
        {
            Code = code;
            Description = description;
            State = StateOf(code);
            if (register) Known[code] = this;
        }

        public ushort Code { get; }
        public DicomState State { get; }
        internal string Description { get; }

        public static readonly DicomStatus Success = new DicomStatus(0x0000, "Success");
        public static readonly DicomStatus Pending = new DicomStatus(0xFF00, "Pending");
        public static readonly DicomStatus PendingWarning = new DicomStatus(0xFF01, "Pending: Warning (optional keys not supported)");
        public static readonly DicomStatus ProcessingFailure = new DicomStatus(0x0110, "Processing failure");
        public static readonly DicomStatus InvalidArgumentValue = new DicomStatus(0x0115, "Invalid argument value");
        public static readonly DicomStatus NoSuchSOPClass = new DicomStatus(0x0118, "No such SOP class");
        public static readonly DicomStatus NoSuchActionType = new DicomStatus(0x0123, "No such action type");
        public static readonly DicomStatus NotAuthorized = new DicomStatus(0x0124, "Refused: Not authorized");
        public static readonly DicomStatus ResourceLimitation = new DicomStatus(0x0213, "Resource limitation");
        public static readonly DicomStatus QueryRetrieveUnableToPerformSuboperations = new DicomStatus(0xA702, "Refused: Out of resources - Unable to perform sub-operations");
        public static readonly DicomStatus QueryRetrieveMoveDestinationUnknown = new DicomStatus(0xA801, "Refused: Move destination unknown");
        public static readonly DicomStatus QueryRetrieveSubOpsOneOrMoreFailures = new DicomStatus(0xB000, "Warning: Sub-operations complete - One or more failures");
        public static readonly DicomStatus QueryRetrieveIdentifierDoesNotMatchSOPClass = new DicomStatus(0xA900, "Failed: Identifier does not match SOP class");
        public static readonly DicomStatus QueryRetrieveUnableToProcess = new DicomStatus(0xC000, "Failed: Unable to process");
        internal static readonly DicomStatus SOPClassNotSupported = new DicomStatus(0x0122, "Refused: SOP class not supported");
        internal static readonly DicomStatus UnrecognizedOperation = new DicomStatus(0x0211, "Unrecognized operation");

        internal static DicomStatus Lookup(ushort code) =>
            Known.TryGetValue(code, out DicomStatus status) ? status : new DicomStatus(code, StateOf(code).ToString(), false);

        private static DicomState StateOf(ushort code)
        {
            if (code == 0x0000) return DicomState.Success;
            if (code == 0xFF00 || code == 0xFF01) return DicomState.Pending;
            if (code == 0xFE00) return DicomState.Cancel;
            if (code == 0x0001 || code == 0x0107 || code == 0x0116 || (code & 0xF000) == 0xB000) return DicomState.Warning;
            return DicomState.Failure;
        }

        public bool Equals(DicomStatus other) => other is not null && other.Code == Code;
        public override bool Equals(object obj) => Equals(obj as DicomStatus);
        public override int GetHashCode() => Code;
        public static bool operator ==(DicomStatus a, DicomStatus b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(DicomStatus a, DicomStatus b) => !(a == b);
        public override string ToString() => $"{Description} [0x{Code:X4}]";
    }
}
