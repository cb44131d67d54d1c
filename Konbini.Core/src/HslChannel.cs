/*
 * Selects hue, saturation or luminance, with Hue as the zero default.
 */
namespace Konbini.Core;

public enum HslChannel
{
    Hue,
    Saturation,
    Luminance
}
