/*
 * Names the cell measurements a target parameter can refer to, such as area, aspect ratio or
 * fluorescence, each serialized through EnumMember under a spaced display name.
 */
using System.Runtime.Serialization;

namespace WelviTix.Models
{
    public enum TargetCellParameterFieldName_t
    {
        [EnumMember(Value = "Area")]
        Area,
        [EnumMember(Value = "Diameter")]
        Diameter,
        [EnumMember(Value = "Aspect Ratio")]
        AspectRatio,
        [EnumMember(Value = "Fluorescence")]
        Fluorescence,
        [EnumMember(Value = "Perimeter")]
        Perimeter,
    }
}
