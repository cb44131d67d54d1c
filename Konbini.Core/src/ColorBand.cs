/*
 * Eight named hue bands, with Red at zero and Magenta at seven.
 */
namespace Konbini.Core;

public enum ColorBand
{
    Red,
    Orange,
    Yellow,
    Green,
    Aqua,
    Blue,
    Purple,
    Magenta
}
