/*
 * Defines what a file lookup for an image produces: candidate paths tagged by how they were built,
 * probe outcomes for each path, and a resolution holding the first candidate found plus every
 * miss. File access goes through IEyeSuiteFileProbe, so it can be replaced. The system
 * implementation maps filesystem results and known exceptions to states instead of throwing, and
 * it records only the exception's type name as detail.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LORVIDEX.Core.EyeSuite.Imaging {
    public enum EyeSuiteImageCandidateKind { MainFromRecordedRoot, SubFromRecordedRoot,
        MainFromConfiguredRoot, SubFromConfiguredRoot, MainDerivedFromSubRoot, SubDerivedFromMainRoot,
        UncAbsoluteMain, UncAbsoluteSub }

    /// <summary>
    /// The system probe below yields only Found, Missing, ServerUnavailable, AccessDenied,
    /// InvalidPath and Error.
    /// </summary>
    public enum EyeSuiteFileState { Found, Missing, ServerUnavailable, AccessDenied, InvalidPath, Error, FileMissing, FolderMissing, Skipped }

    /// <summary>One distinct existing-directory candidate path.</summary>
    public sealed class EyeSuiteImageCandidate {
        internal EyeSuiteImageCandidate(EyeSuiteImageCandidateKind kind, string path, string skipReason) {
            Kind = kind;
            Path = path;
            SkipReason = skipReason;
        }

        public EyeSuiteImageCandidateKind Kind { get; }
        public string Path { get; }
        public string SkipReason { get; }
        /// <summary>
        /// A skipped candidate is marked solely by a non-null SkipReason, and its Path may still be
        /// set.
        /// </summary>
        public bool IsSkipped { get { return SkipReason != null; } }
    }

    /// <summary>Redacted result of probing one resolver candidate.</summary>
    public struct EyeSuiteFileProbeResult {
        public EyeSuiteFileProbeResult(EyeSuiteFileState state, long? length, string detail) {
            State = state; Length = length; Detail = detail;
        }
        public EyeSuiteFileState State { get; }
        public long? Length { get; }
        public string Detail { get; }
    }

    public interface IEyeSuiteFileProbe { EyeSuiteFileProbeResult ProbeFile(string path); bool DirectoryExists(string path); }

    public sealed class EyeSuiteSystemFileProbe : IEyeSuiteFileProbe {
        /// <summary>
        /// The probe holds no state, so a single shared instance serves every caller.
        /// </summary>
        public static readonly EyeSuiteSystemFileProbe Instance = new EyeSuiteSystemFileProbe();

        public EyeSuiteFileProbeResult ProbeFile(string path) {
            try {
                FileInfo info = new FileInfo(path);
                // For a file that does not exist, an existing parent folder gives Missing. An
                // absent or unreachable parent gives ServerUnavailable, so an unreachable share
                // and a missing folder both report ServerUnavailable.
                return info.Exists
                    ? new EyeSuiteFileProbeResult(EyeSuiteFileState.Found, info.Length, null)
                    : new EyeSuiteFileProbeResult(
                        info.DirectoryName != null && Directory.Exists(info.DirectoryName)
                            ? EyeSuiteFileState.Missing : EyeSuiteFileState.ServerUnavailable,
                        null, null);
            } catch (UnauthorizedAccessException ex) {
                // Only the exception type name is kept, never its message.
                return new EyeSuiteFileProbeResult(EyeSuiteFileState.AccessDenied, null, ex.GetType().Name);
            } catch (System.Security.SecurityException ex) {
                return new EyeSuiteFileProbeResult(EyeSuiteFileState.AccessDenied, null, ex.GetType().Name);
            } catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException
                || ex is PathTooLongException) {
                return new EyeSuiteFileProbeResult(EyeSuiteFileState.InvalidPath, null, ex.GetType().Name);
            } catch (IOException ex) {
                // Remaining I/O failures map to Error, and other exception types propagate.
                return new EyeSuiteFileProbeResult(EyeSuiteFileState.Error, null, ex.GetType().Name);
            }
        }

        public bool DirectoryExists(string path) {
            // A null or empty path returns false without touching the filesystem. The listed
            // exceptions also yield false, as if the directory did not exist.
            try { return !string.IsNullOrEmpty(path) && Directory.Exists(path); }
            catch (Exception ex) when (ex is ArgumentException || ex is IOException
                || ex is UnauthorizedAccessException || ex is System.Security.SecurityException
                || ex is NotSupportedException) { return false; }
        }
    }

    /// <summary>Redacted first/last reason for one attempted candidate.</summary>
    public sealed class EyeSuiteImageMiss {
        /// <summary>
        /// Chains to the full constructor with a null detail.
        /// </summary>
        internal EyeSuiteImageMiss(EyeSuiteImageCandidateKind kind, string path,
                EyeSuiteFileState state, string reason) : this(kind, path, state, reason, null) { }

        internal EyeSuiteImageMiss(EyeSuiteImageCandidateKind kind, string path,
                EyeSuiteFileState state, string reason, string detail) {
            Detail = detail;
            Kind = kind; Path = path; State = state; Reason = reason;
        }

        public EyeSuiteImageCandidateKind Kind { get; }
        public string Path { get; }
        public EyeSuiteFileState State { get; }
        public string Reason { get; }
        public string Detail { get; }
    }

    /// <summary>First file found plus complete redacted miss records.</summary>
    public sealed class EyeSuiteImageResolution {
        /// <summary>
        /// A null found candidate means nothing resolved. IsFound and Path derive from it, and Path
        /// is null in that case.
        /// </summary>
        internal EyeSuiteImageResolution(EyeSuiteImageCandidate found, long? length,
                IReadOnlyList<EyeSuiteImageMiss> misses) {
            Found = found; Length = length; Misses = misses;
        }

        public EyeSuiteImageCandidate Found { get; }
        public bool IsFound { get { return Found != null; } }
        public string Path { get { return Found == null ? null : Found.Path; } }
        public long? Length { get; }
        public IReadOnlyList<EyeSuiteImageMiss> Misses { get; }
    }
}
