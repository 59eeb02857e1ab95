using System;
using System.Collections.Generic;

namespace TelroRel
{
    // The settings of config.txt: key=value lines.
    public class Ini
    {
        public Dictionary<string, string> data = new Dictionary<string, string>();

        public Ini(string text)
        {
            foreach (var line in (text ?? "").Split('\n'))
            {
                var pos = line.IndexOf('=');
                if (pos > 0) data[line.Substring(0, pos).Trim()] = line.Substring(pos + 1).TrimEnd('\r');
            }
        }

        // The settings as "&key=value" pairs that fit into a webservice string (#CONFIG#).
        public string Text()
        {
            var txt = "";
            foreach (var kv in data) txt += "&" + Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value);
            return txt;
        }
    }
}
