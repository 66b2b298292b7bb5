namespace MoreSettings
{
    /// <summary>
    /// The plug-in's id, name and version, as BepInEx's project template generates them.
    /// </summary>
    public static class PluginInfo
    {
        public const string PLUGIN_GUID = "com.yourname.moresettings";
        public const string PLUGIN_NAME = "MoreSettings";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
