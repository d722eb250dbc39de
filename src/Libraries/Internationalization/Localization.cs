using System;
using System.Reflection;

namespace Libraries
{
    /// <summary>
    /// All texts of one language, one section per screen or topic. The language data is JSON keyed
    /// by these field names, e.g. {"home":{"NewAlignmentBtn":"…"}, "Rpm":"rpm"}.
    /// </summary>
    [Serializable]
    public class Localization
    {
        public Internationalization.Home home = new();
        public Internationalization.Common common = new();
        public Internationalization.Settings settings = new();
        public Internationalization.Measurement measurement = new();
        public Internationalization.AccessoryConnection accessories = new();
        public Internationalization.Report report = new();
        public Internationalization.Geometry geometry = new();
        public Internationalization.Setup setup = new();
        public Internationalization.Result result = new();
        public Internationalization.Tolerances tolerances = new();
        public Internationalization.Coupling coupling = new();
        public Internationalization.License license = new();
        public Internationalization.Features features = new();
        public Internationalization.Live live = new();
        public Internationalization.Dimensions dimensions = new();
        public Internationalization.Errors errors = new();
        /// <summary>
        /// Unit label for rotation speed, shown after a number, e.g. "1500 rpm".
        /// </summary>
        public string Rpm = "";

        /// <summary>
        /// Text at a dotted path of field names, e.g. "common.sideBarCommon.HomeBtn". A path that
        /// leads to no text gives the key itself, so the gap shows on screen.
        /// </summary>
        public string Get(string key)
        {
            object node = this;

            foreach (var name in key.Split('.'))
            {
                var field = node?.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance);
                node = field?.GetValue(node);
            }

            return node as string ?? key;
        }
    }
}
