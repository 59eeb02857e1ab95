using System;
using System.Collections.Generic;

namespace TelroRel
{
    // A page of the layout that the server sends.
    public class PageItem : ConfigItem
    {
        public string name;
        public string caption;
        public string type;
        public string webservice;
        public List<ControlItem> controls;
        public List<ControlItem> menu;
        public List<ControlItem> context;
    }

    // The "config" object of a page or control: its values hold commas ("10,0,10,0", "1,3").
    public class ConfigItem
    {
        public Dictionary<string, string> config;

        public bool HasConfig(string key)
        {
            return config != null && config.ContainsKey(key);
        }

        public string GetConfig(string key, string defaultValue)
        {
            return HasConfig(key) ? config[key] : defaultValue;
        }

        public int GetConfigInt(string key, int defaultValue)
        {
            return HasConfig(key) ? Convert.ToInt32(config[key]) : defaultValue;
        }
    }
}
