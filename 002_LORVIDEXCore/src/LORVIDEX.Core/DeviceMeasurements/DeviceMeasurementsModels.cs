/*
 * Plain data model for measurements that a device reported alongside a report.
 * DeviceMeasurementsBlock gathers one source, one exam, one sender and four lists: settings,
 * values, histograms and files. Every class except the block, the exam record and the source's
 * optional details takes its data through its constructor and exposes it read-only. The
 * FromInteger helpers on settings and values store an integer both as a decimal and as
 * invariant-culture text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LORVIDEX.Core.DeviceMeasurements
{
    /// <summary>
    /// Device-reported measurement values carried beside a report. The values are the ones the
    /// device stated; nothing here is computed.
    /// </summary>
    public sealed class DeviceMeasurementsBlock
    {
        /// <summary>
        /// This is a const, so its value is compiled into each calling assembly, and a change
        /// reaches that assembly only when it is rebuilt.
        /// </summary>
        public const string SchemaV1 = "unified.device-measurements/1";

        public const string NoticeText = "Values reported by the device. Unified computed none of them.";

        /// <summary>
        /// Source, Exam and Sender stay null until the caller assigns them.
        /// </summary>
        public DeviceMeasurementSource Source { get; set; }
        public DeviceMeasurementExam Exam { get; set; }
        /// <summary>
        /// The four lists have only getters and start empty, so they are never null on a new block,
        /// and callers fill them with Add rather than assigning new lists.
        /// </summary>
        public IList<DeviceMeasurementSetting> Settings { get; } = new List<DeviceMeasurementSetting>();
        public IList<DeviceMeasurementValue> Values { get; } = new List<DeviceMeasurementValue>();
        public IList<DeviceMeasurementHistogram> Histograms { get; } = new List<DeviceMeasurementHistogram>();
        public IList<DeviceMeasurementFile> Files { get; } = new List<DeviceMeasurementFile>();
        public DeviceMeasurementSender Sender { get; set; }
    }

    /// <summary>
    /// Which device produced the values. <see cref="ModelDetail"/> is the device's own model
    /// declaration.
    /// </summary>
    public sealed class DeviceMeasurementSource
    {
        /// <summary>
        /// Manufacturer and Model are fixed at construction and are not checked, so a null argument
        /// is stored as null.
        /// </summary>
        public DeviceMeasurementSource(string manufacturer, string model)
        {
            Manufacturer = manufacturer;
            Model = model;
        }

        public string Manufacturer { get; }
        public string Model { get; }
        /// <summary>
        /// These optional details are settable and stay null unless the caller assigns them.
        /// </summary>
        public string ModelDetail { get; set; }
        public string Software { get; set; }
        public string Serial { get; set; }
    }

    public sealed class DeviceMeasurementExam
    {
        public string Eye { get; set; }

        /// <summary>
        /// The instant of the examination, or null when it is not known.
        /// </summary>
        public DateTime? ExamTime { get; set; }

        public string ExamTimeBasis { get; set; }
        public string DeviceExamId { get; set; }
        public DateTime? AnalysisTime { get; set; }
    }

    public sealed class DeviceMeasurementSetting
    {
        /// <summary>
        /// Text and Value are stored independently, and nothing checks that they agree; when value
        /// is omitted, Value stays null.
        /// </summary>
        public DeviceMeasurementSetting(string code, string label, string text, decimal? value = null)
        {
            Code = code;
            Label = label;
            Text = text;
            Value = value;
        }

        public string Code { get; }
        public string Label { get; }
        public decimal? Value { get; }
        public string Text { get; }

        /// <summary>
        /// With stored = 42, Text is "42" and Value is 42m; with -5, Text is "-5". The invariant
        /// culture keeps the text free of locale-specific signs or separators.
        /// </summary>
        public static DeviceMeasurementSetting FromInteger(string code, string label, int stored)
        {
            return new DeviceMeasurementSetting(
                code,
                label,
                stored.ToString(CultureInfo.InvariantCulture),
                stored);
        }
    }

    public sealed class DeviceMeasurementValue
    {
        /// <summary>
        /// The argument order here is value, then text, which is the reverse of the setting
        /// constructor's text, then value.
        /// </summary>
        public DeviceMeasurementValue(string code, string label, decimal? value, string text, string unit)
        {
            Code = code;
            Label = label;
            Value = value;
            Text = text;
            Unit = unit;
        }

        public string Code { get; }
        public string Label { get; }
        public decimal? Value { get; }
        public string Text { get; }
        public string Unit { get; }

        /// <summary>
        /// With stored = 7 and unit "mm", Value is 7m, Text is "7" and Unit is "mm".
        /// </summary>
        public static DeviceMeasurementValue FromInteger(string code, string label, int stored, string unit)
        {
            return new DeviceMeasurementValue(
                code,
                label,
                stored,
                stored.ToString(CultureInfo.InvariantCulture),
                unit);
        }
    }

    /// <summary>
    /// The device's published frequency distribution for one measured quantity, reported as the
    /// device printed it: the label and raw count per bin and the unit of the values.
    /// </summary>
    public sealed class DeviceMeasurementHistogram
    {
        public DeviceMeasurementHistogram(string code, string label, string unit, IEnumerable<DeviceMeasurementBin> bins)
        {
            Code = code;
            Label = label;
            Unit = unit;
            // The bins are copied into a new list, so later changes to the caller's sequence do
            // not affect this histogram, and a null argument gives an empty list.
            Bins = new List<DeviceMeasurementBin>(bins ?? new DeviceMeasurementBin[0]);
        }

        public string Code { get; }
        public string Label { get; }
        public string Unit { get; }
        public IReadOnlyList<DeviceMeasurementBin> Bins { get; }
    }

    public sealed class DeviceMeasurementBin
    {
        public DeviceMeasurementBin(string label, long count)
        {
            Label = label;
            Count = count;
        }

        public string Label { get; }
        public long Count { get; }
    }

    public sealed class DeviceMeasurementFile
    {
        /// <summary>
        /// Table and key default to null, and role and name are not checked.
        /// </summary>
        public DeviceMeasurementFile(string role, string name, string table = null, string key = null)
        {
            Role = role;
            Name = name;
            Table = table;
            Key = key;
        }

        public string Role { get; }
        public string Name { get; }
        public string Table { get; }
        public string Key { get; }
    }

    public sealed class DeviceMeasurementSender
    {
        /// <summary>
        /// SentUtc is stored as given, and its DateTime.Kind is neither converted nor checked.
        /// </summary>
        public DeviceMeasurementSender(string app, string version, string connector, DateTime sentUtc)
        {
            App = app;
            Version = version;
            Connector = connector;
            SentUtc = sentUtc;
        }

        public string App { get; }
        public string Version { get; }
        public string Connector { get; }
        public DateTime SentUtc { get; }
    }
}
