using System.Collections.Generic;

namespace AlbeRo
{
    public sealed partial class App
    {
        /// <summary>Stores every setting this session holds in LocalSettings again, so a value kept only in memory is written.</summary>
        public static void SaveMyAppData()
        {
            foreach (KeyValuePair<string, object> setting in sSettingValues)
                WriteLocalSetting(setting.Key, setting.Value);
        }
    }
}
