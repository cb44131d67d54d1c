/*
 * Contract for an identified look that maps linear RGB and reports grain and blur amounts.
 */
using System.Numerics;

namespace Konbini.Core;

public interface IPhotoLook
{
    string Id { get; }
    Vector3 Apply(Vector3 linearRgb);
    float Grain { get; }
    float Blur { get; }
}
