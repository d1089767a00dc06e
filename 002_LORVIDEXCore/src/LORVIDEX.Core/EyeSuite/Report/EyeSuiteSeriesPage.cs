/*
 * Draws the per-eye series printout page, in HFA mode only, into a new page object sized by
 * EsPageFormat. DrawPage draws the header line, the footer with its disclosure text and the
 * patient block. It then moves the origin below the header and hands a computed body height to
 * DrawResultContent. That method lays out up to six exam columns from left to right, each built
 * from the indices text, title, greyscale, comparison values with quadrant numbers, and defect
 * curve, and then draws the rotated row titles. Unsupported modes, exams and programs raise
 * NotSupportedException rather than drawing an approximation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;

using LORVIDEX.Core.EyeSuite.Analysis;

namespace LORVIDEX.Core.EyeSuite.Report
{
	/// <summary>
	/// The body of EyeSuite's per-eye series printout page, HFA mode only.
	///
	/// <para>The page carries the header line, the footer, the patient block
	/// and up to six result columns. Each column holds the indices, the
	/// greyscale, the comparison values with their quadrant numbers and the
	/// defect curve; the row titles are drawn vertically to the left of the
	/// columns.</para>
	/// </summary>
	internal static class EyeSuiteSeriesPage
	{
		private const string FooterDisclosure =
			"Recreated by DradeZa from EyeSuite's saved results — not an original EyeSuite printout. Greyscale, comparison values, defect curves, MD and sLV are calculated by DradeZa from the saved thresholds, not measured by the device.";

		internal static EsPdfGraphics DrawPage(
			EsPdfDocument doc,
			IReadOnlyList<EyeSuiteProgressionSource> column,
			EyeSuitePrintoutPatient patient,
			EyeSuitePrintoutOptions options)
		{
			if (options.RepresentationMode != EyeSuiteRepresentationMode.Hfa)
			{
				throw new NotSupportedException("The Series printout is replicated in HFA mode (7020) only.");
			}

			// The true argument is passed on to EsPageFormat.Create along with the options; the
			// page size comes from the resulting format.
			EsPageFormat fmt = EsPageFormat.Create(options, true);
			EsPdfGraphics page = new EsPdfGraphics(doc, fmt.PageWidth, fmt.PageHeight);

			double lineY = EsPageFrame.HeaderLineY();
			EsPageFrame.HeaderLine(page, fmt, lineY);
			EsPageFrame.Footer(page, fmt, options, string.Empty,
				FooterDisclosure);
			EyeSuiteBothEyesPage.PatientBlock(page, fmt, patient);

			// The body starts 6.5 mm below the header line, and its height is what remains of the
			// inner height after the footer gap (24 points plus the 9pt descent), a further 3 mm,
			// and that start offset.
			double printStart = lineY + EsPageFormat.MmToPoints(6.5f);
			JavaFont fd1 = JavaFont.Plain(9);
			int gapBeforeBody = 24 + fd1.Descent;
			int height = (int)(fmt.IH - gapBeforeBody - EsPageFormat.MmToPoints(3f) - printStart);

			// The translations made inside DrawResultContent are never undone individually, so the
			// push/pop pair is what returns the page to its untranslated state.
			page.PushTransform();
			page.Translate(fmt.IX, fmt.IY);
			page.Translate(0, printStart);
			DrawResultContent(page, fmt.Wi, height, column, options);
			page.PopTransform();
			return page;
		}

		/// <summary>
		/// The result columns and the vertical row titles.
		/// </summary>
		private static void DrawResultContent(
			EsPdfGraphics g,
			int wi,
			int height,
			IReadOnlyList<EyeSuiteProgressionSource> column,
			EyeSuitePrintoutOptions options)
		{
			EyeSuiteRepresentationMode mode = options.RepresentationMode;
			// The eye for every column title is taken from the last entry in the list, not from
			// each column's own exam, so the list must be non-empty.
			int eye = column[column.Count - 1].Exam.Input.EyeCode;
			int fh = g.Font.Height;
			// Six equal square columns share the inner width minus 40 points, using integer
			// division: a width of 500 gives (500 - 40) / 6 = 76.
			int size = (wi - 40) / 6;

			g.SetColor(0, 0, 0);
			g.Translate(fh, fh);

			// the group block has a hard-coded 10pt left margin.
			g.Translate(10, 0);

			int groupColumns = 0;
			JavaFont titleFont = JavaFont.Bold(9);

			// Any entries after the sixth are ignored.
			for (int n = 0; n < column.Count && n < 6; n++)
			{
				groupColumns++;
				EyeSuiteProgressionSource source = column[n];
				EsExamView exam = new EsExamView(source.Exam,
					new EyeSuitePrintoutPatient { BirthDate = source.BirthDate });
				if (!exam.Indices.Comparison)
				{
					throw new NotSupportedException(
						"A series column of an exam without a comparison (EyeSuite prints \"Representation not possible\") is not replicated.");
				}

				string title = Title(eye, source);
				g.SetColor(0, 0, 0);
				// The indices text is placed relative to the column top at height - 20, so it sits
				// near the bottom of the body, while the title is drawn 5 points above the column
				// top.
				IndicesBlock(g, exam, mode, size, height);
				g.SetColor(0, 0, 0);
				g.Font = titleFont;
				int tw = titleFont.StringWidth(title);
				g.DrawString(title, size / 2 - tw / 2, -5);

				int zoom = exam.Indices.ZoomMax;
				EsParts.GreyscaleCo(g, exam, mode, size, zoom, JavaFont.Plain(4));
				g.Translate(0, size + 2);

				EyeSuiteSevenInOnePage.ComparisonValues(g, exam, mode, size, zoom, JavaFont.Plain(4), false);
				ComparisonQuadrants(g, exam, size, zoom);
				g.Translate(0, size + 2);

				EyeSuiteSevenInOnePage.DefectCurve(g, exam, size, JavaFont.Plain(4));
				// These two translations cancel out: the three rows moved the origin down by (size
				// + 2) * 3 + 20 in total, so the origin returns to the column top before stepping
				// one column to the right.
				g.Translate(0, size + 2 + 20);
				g.Translate(0, -((size + 2) * 3 + 20));
				g.Translate(size + 2, 0);
			}

			// the vertical row titles to the left of the columns.
			g.Translate(-((size + 2) * groupColumns + 10), 0);
			g.SetColor(0, 0, 0);
			g.Font = titleFont;
			string[] rowTitles =
			{
				EyeSuiteText.Representation(40),
				EyeSuiteText.Representation(32),
				EyeSuiteText.Representation(34)
			};
			for (int k = 0; k < 3; k++)
			{
				if (k > 0)
				{
					g.Translate(0, size + 2);
				}

				// Each title is drawn in a frame rotated by -90 degrees and centred on its row's
				// height. Rotating back before the next Translate keeps the downward step in
				// unrotated coordinates.
				g.Rotate(EsPath.JavaToRadians(-90.0));
				int twidth = titleFont.StringWidth(rowTitles[k]);
				g.DrawString(rowTitles[k], -(size / 2 + twidth / 2), 0);
				g.Rotate(EsPath.JavaToRadians(90.0));
			}
		}

		/// <summary>
		/// The quadrant numbers drawn at the exam zoom.
		/// </summary>
		private static void ComparisonQuadrants(EsPdfGraphics g, EsExamView v, int size, int zoom)
		{
			int e = EyeSuiteIndices.RingEccentricity(zoom) + 5;
			// The column width is split into 2e + 2 units, so each unit is scaled to the column.
			// For example, e = 30 with size 76 gives 76 / 62 ≈ 1.226 points per unit.
			float xy = size / (float)(2 * e + 2);
			EsParts.QuadrantNumbers(g, xy, e, v.Indices.MDq, JavaFont.Plain(4));
		}

		/// <summary>
		/// The column title: eye, program, date and time of the exam.
		/// </summary>
		private static string Title(int pageEye, EyeSuiteProgressionSource source)
		{
			string eye;
			// Only eye codes 0, 1 and 3 have a label; any other code leaves the eye part of the
			// title empty.
			switch (pageEye)
			{
				case 0:
					eye = "OD";
					break;
				case 1:
					eye = "OS";
					break;
				case 3:
					eye = "OD OS";
					break;
				default:
					eye = string.Empty;
					break;
			}

			// The quoted slashes make the slash literal, so the separator stays '/' whatever the
			// culture's date separator.
			string date = source.Exam.SessionTimestamp.ToString(
				"MM'/'dd'/'yy", CultureInfo.InvariantCulture);
			TimeSpan? examTime = source.Exam.ExamTimeOfDay;
			// A missing exam time aborts the whole page instead of producing a title that differs
			// from the device printout.
			if (examTime == null)
			{
				throw new NotSupportedException(
					"The exam has no saved exam time; EyeSuite's series title would differ.");
			}

			// Produces a 12-hour clock with no AM/PM marker and an unpadded hour: 14:05:09 gives
			// "2:05:09", and 00:30:00 gives "12:30:00".
			int hour = examTime.Value.Hours % 12;
			if (hour == 0)
			{
				hour = 12;
			}

			string time = hour.ToString(CultureInfo.InvariantCulture) + ":" +
				examTime.Value.Minutes.ToString("00", CultureInfo.InvariantCulture) + ":" +
				examTime.Value.Seconds.ToString("00", CultureInfo.InvariantCulture);

			return eye + " / " + Program(source.Exam) + " / " + date + " / " + time;
		}

		/// <summary>
		/// The program names EyeSuite prints in its series title.
		/// </summary>
		[SuppressMessage("Maintainability", "CA1502", Justification =
			"Mirrors EyeSuite's program-name switch; one case per program.")]
		internal static string Program(EyeSuitePrintoutExam exam)
		{
			// Codes 26 and 10027 both map to "FG". Any code not listed throws, which stops the
			// page from being drawn.
			switch (exam.Input.ExamProgram)
			{
				case 14: return "G";
				case 15: return "ST";
				case 16: return "M";
				case 17: return "07";
				case 18: return "LVC";
				case 19: return "LVP";
				case 20: return "32";
				case 21: return "N1";
				case 22: return "D1";
				case 23: return "CO8";
				case 24: return "BG";
				case 25: return "ET bino";
				case 26: return "FG";
				case 27: return "BT";
				case 28: return "NV";
				case 29: return "ET mono";
				case 40: return "CT";
				case 50: return "30A";
				case 51: return "84NO";
				case 10001: return "30-1";
				case 10002: return "30-2";
				case 10003: return "30-60-1";
				case 10004: return "60-4";
				case 10008: return "MACULA";
				case 10010: return "10-2";
				case 10013: return "CENTRAL 40P";
				case 10014: return "CENTRAL 60P";
				case 10015: return "CENTRAL FIELD";
				case 10017: return "CENTRAL 80P";
				case 10022: return "22";
				case 10023: return "CENTRAL 76P";
				case 10024: return "24-1";
				case 10025: return "24-2";
				case 10027: return "FG";
				case 10208: return "208";
				default:
					throw new NotSupportedException(
						"The series title of program " + exam.Input.ExamProgram +
						" comes from the raw program name, which is not replicated.");
			}
		}

		/// <summary>
		/// The pupil, MD and sLV lines of a column, centred on the column and
		/// drawn above the given height.
		/// </summary>
		private static void IndicesBlock(
			EsPdfGraphics g, EsExamView v, EyeSuiteRepresentationMode mode, int size, int height)
		{
			JavaFont regular = JavaFont.Plain(9);
			JavaFont bold = JavaFont.Bold(9);
			EyeSuiteExamInput input = v.Exam.Input;
			string[] names = { "Pupil [mm]:", string.Empty, string.Empty };
			// Only three pairs of color and stimulus method get MD and sLV labels; any other pair
			// leaves those two labels empty while still drawing their values.
			if (input.MethodColor == 0 &&
				input.MethodStimulus == 0)
			{
				names[1] = "MD [< 2.0 dB]:";
				names[2] = "sLV [< 2.5 dB]:";
			}
			else if (input.MethodColor == 1 &&
				input.MethodStimulus == 0)
			{
				names[1] = "MD [< 5.3 dB]:";
				names[2] = "sLV [< 4.6 dB]:";
			}
			else if (input.MethodColor == 0 &&
				input.MethodStimulus == 1)
			{
				names[1] = "MD [Hz]:";
				names[2] = "sLV [Hz]:";
			}

			EyeSuiteIndices indices = v.Indices;
			string[] values =
			{
				v.Exam.PupilText ?? string.Empty,
				indices.MD1 != -999
					? EyeSuiteJavaMath.FormatOneDecimal(indices.MdDisplay(mode, false))
					: " ",
				indices.LV1 != -999
					? EyeSuiteJavaMath.FormatOneDecimal(indices.PsdDisplay(mode, false))
					: " "
			};

			int nameWidth = 0;
			int valueWidth = 0;
			foreach (string name in names)
			{
				nameWidth = Math.Max(nameWidth, regular.StringWidth(name));
			}

			foreach (string value in values)
			{
				valueWidth = Math.Max(valueWidth, regular.StringWidth(value));
			}

			int total = nameWidth + valueWidth;
			// The block is centred on the sum of the widest label and the widest value, but values
			// are drawn 10 points further right, at nameWidth + 10.
			int tx = (size + 2) / 2 - total / 2;
			int ty = height - 20;
			g.Translate(tx, ty);
			int lineHeight = regular.Height;
			int y = lineHeight;
			// Lines are drawn upwards from the base line in reverse order, so sLV is at the bottom
			// and the pupil line is at the top.
			for (int n = 0; n < 3; n++)
			{
				y -= lineHeight;
				g.Font = bold;
				g.DrawString(names[2 - n], 0, y);
				g.Font = regular;
				g.DrawString(values[2 - n], nameWidth + 10, y);
				g.Font = bold;
				g.Font = regular;
			}

			// Restores the origin so that the caller's title and greyscale are drawn relative to
			// the column top.
			g.Translate(-tx, -ty);
		}
	}
}
