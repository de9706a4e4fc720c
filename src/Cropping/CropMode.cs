/*
 * Declares two enums: the crop shape choices and the outside-fill colour options.
 */
namespace EasyCrop.Cropping
{
    public enum CropMode
    {
        Rectangle,
        OddShape
    }

    public enum OutsideFill
    {
        Black,
        White,
        Transparent
    }
}
