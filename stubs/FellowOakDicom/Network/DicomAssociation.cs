// Stand-in for fo-dicom 5 (FellowOakDicom), which no registry here serves: association, presentation contexts, extended negotiation, reject/abort codes (PS3.7 Annex D, PS3.8 §7, §9.3).
using System.Collections.Generic;

namespace FellowOakDicom.Network
{
    public sealed class DicomAssociation
    {
        public DicomAssociation(string callingAe, string calledAe)
        {
            CallingAE = callingAe;
            CalledAE = calledAe;
        }

        public string CallingAE { get; set; }
        public string CalledAE { get; set; }
        public string RemoteHost { get; internal set; }
        public List<DicomPresentationContext> PresentationContexts { get; } = new List<DicomPresentationContext>();
        public List<DicomExtendedNegotiation> ExtendedNegotiations { get; } = new List<DicomExtendedNegotiation>();
        internal int RemotePort;
        internal uint MaximumPDULength;
        internal int MaxAsyncOpsInvoked = 1, MaxAsyncOpsPerformed = 1;
        internal bool AsyncOpsProposed;

        public override string ToString() => $"{CallingAE} -> {CalledAE} ({PresentationContexts.Count} presentation contexts)";
    }

    // Result/reason of an A-ASSOCIATE-AC presentation context item (PS3.8 §9.3.3.2).
    public enum DicomPresentationContextResult : byte
    {
        Accept = 0,
        RejectUser = 1,
        RejectNoReason = 2,
        RejectAbstractSyntaxNotSupported = 3,
        RejectTransferSyntaxesNotSupported = 4,
        Proposed = 255
    }

    public sealed class DicomPresentationContext
    {
        private readonly List<DicomTransferSyntax> mTransferSyntaxes = new List<DicomTransferSyntax>();

        public DicomPresentationContext(byte presentationContextId, DicomUID abstractSyntax)
        {
            ID = presentationContextId;
            AbstractSyntax = abstractSyntax;
            Result = DicomPresentationContextResult.Proposed;
        }

        public byte ID { get; internal set; }
        public DicomUID AbstractSyntax { get; internal set; }
        public DicomPresentationContextResult Result { get; private set; }
        public DicomTransferSyntax AcceptedTransferSyntax { get; private set; }
        internal bool HasRoles, UserRole, ProviderRole;

        public void AddTransferSyntax(DicomTransferSyntax transferSyntax)
        {
            if (transferSyntax != null && !mTransferSyntaxes.Contains(transferSyntax)) mTransferSyntaxes.Add(transferSyntax);
        }

        public IList<DicomTransferSyntax> GetTransferSyntaxes() => mTransferSyntaxes;

        public void SetResult(DicomPresentationContextResult result) => SetResult(result, AcceptedTransferSyntax);

        public void SetResult(DicomPresentationContextResult result, DicomTransferSyntax acceptedTransferSyntax)
        {
            Result = result;
            AcceptedTransferSyntax = result == DicomPresentationContextResult.Accept ? acceptedTransferSyntax : null;
        }

        // Accepts the first syntax of the acceptor's preference list that the requestor proposed.
        public bool AcceptTransferSyntaxes(params DicomTransferSyntax[] acceptedTransferSyntaxes)
        {
            if (Result == DicomPresentationContextResult.Accept) return true;
            foreach (DicomTransferSyntax ts in acceptedTransferSyntaxes)
            {
                if (ts != null && mTransferSyntaxes.Contains(ts))
                {
                    SetResult(DicomPresentationContextResult.Accept, ts);
                    return true;
                }
            }
            SetResult(DicomPresentationContextResult.RejectTransferSyntaxesNotSupported);
            return false;
        }

        // A context in which this application is the SCP of the class (a storage class for C-GET sub-operations).
        public static DicomPresentationContext GetScpRolePresentationContext(DicomUID abstractSyntax, params DicomTransferSyntax[] transferSyntaxes)
        {
            var pc = new DicomPresentationContext(0, abstractSyntax);
            pc.SetRoles(false, true);
            foreach (DicomTransferSyntax ts in transferSyntaxes.Length == 0
                ? new[] { DicomTransferSyntax.ExplicitVRLittleEndian, DicomTransferSyntax.ImplicitVRLittleEndian } : transferSyntaxes)
                pc.AddTransferSyntax(ts);
            return pc;
        }

        internal void SetRoles(bool userRole, bool providerRole)
        {
            HasRoles = true;
            UserRole = userRole;
            ProviderRole = providerRole;
        }

        public override string ToString() => $"[{ID}] {AbstractSyntax?.Name} {Result} {AcceptedTransferSyntax}";
    }

    // Service-class-application-information of an extended negotiation item; octets are indexed from 1.
    public class DicomServiceApplicationInfo
    {
        private readonly byte[] mBytes;

        public DicomServiceApplicationInfo(byte[] rawApplicationInfo) => mBytes = rawApplicationInfo ?? new byte[0];

        public int Count => mBytes.Length;
        public byte this[byte index] => mBytes[index - 1];
        internal byte[] GetBytes() => mBytes;
    }

    public class DicomCFindApplicationInfo : DicomServiceApplicationInfo
    {
        public DicomCFindApplicationInfo(byte[] rawApplicationInfo) : base(rawApplicationInfo) { }
    }

    public sealed class DicomExtendedNegotiation
    {
        public DicomExtendedNegotiation(DicomUID sopClassUid, DicomServiceApplicationInfo requestedApplicationInfo)
        {
            SopClassUid = sopClassUid;
            RequestedApplicationInfo = requestedApplicationInfo;
        }

        public DicomUID SopClassUid { get; }
        public DicomServiceApplicationInfo RequestedApplicationInfo { get; }
        public DicomServiceApplicationInfo AcceptedApplicationInfo { get; private set; }

        public void AcceptApplicationInfo(DicomServiceApplicationInfo acceptedApplicationInfo) => AcceptedApplicationInfo = acceptedApplicationInfo;
    }

    public enum DicomRejectResult : byte { Permanent = 1, Transient = 2 }

    public enum DicomRejectSource : byte { ServiceUser = 1, ServiceProviderACSE = 2, ServiceProviderPresentation = 3 }

    // Reason/diagnostic of A-ASSOCIATE-RJ; the low byte is the wire value for its source.
    public enum DicomRejectReason
    {
        NoReasonGiven = 1,
        ApplicationContextNotSupported = 2,
        CallingAENotRecognized = 3,
        CalledAENotRecognized = 7,
        ProtocolVersionNotSupported = 0x102,
        TemporaryCongestion = 0x201,
        LocalLimitExceeded = 0x202
    }

    public enum DicomAbortSource : byte { ServiceUser = 0, Unknown = 1, ServiceProvider = 2 }

    public enum DicomAbortReason : byte
    {
        NotSpecified = 0,
        UnrecognizedPDU = 1,
        UnexpectedPDU = 2,
        UnrecognizedPDUParameter = 4,
        UnexpectedPDUParameter = 5,
        InvalidPDUParameter = 6
    }
}
