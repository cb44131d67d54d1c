/*
 * Four tone regions, from Blacks at zero to Whites at three.
 */
namespace Konbini.Core;

public enum ToneRegion
{
    Blacks,
    Shadows,
    Highlights,
    Whites
}
