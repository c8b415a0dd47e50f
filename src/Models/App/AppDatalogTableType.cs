/*
 * Holds one datalog channel definition with JSON key names, plus reading and display fields that
 * have none. Each [ObservableProperty] field gets a generated public property that raises change
 * notification, so bindings see a new value only when it is set through that property and not
 * through the field itself.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json.Serialization;

namespace WelvaNia.Models.App
{
    public partial class AppDatalogTableType : ObservableObject
    {
        /// <summary>
        /// The generator names each property by capitalising the field's first letter, so iD
        /// becomes ID and ecu_type becomes Ecu_type.
        /// </summary>
        [ObservableProperty]
        [JsonPropertyName("id")]
        public int iD;
        [ObservableProperty]
        [JsonPropertyName("ecu_type")]
        public string ecu_type;
        [ObservableProperty]
        [JsonPropertyName("os")]
        public string oS;
        [ObservableProperty]
        [JsonPropertyName("transmission_type")]
        public TransmissionType transmission_Type;
        [ObservableProperty]
        [JsonPropertyName("dsi")]
        public int dSI;
        [ObservableProperty]
        [JsonPropertyName("bitshift")]
        public int bitshift;
        [ObservableProperty]
        [JsonPropertyName("resp_len")]
        public int resp_len;
        [ObservableProperty]
        [JsonPropertyName("mask")]
        public int mask;
        [ObservableProperty]
        [JsonPropertyName("xmit")]
        public bool xmit;
        [ObservableProperty]
        [JsonPropertyName("rec")]
        public bool rec;
        [ObservableProperty]
        [JsonPropertyName("short_name")]
        public string short_name;
        [ObservableProperty]
        [JsonPropertyName("long_name")]
        public string long_name;
        [ObservableProperty]
        [JsonPropertyName("factor")]
        public double factor;
        [ObservableProperty]
        [JsonPropertyName("offset")]
        public double offset;
        [ObservableProperty]
        [JsonPropertyName("adj_point")]
        public int adj_point;
        [ObservableProperty]
        [JsonPropertyName("bigendian")]
        public bool bigendian;
        [ObservableProperty]
        [JsonPropertyName("signed")]
        public bool signed;
        [ObservableProperty]
        [JsonPropertyName("metric_gauge_min")]
        public double metric_gauge_min;
        [ObservableProperty]
        [JsonPropertyName("metric_gauge_max")]
        public double metric_gauge_max;
        [ObservableProperty]
        [JsonPropertyName("unit")]
        public Unit[] unit;
        [ObservableProperty]
        [JsonPropertyName("data_text")]
        public string data_text = string.Empty;
        /// <summary>
        /// From here on no field has a JsonPropertyName attribute, so no JSON key name is declared
        /// for any of them.
        /// </summary>
        [ObservableProperty]
        public int raw_value;
        [ObservableProperty]
        public double value;
        [ObservableProperty]
        public string strValue;
        [ObservableProperty]
        public Unit visibleUnit;
        [ObservableProperty]
        public int unitIndex;
        [ObservableProperty]
        public double minValueAfterUnitConv;
        [ObservableProperty]
        public double maxValueAfterUnitConv;
        [ObservableProperty]
        public double minWarningValueVisible;
        [ObservableProperty]
        public double maxWarningValueVisible;
        /// <summary>
        /// The default bounds run from -99999999 to 99999999, so until they are changed a value
        /// such as 1500 lies between them.
        /// </summary>
        [ObservableProperty]
        public double minWarningValue = -99999999.0;
        [ObservableProperty]
        public double maxWarningValue = 99999999.0;
        [ObservableProperty]
        public bool warningActive;
        /// <summary>
        /// Defaults to true, so each new instance starts with isVisible set.
        /// </summary>
        [ObservableProperty]
        public bool isVisible = true;
        [ObservableProperty]
        public string enum_text = string.Empty;
    }
}
