using System.Collections.Generic;
using EDSDKLib;

namespace AlbeRo.Classes
{
    /// <summary>
    /// The camera's own values of ISO, Tv and picture style: when a session opens, each list is filled from the
    /// camera's property description (EdsGetPropertyDesc), one name per value the camera offers, and the value behind
    /// the chosen name is what the camera is sent.
    /// </summary>
    public partial class CameraMgr
    {
        // the EDSDK's meaning of each value of kEdsPropID_ISOSpeed (shown as "ISO 100", the name the gallery looks up)
        private static readonly Dictionary<int, string> sISONames = new Dictionary<int, string>
        {
            { 0x00, "Auto" }, { 0x28, "6" }, { 0x30, "12" }, { 0x38, "25" }, { 0x40, "50" }, { 0x48, "100" }, { 0x4b, "125" },
            { 0x4d, "160" }, { 0x50, "200" }, { 0x53, "250" }, { 0x55, "320" }, { 0x58, "400" }, { 0x5b, "500" }, { 0x5d, "640" },
            { 0x60, "800" }, { 0x63, "1000" }, { 0x65, "1250" }, { 0x68, "1600" }, { 0x6b, "2000" }, { 0x6d, "2500" },
            { 0x70, "3200" }, { 0x73, "4000" }, { 0x75, "5000" }, { 0x78, "6400" }, { 0x7b, "8000" }, { 0x7d, "10000" },
            { 0x80, "12800" }, { 0x83, "16000" }, { 0x85, "20000" }, { 0x88, "25600" }, { 0x8b, "32000" }, { 0x8d, "40000" },
            { 0x90, "51200" }, { 0x93, "64000" }, { 0x95, "80000" }, { 0x98, "102400" }, { 0xa0, "204800" }
        };

        // the EDSDK's meaning of each value of kEdsPropID_Tv (a half-stop and a third-stop value may share a name; a camera offers one of them)
        private static readonly Dictionary<int, string> sTvNames = new Dictionary<int, string>
        {
            { 0x0c, "Bulb" }, { 0x10, "30\"" }, { 0x13, "25\"" }, { 0x14, "20\"" }, { 0x15, "20\"" }, { 0x18, "15\"" }, { 0x1b, "13\"" },
            { 0x1c, "10\"" }, { 0x1d, "10\"" }, { 0x20, "8\"" }, { 0x23, "6\"" }, { 0x24, "6\"" }, { 0x25, "5\"" }, { 0x28, "4\"" },
            { 0x2b, "3\"2" }, { 0x2c, "3\"" }, { 0x2d, "2\"5" }, { 0x30, "2\"" }, { 0x33, "1\"6" }, { 0x34, "1\"5" }, { 0x35, "1\"3" },
            { 0x38, "1\"" }, { 0x3b, "0\"8" }, { 0x3c, "0\"7" }, { 0x3d, "0\"6" }, { 0x40, "0\"5" }, { 0x43, "0\"4" }, { 0x44, "0\"3" },
            { 0x45, "0\"3" }, { 0x48, "1/4" }, { 0x4b, "1/5" }, { 0x4c, "1/6" }, { 0x4d, "1/6" }, { 0x50, "1/8" }, { 0x53, "1/10" },
            { 0x54, "1/10" }, { 0x55, "1/13" }, { 0x58, "1/15" }, { 0x5b, "1/20" }, { 0x5c, "1/20" }, { 0x5d, "1/25" }, { 0x60, "1/30" },
            { 0x63, "1/40" }, { 0x64, "1/45" }, { 0x65, "1/50" }, { 0x68, "1/60" }, { 0x6b, "1/80" }, { 0x6c, "1/90" }, { 0x6d, "1/100" },
            { 0x70, "1/125" }, { 0x73, "1/160" }, { 0x74, "1/180" }, { 0x75, "1/200" }, { 0x78, "1/250" }, { 0x7b, "1/320" },
            { 0x7c, "1/350" }, { 0x7d, "1/400" }, { 0x80, "1/500" }, { 0x83, "1/640" }, { 0x84, "1/750" }, { 0x85, "1/800" },
            { 0x88, "1/1000" }, { 0x8b, "1/1250" }, { 0x8c, "1/1500" }, { 0x8d, "1/1600" }, { 0x90, "1/2000" }, { 0x93, "1/2500" },
            { 0x94, "1/3000" }, { 0x95, "1/3200" }, { 0x98, "1/4000" }, { 0x9b, "1/5000" }, { 0x9c, "1/6000" }, { 0x9d, "1/6400" },
            { 0xa0, "1/8000" }
        };

        // kEdsPropID_PictureStyle values under their EDSDK names, as the gallery looks them up ("PictureStyle_Standard")
        private static readonly Dictionary<int, string> sPictureStyleNames = new Dictionary<int, string>
        {
            { 0x81, "PictureStyle_Standard" }, { 0x82, "PictureStyle_Portrait" }, { 0x83, "PictureStyle_Landscape" },
            { 0x84, "PictureStyle_Neutral" }, { 0x85, "PictureStyle_Faithful" }, { 0x86, "PictureStyle_Monochrome" },
            { 0x87, "PictureStyle_Auto" }, { 0x88, "PictureStyle_FineDetail" }, { 0x21, "PictureStyle_User1" },
            { 0x22, "PictureStyle_User2" }, { 0x23, "PictureStyle_User3" }, { 0x41, "PictureStyle_PC1" },
            { 0x42, "PictureStyle_PC2" }, { 0x43, "PictureStyle_PC3" }
        };

        // per property id, the values the camera offers, index for index with ISOList / TvList / PictureStyleList
        private readonly Dictionary<uint, List<int>> mPropertyValues = new Dictionary<uint, List<int>>();

        /// <summary>Fills <paramref name="names"/> with the values the open camera offers for <paramref name="propertyId"/>; empty when it describes none.</summary>
        private void FillFromPropertyDesc(uint propertyId, List<string> names)
        {
            var values = new List<int>();
            names.Clear();
            if (EDSDK.EdsGetPropertyDesc(WorkingCamera.Ref, propertyId, out EDSDK.EdsPropertyDesc desc) == EDSDK.EDS_ERR_OK)
            {
                DescribePropertyValues(propertyId, desc, names, values);
            }
            mPropertyValues[propertyId] = values;
        }

        /// <summary>The name of each value in <paramref name="desc"/> into <paramref name="names"/>, its value into <paramref name="values"/>.</summary>
        internal static void DescribePropertyValues(uint propertyId, EDSDK.EdsPropertyDesc desc, List<string> names, List<int> values)
        {
            Dictionary<int, string> known = propertyId == EDSDK.PropID_ISOSpeed ? sISONames : propertyId == EDSDK.PropID_Tv ? sTvNames : sPictureStyleNames;
            for (int i = 0; desc.PropDesc != null && i < desc.NumElements && i < desc.PropDesc.Length; i++)
            {
                int value = desc.PropDesc[i];
                string name = known.TryGetValue(value, out string meaning) ? meaning : "0x" + value.ToString("X");
                names.Add(propertyId == EDSDK.PropID_ISOSpeed ? "ISO " + name : name);
                values.Add(value);
            }
        }

        /// <summary>The value behind <paramref name="name"/> in a list filled by <see cref="DescribePropertyValues"/>; null when the camera does not offer it.</summary>
        internal static int? PropertyValueOf(List<string> names, List<int> values, string name)
        {
            int index = names.IndexOf(name);
            return index >= 0 && index < values.Count ? values[index] : null;
        }

        /// <summary>The value the open camera is sent for <paramref name="name"/> of <paramref name="propertyId"/>; null when it does not offer it.</summary>
        private int? PropertyValueOf(uint propertyId, List<string> names, string name)
        {
            return mPropertyValues.TryGetValue(propertyId, out List<int> values) ? PropertyValueOf(names, values, name) : null;
        }
    }
}
