/*
 * Holds the source and destination sizes, a rotation angle in degrees, and a centre point in each
 * image.
 */
namespace EasyCrop.Cropping;

public readonly record struct RotateMap(
    int SourceWidth,
    int SourceHeight,
    int DestWidth,
    int DestHeight,
    double AngleDegrees,
    double CenterSrcX,
    double CenterSrcY,
    double CenterDstX,
    double CenterDstY);
