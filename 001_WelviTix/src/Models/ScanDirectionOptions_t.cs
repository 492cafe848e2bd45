/*
 * Four scan orders, horizontal or vertical and each either line or zigzag, serialized through
 * EnumMember under spaced names.
 */
using System.Runtime.Serialization;

namespace WelviTix.Models
{
    public enum ScanDirectionOptions_t
    {
        [EnumMember(Value = "Horizontal Line")]
        HorizontalLine,
        [EnumMember(Value = "Horizontal Zigzag")]
        HorizontalZigzag,
        [EnumMember(Value = "Vertical Line")]
        VerticalLine,
        [EnumMember(Value = "Vertical Zigzag")]
        VerticalZigzag,
    }
}
