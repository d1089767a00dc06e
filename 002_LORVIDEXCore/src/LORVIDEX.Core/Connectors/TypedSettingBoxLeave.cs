/*
 * What leaving a typed setting box does: keep the value, save it, or show it as saved.
 */
namespace LORVIDEX.Core.Connectors
{
    public enum TypedSettingBoxLeave
    {
        Keep,

        Save,

        ShowSaved
    }
}
