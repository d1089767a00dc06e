namespace LORVIDEX.Core.EyeSuite.Imaging
{
  /// <summary>The photo's file as EyeSuite recorded it: its full path and its name without the extension.</summary>
  public sealed partial class EyeSuiteImageRecord
  {
    /// <summary>The recorded main path joined to the file's name; null when EyeSuite recorded no usable name or folder.</summary>
    public string FilePath
    {
      get
      {
        string name = EyeSuiteImagePath.FileName(this);
        string folder = (MainPath ?? string.Empty).Trim();
        return name == null || folder.Length == 0
          ? null
          : folder.Replace('/', '\\').TrimEnd('\\') + "\\" + name;
      }
    }

    /// <summary>The file's name without its extension; null when EyeSuite recorded no usable name.</summary>
    public string FileStem
    {
      get
      {
        string name = EyeSuiteImagePath.FileName(this);
        return name == null ? null : System.IO.Path.GetFileNameWithoutExtension(name);
      }
    }
  }
}
