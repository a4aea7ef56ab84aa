using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaltaTra;

/// <summary>A city for the demo loop.</summary>
public sealed record WeatherCity(string Name, double Latitude, double Longitude);
