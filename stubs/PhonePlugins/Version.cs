// Stand-in for the phone plug-in Version.Plugin: the version of the running program (its entry assembly).
using System.Reflection;

namespace Version.Plugin
{
    public static class CrossVersion
    {
        public static AppVersion Current { get; } = new AppVersion();
    }

    public class AppVersion
    {
        public string Version => Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
    }
}
