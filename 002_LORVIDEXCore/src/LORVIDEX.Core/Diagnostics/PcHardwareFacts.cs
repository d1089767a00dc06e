using System.Collections.Generic;

namespace LORVIDEX.Core.Diagnostics
{
    /// <summary>The identity of one display adapter's driver.</summary>
    public sealed class PcDisplayDriverEntry
    {
        public string MatchingDeviceId { get; set; }
        public string DriverVersion    { get; set; }
        public string DriverDate       { get; set; }
        public string DriverDesc       { get; set; }
    }

    /// <summary>
    /// One GPU's identity and headline capacity. The ids are uint because DXGI reports them unsigned, and the memory
    /// sizes are ulong because video memory can exceed 4 GB.
    /// </summary>
    public sealed class PcGpu
    {
        public string Name                               { get; set; }
        public uint   VendorId                           { get; set; }
        public uint   DeviceId                           { get; set; }
        public ulong  DedicatedVideoMemoryBytes          { get; set; }
        public ulong  SharedSystemMemoryBytes            { get; set; }
        public string DriverVersion                      { get; set; }
        public string DriverDate                         { get; set; }
        public string Luid                               { get; set; }
        public bool   Software                           { get; set; }
        public uint?  KernelAdapterType                  { get; set; }
    }

    /// <summary>
    /// PC hardware facts taken at one point in time. A null member means that reading it failed, and the matching
    /// error field says why. ReadError holds faults that the per-part fields cannot hold. ReadMs is how long the read
    /// took.
    /// </summary>
    public sealed class PcHardwareFacts
    {
        public string CpuName                 { get; set; }
        public int?   CpuCores                { get; set; }
        public int?   CpuLogicalProcessors    { get; set; }
        /// <summary>CPU clock in MHz.</summary>
        public int?   CpuMhz                  { get; set; }
        public ulong? MemoryInstalledBytes    { get; set; }
        public ulong? MemoryUsableBytes       { get; set; }
        public List<PcGpu> Gpus               { get; set; }
        public string CpuError                { get; set; }
        public string MemoryError             { get; set; }
        public string GpuError                { get; set; }
        public string ReadError               { get; set; }
        public int    ReadMs                  { get; set; }
        public int?   ProcessMs               { get; set; }
    }
}
