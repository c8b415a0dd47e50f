/*
 * Carries the vehicle configuration reply read from JSON: identity fields, a controller table, an
 * identification config, special functions and a datalogging flag. Properties without a
 * JsonPropertyName attribute keep their own names, and the serializer's settings decide how those
 * names match JSON keys.
 */
using WelvaNia.Models.App;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace WelvaNia.Models.Backend.API;

public class VehicleConfigResponseType
{
    [JsonPropertyName("access")]
    public AccessResponseType Access { get; set; }

    [JsonPropertyName("vin")]
    public string VIN { get; set; }

    /// <summary>
    /// These descriptive fields stay null when the reply leaves out their keys, because the
    /// deserializer leaves missing properties at their default.
    /// </summary>
    [JsonPropertyName("make")]
    public string? Make { get; set; }

    [JsonPropertyName("model")]
    public string? Model { get; set; }

    [JsonPropertyName("series")]
    public string? Series { get; set; }

    [JsonPropertyName("series2")]
    public string? Series2 { get; set; }

    [JsonPropertyName("model_year")]
    public string? ModelYear { get; set; }

    [JsonPropertyName("engine")]
    public string? Engine { get; set; }

    [JsonPropertyName("engine_model")]
    public string? EngineModel { get; set; }

    [JsonPropertyName("fuel_type")]
    public string? FuelType { get; set; }

    [JsonPropertyName("transmission_style")]
    public string? TransmissionStyle { get; set; }

    [JsonPropertyName("cu_table")]
    public CuTableType[] CUTable { get; set; }

    [JsonPropertyName("fidcfg")]
    public BackendFullIdConfigType FidConfig { get; set; }

    public List<AppDatalogTableType> AppDatalogTable { get; set; }

    /// <summary>
    /// Because this property is internal, System.Text.Json skips it by default, since by default it
    /// reads and writes only public properties.
    /// </summary>
    internal uint AppDatalogTableHash { get; set; }

    [JsonPropertyName("datalogging_available")]
    public bool Datalogging_available { get; set; }

    [JsonPropertyName("special_functions")]
    public BackendSpecialFunctionType[] SpecialFunctionsTable { get; set; }

    public ErrorResponseType? ErrorResponse { get; set; }
}
