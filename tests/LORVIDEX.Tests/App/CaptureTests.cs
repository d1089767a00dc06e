using System.Collections.Generic;
using System.Reflection;
using AlbeRo.Classes;
using EDSDKLib;
using Xunit;

namespace LORVIDEX.Tests.App
{
    // The camera panel's ISO / Tv / picture-style lists as CameraMgr.OpenSession fills them from the camera's property
    // description (EdsGetPropertyDesc), and the value SelectISO / SelectTv / SetPictureStyle then send for the chosen
    // name. The session itself needs a camera (the EDSDK stand-in finds none), so here the mapping they rest on runs.
    public class CaptureTests
    {
        static object Call(string name, params object[] args) =>
            typeof(CameraMgr).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static, null,
                System.Array.ConvertAll(args, a => a.GetType()), null).Invoke(null, args);

        static (List<string> Names, List<int> Values) Describe(uint propertyId, params int[] offered)
        {
            var names = new List<string>();
            var values = new List<int>();
            var desc = new EDSDK.EdsPropertyDesc { NumElements = offered.Length, PropDesc = offered };
            Call("DescribePropertyValues", propertyId, desc, names, values);
            return (names, values);
        }

        // What the camera offers is listed under the names the gallery looks up, and the chosen name sends the camera's value,
        // not its place in the list; a name the camera does not offer sends nothing.
        [Fact]
        public void TheCamerasValuesAreListedByNameAndTheChosenOneSendsItsValue()
        {
            var iso = Describe(EDSDK.PropID_ISOSpeed, 0x00, 0x48, 0x50, 0x60);
            Assert.Equal(new[] { "ISO Auto", "ISO 100", "ISO 200", "ISO 800" }, iso.Names);
            Assert.Equal(0x60, Call("PropertyValueOf", iso.Names, iso.Values, "ISO 800"));
            Assert.Null(Call("PropertyValueOf", iso.Names, iso.Values, "ISO 400"));

            var tv = Describe(EDSDK.PropID_Tv, 0x10, 0x68, 0x70);
            Assert.Equal(new[] { "30\"", "1/60", "1/125" }, tv.Names);
            Assert.Equal(0x70, Call("PropertyValueOf", tv.Names, tv.Values, "1/125"));

            var style = Describe(EDSDK.PropID_PictureStyle, 0x81, 0x86, 0x21);
            Assert.Equal(new[] { "PictureStyle_Standard", "PictureStyle_Monochrome", "PictureStyle_User1" }, style.Names);
            Assert.Equal(0x86, Call("PropertyValueOf", style.Names, style.Values, "PictureStyle_Monochrome"));
        }
    }
}
