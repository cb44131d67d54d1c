/*
 * Four image corners, with BottomLeft as the zero default.
 */
namespace Konbini.Core;

public enum LogoCorner
{
    BottomLeft,
    BottomRight,
    TopLeft,
    TopRight
}
