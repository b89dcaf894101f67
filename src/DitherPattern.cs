/*
 * Defines four dither pattern options with fixed integer values zero through three.
 */
namespace BRCVertexSnap
{
    public enum DitherPattern
    {
        PS1 = 0,
        Bayer = 1,
        Noise = 2,
        White = 3,
    }
}
