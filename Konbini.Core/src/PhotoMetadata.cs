/*
 * Holds a photo's camera details with neutral defaults; HasText reports whether any camera, lens
 * or exposure text is present.
 */
namespace Konbini.Core;

public sealed record PhotoMetadata(
    string Camera = "",
    string Lens = "",
    string Exposure = "",
    int Orientation = 1,
    float BaseTemperature = 5500f,
    bool TemperatureKnown = false,
    string Manufacturer = "",
    float? RawExposureBias = null)
{
    public bool HasText => Camera.Length + Lens.Length + Exposure.Length > 0;
}
