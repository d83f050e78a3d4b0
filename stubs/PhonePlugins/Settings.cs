// Stand-in for the phone plug-in Plugin.Settings: a key/value store that lives as long as the running process.
using System.Collections.Generic;
using Plugin.Settings.Abstractions;

namespace Plugin.Settings.Abstractions
{
    public interface ISettings
    {
        string GetValueOrDefault(string key, string defaultValue);

        int GetValueOrDefault(string key, int defaultValue);

        void AddOrUpdateValue(string key, string value);

        void AddOrUpdateValue(string key, int value);
    }
}

namespace Plugin.Settings
{
    public static class CrossSettings
    {
        public static ISettings Current { get; } = new ProcessSettings();

        private class ProcessSettings : ISettings
        {
            private readonly Dictionary<string, object> values = new Dictionary<string, object>();

            public string GetValueOrDefault(string key, string defaultValue) => Get(key, defaultValue);

            public int GetValueOrDefault(string key, int defaultValue) => Get(key, defaultValue);

            public void AddOrUpdateValue(string key, string value) => Set(key, value);

            public void AddOrUpdateValue(string key, int value) => Set(key, value);

            private T Get<T>(string key, T defaultValue)
            {
                lock (values)
                {
                    return values.TryGetValue(key, out var value) && value is T typed ? typed : defaultValue;
                }
            }

            private void Set(string key, object value)
            {
                lock (values)
                {
                    values[key] = value;
                }
            }
        }
    }
}
