/*
 * Lists the four corners an anchor can sit at, each serialized through EnumMember under a spaced
 * name.
 */
using System.Runtime.Serialization;

namespace WelviTix.Models
{
    public enum AnchorCornerOptions_t
    {
        [EnumMember(Value = "Top Left")]
        TopLeft,
        [EnumMember(Value = "Top Right")]
        TopRight,
        [EnumMember(Value = "Bottom Left")]
        BottomLeft,
        [EnumMember(Value = "Bottom Right")]
        BottomRight,
    }
}
