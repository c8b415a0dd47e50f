/*
 * A unit of measure with a name, a factor, an offset and an adjustment point. Each is mapped to a
 * fixed JSON key and generated as an observable property by the toolkit.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json.Serialization;

namespace WelvaNia.Models.App
{
    public partial class Unit : ObservableObject
    {
        [JsonPropertyName("unitName")]
        [ObservableProperty]
        public string unitName;

        [JsonPropertyName("u_factor")]
        [ObservableProperty]
        public double u_factor;
        [JsonPropertyName("u_offset")]
        [ObservableProperty]
        public double u_offset;
        [JsonPropertyName("u_adj_point")]
        [ObservableProperty]
        public int u_adj_point;

    }
}
