using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LORVIDEX.Core.Diagnostics
{
	/// <summary>
	/// Owners want to know whether a clinic's PC can actually drive a 3D viewer, and with
	/// what graphics memory, instead of asking clinics to read Windows Properties by hand.
	/// This is the pure place that turns what the system reports (graphics adapters and
	/// their video memory; CPU name, core and logical processor counts; installed and
	/// usable memory) into display names, vendors and capacities for telemetry.
	///
	/// Everything here is plain data with no native calls and no process spawning.
	///
	/// All of it is diagnostics only: an unreadable PC simply reports its error instead of
	/// facts.
	/// </summary>
	public static class PcHardware
	{
		/// <summary>Telemetry event name carrying one PC's hardware inventory.</summary>
		public const string EventName = "AgentPcHardware";

		/// <summary>Sentinel for a fact that could not be read on this PC.</summary>
		public const string Unknown = "unknown";

		/// <summary>Sentinel for a fact that was read and found absent — for example no
		/// render-capable graphics card among the adapters.</summary>
		public const string None = "none";

		// DXGI_ADAPTER_FLAG values:
		//	0x1 RENDER_SUPPORTED — the adapter can render;
		//	0x4 SOFTWARE_DEVICE — a software renderer such as the Microsoft Basic Render Driver;
		//	0x40 INDIRECT_DISPLAY — an indirect-display driver;
		//	0x80 PARAVIRTUALIZED — a paravirtualized (virtual machine) display driver.
		public const uint AdapterRenderSupported = 0x1;
		public const uint AdapterSoftwareDevice = 0x4;
		public const uint AdapterIndirectDisplayDevice = 0x40;
		public const uint AdapterParavirtualized = 0x80;

		const ulong Megabyte = 1024UL * 1024UL;
		const double Gigabyte = 1024.0 * 1024.0 * 1024.0;

		/// <summary>
		/// A display-class device that is not a graphics card: it either lacks the
		/// render-supported flag or is an indirect-display device. Adapters whose flags
		/// were not read are not counted as display-only.
		/// </summary>
		public static bool IsDisplayOnly(PcGpu gpu)
		{
			if (gpu == null || !gpu.KernelAdapterType.HasValue)
				return false;

			// No RENDER_SUPPORTED bit => not a GPU at all; an indirect-display device is
			// treated as display-only as well.
			uint flags = gpu.KernelAdapterType.Value;
			return (flags & AdapterRenderSupported) == 0 ||
				(flags & AdapterIndirectDisplayDevice) != 0;
		}

		/// <summary>
		/// A real, full render-capable GPU: not a software renderer and not a display-only
		/// device of any flavor.
		/// </summary>
		public static bool IsGraphicsCard(PcGpu gpu)
		{
			return gpu != null && !gpu.Software && !IsDisplayOnly(gpu);
		}

		/// <summary>
		/// Stable order for display and "primary" pick: real graphics cards first, then
		/// display-only devices, then software renderers; within each group the largest
		/// dedicated video memory wins, then the name. Deterministic — enumeration order isn't.
		/// </summary>
		public static List<PcGpu> Order(IEnumerable<PcGpu> gpus)
		{
			if (gpus == null) return new List<PcGpu>();
			return gpus
				.Where(g => g != null)
				.OrderBy(g => IsGraphicsCard(g) ? 0 : (g.Software ? 2 : 1))
				.ThenByDescending(g => g.DedicatedVideoMemoryBytes)
				.ThenBy(g => g.Name ?? "", StringComparer.OrdinalIgnoreCase)
				.ToList();
		}

		/// <summary>The first render-capable GPU in <see cref="Order"/>, or null when the PC
		/// has none.</summary>
		public static PcGpu Best(IEnumerable<PcGpu> gpus)
		{
			return Order(gpus).FirstOrDefault(g => IsGraphicsCard(g));
		}

		/// <summary>
		/// A display string with runs of spaces, tabs and NUL padding collapsed to single
		/// spaces. Null when nothing readable remains.
		/// </summary>
		public static string CleanName(string name)
		{
			if (name == null) return null;
			string clean = string.Join(" ", name.Split(new[] { ' ', '\t', '\0' },
				StringSplitOptions.RemoveEmptyEntries));
			return clean.Length > 0 ? clean : null;
		}

		/// <summary>
		/// Renders a packed 64-bit driver version in the layout Device Manager shows —
		/// a.b.c.d from its four 16-bit parts — and null when the version is zero.
		/// </summary>
		public static string FormatDriverVersion(long umdVersion)
		{
			if (umdVersion == 0) return null;
			ulong u = unchecked((ulong)umdVersion);
			return string.Format(CultureInfo.InvariantCulture,
				"{0}.{1}.{2}.{3}", (u >> 48) & 0xFFFF, (u >> 32) & 0xFFFF, (u >> 16) & 0xFFFF, u & 0xFFFF);
		}

		/// <summary>
		/// Normalizes a driver date written as "M-d-yyyy", "M/d/yyyy" or "yyyy-MM-dd" to
		/// "yyyy-MM-dd". Anything unrecognized yields null.
		/// </summary>
		public static string NormalizeDriverDate(string registryDate)
		{
			if (string.IsNullOrWhiteSpace(registryDate)) return null;
			DateTime parsed;
			if (DateTime.TryParseExact(registryDate.Trim(),
				new[] { "M-d-yyyy", "M/d/yyyy", "yyyy-MM-dd" },
				CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
				return parsed.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
			return null;
		}

		/// <summary>
		/// Whether a display driver entry's MatchingDeviceId names this adapter's PCI ids
		/// (ven_XXXX and dev_XXXX in lowercase hex; the entry's own casing is ignored).
		/// An empty id or a zero vendor id never matches.
		/// </summary>
		public static bool MatchesDevice(string matchingDeviceId, uint vendorId, uint deviceId)
		{
			if (string.IsNullOrEmpty(matchingDeviceId) || vendorId == 0) return false;
			string id = matchingDeviceId.ToLowerInvariant();
			return id.Contains("ven_" + vendorId.ToString("x4", CultureInfo.InvariantCulture)) &&
				id.Contains("dev_" + deviceId.ToString("x4", CultureInfo.InvariantCulture));
		}

		/// <summary>
		/// Fills an adapter's missing driver version and date from the display driver
		/// entries that match its PCI ids. Fill-only: a value already present wins. The
		/// version is taken only when the matching entries agree on a single one, and the
		/// date only from an entry carrying the adapter's version.
		/// </summary>
		public static void FillDriverFacts(PcGpu gpu, IEnumerable<PcDisplayDriverEntry> entries)
		{
			if (gpu == null || entries == null) return;
			List<PcDisplayDriverEntry> matching = entries
				.Where(e => e != null && MatchesDevice(e.MatchingDeviceId, gpu.VendorId, gpu.DeviceId))
				.ToList();
			if (matching.Count == 0) return;

			if (string.IsNullOrEmpty(gpu.DriverVersion))
			{
				List<string> versions = matching
					.Select(e => (e.DriverVersion ?? "").Trim())
					.Where(v => v.Length > 0)
					.Distinct()
					.ToList();
				// One version only: an ambiguous adapter keeps no version.
				if (versions.Count == 1) gpu.DriverVersion = versions[0];
			}
			if (string.IsNullOrEmpty(gpu.DriverDate) && !string.IsNullOrEmpty(gpu.DriverVersion))
			{
				PcDisplayDriverEntry sameDriver = matching.FirstOrDefault(e =>
					string.Equals((e.DriverVersion ?? "").Trim(), gpu.DriverVersion, StringComparison.OrdinalIgnoreCase));
				if (sameDriver != null) gpu.DriverDate = NormalizeDriverDate(sameDriver.DriverDate);
			}
		}

		/// <summary>Maps a display adapter PCI vendor id to its brand; anything unmapped is a
		/// recognizable 0x-prefixed id.</summary>
		public static string VendorName(uint vendorId)
		{
			switch (vendorId)
			{
				case 0x10DE: return "NVIDIA";
				case 0x1002: case 0x1022: return "AMD";
				case 0x8086: return "Intel";
				case 0x1414: return "Microsoft";
				case 0x5143: return "Qualcomm";
				case 0x15ad: return "VMware";
				case 0x80ee: return "VirtualBox";
				case 0x1ab8: return "Parallels";
				case 0x1af4: return "Red Hat (virtio)";
				case 0x1234: return "QEMU";
				case 0: return Unknown;
				default: return "0x" + vendorId.ToString("x4", CultureInfo.InvariantCulture);
			}
		}

		/// <summary>Dedicated video memory as whole megabytes.</summary>
		public static string Megabytes(ulong bytes)
		{
			return (bytes / Megabyte).ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>Capacity as one decimal of GiB — the unit Windows memory screens use.</summary>
		public static string Gigabytes(ulong bytes)
		{
			return (Math.Round(bytes / Gigabyte, 1, MidpointRounding.AwayFromZero))
				.ToString("0.0", CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// Flattens the observed facts into telemetry custom properties.
		///
		/// gpuName / gpuVendor / gpuVramMb / gpuDriver / gpuDriverDate describe the best
		/// render-capable adapter, or read "none" when the PC has no such adapter.
		/// gpus carries every observed adapter as a JSON array, graphics cards first. When
		/// no adapter list was read at all, every GPU property reads "unknown".
		/// </summary>
		public static Dictionary<string, string> ToTelemetryProperties(PcHardwareFacts facts)
		{
			facts = facts ?? new PcHardwareFacts();
			Dictionary<string, string> properties = new Dictionary<string, string>();
			properties["cpuName"] = facts.CpuName ?? Unknown;
			properties["cpuCores"] = Number(facts.CpuCores);
			properties["cpuLogicalProcessors"] = Number(facts.CpuLogicalProcessors);
			properties["cpuMhz"] = Number(facts.CpuMhz);
			// memoryGb is the installed memory, falling back to the usable memory when the
			// installed amount is unknown; memoryUsableGb is the usable memory on its own.
			properties["memoryGb"] = facts.MemoryInstalledBytes.HasValue ? Gigabytes(facts.MemoryInstalledBytes.Value)
				: facts.MemoryUsableBytes.HasValue ? Gigabytes(facts.MemoryUsableBytes.Value) : Unknown;
			properties["memoryUsableGb"] = facts.MemoryUsableBytes.HasValue ? Gigabytes(facts.MemoryUsableBytes.Value) : Unknown;
			// How long the read took.
			properties["hardwareReadMs"] = facts.ReadMs.ToString(CultureInfo.InvariantCulture);
			// "unknown" when no process time was reported.
			properties["hardwareProcessMs"] = Number(facts.ProcessMs);
			properties["hardwareError"] =
				string.Join("; ", new[] { Labeled("read", facts.ReadError), Labeled("cpu", facts.CpuError),
					Labeled("memory", facts.MemoryError), Labeled("gpu", facts.GpuError) }.Where(e => e != null));

			if (facts.Gpus == null)
			{
				properties["gpuCount"] = Unknown;
				properties["gpuName"] = Unknown;
				properties["gpuVendor"] = Unknown;
				properties["gpuVramMb"] = Unknown;
				properties["gpuDriver"] = Unknown;
				properties["gpuDriverDate"] = Unknown;
				properties["gpus"] = Unknown;
				return properties;
			}

			List<PcGpu> ordered = Order(facts.Gpus);
			PcGpu primary = ordered.FirstOrDefault(g => IsGraphicsCard(g));
			// gpuCount counts graphics cards only: a software renderer and a display-only
			// video controller are not cards. The full observed picture is in "gpus".
			properties["gpuCount"] = ordered.Count(g => IsGraphicsCard(g)).ToString(CultureInfo.InvariantCulture);
			properties["gpuName"] = primary != null ? (primary.Name ?? Unknown) : None;
			properties["gpuVendor"] = primary == null ? None : VendorName(primary.VendorId);
			properties["gpuVramMb"] = primary == null ? None : Megabytes(primary.DedicatedVideoMemoryBytes);
			properties["gpuDriver"] = primary != null ? (primary.DriverVersion ?? Unknown) : None;
			properties["gpuDriverDate"] = primary != null ? (primary.DriverDate ?? Unknown) : None;

			properties["gpus"] = JsonConvert.SerializeObject(ordered.Select(g => new
			{
				name = g.Name ?? Unknown,
				vendor = VendorName(g.VendorId),
				// Per-model key from the PCI vendor and device ids.
				pciVendorDevice = g.VendorId.ToString("x4", CultureInfo.InvariantCulture) + ":" +
					g.DeviceId.ToString("x4", CultureInfo.InvariantCulture),
				dedicatedVramMb = (long)(g.DedicatedVideoMemoryBytes / Megabyte),
				sharedVramMb = (long)(g.SharedSystemMemoryBytes / Megabyte),
				driver = g.DriverVersion ?? Unknown,
				driverDate = g.DriverDate ?? Unknown,
				software = g.Software,
				// True for video controllers that are not GPUs (display-only); false when the
				// adapter flags were not read.
				displayOnly = IsDisplayOnly(g),
				// Paravirtualized display driver — a virtual machine signal.
				paravirtualized = g.KernelAdapterType.HasValue &&
					(g.KernelAdapterType.Value & AdapterParavirtualized) != 0,
				// The raw adapter flags; "unknown" when they were not read.
				kernelAdapterType = g.KernelAdapterType.HasValue
					? "0x" + g.KernelAdapterType.Value.ToString("x", CultureInfo.InvariantCulture)
					: Unknown
			}));
			return properties;
		}

		/// <summary>
		/// Interprets what a delegated hardware read produced. The helper prints JSON with
		/// the facts under "facts"; a timeout, empty output, missing facts or unreadable
		/// output each become facts carrying a named read error instead of vanishing
		/// without a trace.
		/// </summary>
		public static PcHardwareFacts FromHelperResult(string output, int? exitCode, bool timedOut, int processMs, int timeoutSeconds)
		{
			if (timedOut) return Failed("the hardware read did not finish within " + timeoutSeconds.ToString(CultureInfo.InvariantCulture) + " s and was stopped", processMs);
			var error = exitCode.HasValue ? FormatExitCode(exitCode.Value) : Unknown;
			if (string.IsNullOrWhiteSpace(output))
				return Failed("the hardware read process ended with exit code " + error + " and printed nothing", processMs);

			try
			{
				// A non-zero exit code still keeps the printed facts, but is recorded as
				// the read error when the facts carry none of their own.
				var envelope = JObject.Parse(output);
				var facts = envelope["facts"] is JObject partial ? partial.ToObject<PcHardwareFacts>() : null;
				if (facts == null)
					return Failed("the hardware read process (exit code " + error + ") printed no facts", processMs);
				facts.ProcessMs = processMs;
				if (exitCode.HasValue && exitCode.Value != 0 && string.IsNullOrEmpty(facts.ReadError))
					facts.ReadError = "the hardware read process ended with exit code " + error;
				return facts;
			}
			catch (Exception jsonError)
			{
				return Failed("the hardware read process (exit code " + error + ") printed something unreadable: " +
					jsonError.GetType().Name, processMs);
			}
		}

		/// <summary>A process exit code rendered unambiguously for a reason string: small
		/// codes as decimal, anything else (e.g. a crash code surfacing as a negative int)
		/// as eight hex digits.</summary>
		public static string FormatExitCode(int exitCode)
		{
			return exitCode >= 0 && exitCode <= 0xFFFF
				? exitCode.ToString(CultureInfo.InvariantCulture)
				: "0x" + unchecked((uint)exitCode).ToString("X8", CultureInfo.InvariantCulture);
		}

		static PcHardwareFacts Failed(string why, int processMs)
		{
			return new PcHardwareFacts { ReadError = why, ProcessMs = processMs };
		}

		/// <summary>A one-line, human readable rendering for log lines and error text.</summary>
		public static string Describe(PcHardwareFacts facts)
		{
			Dictionary<string, string> p = ToTelemetryProperties(facts);
			StringBuilder line = new StringBuilder();
			line.Append("cpu=").Append(p["cpuName"])
				.Append(" cores=").Append(p["cpuCores"])
				.Append(" logical=").Append(p["cpuLogicalProcessors"])
				.Append(" memoryGb=").Append(p["memoryGb"])
				.Append(" usableGb=").Append(p["memoryUsableGb"])
				.Append(" gpuCount=").Append(p["gpuCount"])
				.Append(" gpu=").Append(p["gpuName"])
				.Append(" vramMb=").Append(p["gpuVramMb"])
				.Append(" driver=").Append(p["gpuDriver"])
				.Append(" readMs=").Append(p["hardwareReadMs"]);
			if (p["hardwareError"].Length > 0) line.Append(" error=").Append(p["hardwareError"]);
			return line.ToString();
		}

		static string Number(int? value)
		{
			return value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : Unknown;
		}

		static string Labeled(string part, string error)
		{
			return string.IsNullOrEmpty(error) ? null : part + ": " + error;
		}
	}
}
