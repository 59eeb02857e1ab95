namespace TelroRel
{
    // A control of a page: its type decides what LayoutPage builds.
    public class ControlItem : ConfigItem
    {
        public string type;
        public string name;
        public string caption;
        public string value;
        public string action;
        public string webservice;
        public string confirm;
        public string status;
        public string color;
        public string icon;
    }
}
