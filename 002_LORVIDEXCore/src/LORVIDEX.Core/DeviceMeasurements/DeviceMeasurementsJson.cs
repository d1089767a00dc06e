using System;
using System.Globalization;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace LORVIDEX.Core.DeviceMeasurements
{
	/// <summary>
	/// Writes a <see cref="DeviceMeasurementsBlock"/> as a compact JSON object: keys in a fixed order,
	/// a missing value is omitted, and a value of zero is the number zero.
	/// </summary>
	public static partial class DeviceMeasurementsJson
	{
		/// <summary>
		/// The largest size the block is offered at (docs/device-measurements-spec.md).
		/// </summary>
		public const int MaxBytes = 65536;

		/// <summary>
		/// The shape of a local time text: the local time the device wrote, down to the tenth of a
		/// microsecond, 'T' between, '.' before the fraction, no zone.
		/// </summary>
		private const string LocalTimeFormat = "yyyy-MM-dd'T'HH:mm:ss.FFFFFFF";

		/// <summary>
		/// The shape of a UTC time: whole seconds and a 'Z'.
		/// </summary>
		private const string UtcTimeFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

		/// <summary>
		/// The shape of a number: as many places as there are, never a trailing zero.
		/// </summary>
		private const string NumberFormat = "0.############################";

		public static string Serialize(DeviceMeasurementsBlock block)
		{
			if (block == null) throw new ArgumentNullException("block");
			StringWriter stringWriter = new StringWriter(CultureInfo.InvariantCulture);
			using (JsonTextWriter writer = new JsonTextWriter(stringWriter))
			{
				writer.Formatting = Formatting.None;
				writer.Culture = CultureInfo.InvariantCulture;
				writer.StringEscapeHandling = StringEscapeHandling.Default;

				writer.WriteStartObject();
				writer.WritePropertyName("schema"); writer.WriteValue("unified.device-measurements/1");
				writer.WritePropertyName("notice"); writer.WriteValue("Values reported by the device. Unified computed none of them.");

				WriteSource(writer, block.Source);
				WriteExam(writer, block.Exam);
				WriteArray(writer, "settings", block.Settings, WriteSetting);
				WriteArray(writer, "values", block.Values, WriteValue);
				WriteArray(writer, "histograms", block.Histograms, WriteHistogram);
				WriteArray(writer, "files", block.Files, WriteFile);
				WriteSender(writer, block.Sender);
				writer.WriteEndObject();
			}
			return stringWriter.ToString();
		}

		/// <summary>
		/// The bytes the encoder uses for <paramref name="json"/> (UTF-8) — the size the 64 KB limit
		/// is measured in.
		/// </summary>
		public static int CountBytes(string json)
		{
			return json == null ? 0 : Encoding.UTF8.GetByteCount(json);
		}

		public static bool FitsSizeLimit(string json)
		{
			return CountBytes(json) <= MaxBytes;
		}

		/// <summary>
		/// A local time as the device wrote it, down to the tenth of a microsecond, no zone.
		/// </summary>
		public static string LocalTimeText(DateTime value)
		{
			return value.ToString(LocalTimeFormat, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// A UTC time in whole seconds with a 'Z' ending.
		/// </summary>
		public static string UtcTimeText(DateTime value)
		{
			DateTime utc = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value;
			utc = new DateTime(utc.Ticks - utc.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
			return utc.ToString(UtcTimeFormat, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// A number at its own precision, zero as the digit 0 whichever way it was stated (+0, -0,
		/// 0.0000).
		/// </summary>
		public static string NumberText(decimal value)
		{
			return value == 0m ? "0" : value.ToString(NumberFormat, CultureInfo.InvariantCulture);
		}

		private static void WriteSource(JsonTextWriter writer, DeviceMeasurementSource source)
		{
			if (source == null) return;
			writer.WritePropertyName("source");
			writer.WriteStartObject();

			WriteStringOrNull(writer, "manufacturer", source.Manufacturer);
			WriteStringOrNull(writer, "model", source.Model);
			WriteStringOrNull(writer, "modelDetail", source.ModelDetail);
			WriteStringOrNull(writer, "software", source.Software);
			WriteStringOrNull(writer, "serial", source.Serial);

			writer.WriteEndObject();
		}

		private static void WriteExam(JsonTextWriter writer, DeviceMeasurementExam exam)
		{
			if (exam == null) return;
			writer.WritePropertyName("exam");
			writer.WriteStartObject();

			WriteString(writer, "eye", exam.Eye);
			if (exam.ExamTime != null) WriteString(writer, "examTime", LocalTimeText(exam.ExamTime.Value));
			WriteString(writer, "examTimeBasis", exam.ExamTimeBasis);
			WriteString(writer, "deviceExamId", exam.DeviceExamId);
			if (exam.AnalysisTime != null) WriteString(writer, "analysisTime", LocalTimeText(exam.AnalysisTime.Value));

			writer.WriteEndObject();
		}

		private static void WriteSetting(JsonTextWriter writer, DeviceMeasurementSetting setting)
		{
			writer.WriteStartObject();
			WriteString(writer, "code", setting.Code);
			WriteString(writer, "label", setting.Label);
			WriteNumber(writer, "value", setting.Value);
			WriteString(writer, "text", setting.Text);
			writer.WriteEndObject();
		}

		private static void WriteValue(JsonTextWriter writer, DeviceMeasurementValue value)
		{
			writer.WriteStartObject();
			WriteString(writer, "code", value.Code);
			WriteString(writer, "label", value.Label);
			WriteNumber(writer, "value", value.Value);
			WriteString(writer, "text", value.Text);
			WriteString(writer, "unit", value.Unit);
			writer.WriteEndObject();
		}

		private static void WriteHistogram(JsonTextWriter writer, DeviceMeasurementHistogram histogram)
		{
			writer.WriteStartObject();
			WriteString(writer, "code", histogram.Code);
			WriteString(writer, "label", histogram.Label);
			WriteString(writer, "unit", histogram.Unit);
			writer.WritePropertyName("bins");
			writer.WriteStartArray();
			foreach (DeviceMeasurementBin bin in histogram.Bins)
			{
				if (bin == null) continue;
				writer.WriteStartObject();
				WriteString(writer, "label", bin.Label);
				writer.WritePropertyName("count");
				writer.WriteValue(bin.Count);
				writer.WriteEndObject();
			}
			writer.WriteEndArray();
			writer.WriteEndObject();
		}

		private static void WriteFile(JsonTextWriter writer, DeviceMeasurementFile file)
		{
			writer.WriteStartObject();
			WriteString(writer, "role", file.Role);
			WriteString(writer, "name", file.Name);
			WriteString(writer, "table", file.Table);
			WriteString(writer, "key", file.Key);
			writer.WriteEndObject();
		}

		private static void WriteSender(JsonTextWriter writer, DeviceMeasurementSender sender)
		{
			if (sender == null) return;
			writer.WritePropertyName("sender");
			writer.WriteStartObject();
			WriteString(writer, "app", sender.App);
			WriteString(writer, "version", sender.Version);
			WriteString(writer, "connector", sender.Connector);
			WriteString(writer, "sentUtc", UtcTimeText(sender.SentUtc));
			writer.WriteEndObject();
		}

		/// <summary>
		/// Writes the named array of objects; an empty array or a null list writes nothing.
		/// </summary>
		private static void WriteArray<T>(
			JsonTextWriter writer, string name, System.Collections.Generic.IList<T> items, Action<JsonTextWriter, T> write)
			where T : class
		{
			if (items == null || items.Count == 0) return;
			bool opened = false;
			foreach (T item in items)
			{
				if (item == null) continue;
				if (!opened)
				{
					writer.WritePropertyName(name);
					writer.WriteStartArray();
					opened = true;
				}
				write(writer, item);
			}
			if (opened) writer.WriteEndArray();
		}

		private static void WriteString(JsonTextWriter writer, string name, string value)
		{
			if (value == null) return;
			writer.WritePropertyName(name);
			writer.WriteValue(value);
		}

		/// <summary>
		/// For names that are always written, with null when the value is absent.
		/// </summary>
		private static void WriteStringOrNull(JsonTextWriter writer, string name, string value)
		{
			writer.WritePropertyName(name);
			if (value == null) writer.WriteNull();
			else writer.WriteValue(value);
		}

		/// <summary>
		/// Zero is the digit 0 whichever way it was stated (+0, -0, 0.0000).
		/// </summary>
		private static void WriteNumber(JsonTextWriter writer, string name, decimal? value)
		{
			if (value == null) return;
			writer.WritePropertyName(name);
			writer.WriteRawValue(NumberText(value.Value));
		}
	}
}
