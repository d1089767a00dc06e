using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace LORVIDEX.Core.EyeSuite.Imaging
{
  /// <summary>How EyeSuite's capture settings blob decodes to text.</summary>
  public static class EyeSuiteImageSettings
  {
    /// <summary>The JVM class name of a <c>String[]</c>, which every settings blob holds.</summary>
    public const string StringArrayClassName = "[Ljava.lang.String;";
    /// <summary>How many lines one settings blob is allowed to keep.</summary>
    public const int MaxLines = 256;
    /// <summary>How many characters one settings line is allowed to keep.</summary>
    public const int MaxLineLength = 1024;

    /// <summary>
    /// Decodes one settings blob into a <c>String[]</c>'s lines. Returns false with a reason when the bytes are empty, are
    /// not a Java stream, or hold something other than a <c>String[]</c>. When lines had to be cut off, it returns true
    /// and names that in <paramref name="problem"/>.
    /// </summary>
    public static bool TryDecode(byte[] blob, out IReadOnlyList<string> lines, out string problem)
    {
      lines = null;
      problem = null;
      if (blob == null || blob.Length == 0) { problem = "The capture settings are empty."; return false; }
      object decoded;
      try { decoded = JavaObjectStream.ReadFirst(blob); }
      catch (Exception e) when (e is JavaStreamFormatException || e is ArgumentException || e is InvalidOperationException)
      {
        problem = "The capture settings are not a Java object stream (" + e.GetType().Name + ").";
        return false;
      }
      if (!(decoded is JavaArray array) || !string.Equals(array.Descriptor?.Name, StringArrayClassName, StringComparison.Ordinal))
      {
        problem = "The capture settings are not a list of text lines (" + (decoded == null ? "null" : decoded.GetType().Name) + ").";
        return false;
      }
      var values = array.ToObjectArray() ?? new object[0];
      var texts = new List<string>(Math.Min(values.Length, MaxLines));
      foreach (var value in values)
      {
        if (!(value is string text)) continue;
        if (texts.Count == MaxLines)
        {
          problem = "Only the first " + MaxLines + " capture-setting lines are kept.";
          break;
        }
        texts.Add(text.Length > MaxLineLength ? text.Substring(0, MaxLineLength) : text);
      }
      lines = new ReadOnlyCollection<string>(texts);
      return true;
    }
  }
}
