/*
 * Identifies which field a tag refers to: tile, row, column or channel, numbered 0 to 3, with
 * FieldCount equal to those four and FieldUnknown set apart at 100.
 */
using System.Runtime.Serialization;

namespace WelviTix.CellIdentification
{
    public enum TaggedField_t
    {
        [EnumMember(Value = "Tile")]
        FieldTile = 0,

        [EnumMember(Value = "Row")]
        FieldRow = 1,

        [EnumMember(Value = "Column")]
        FieldColumn = 2,

        [EnumMember(Value = "Channel")]
        FieldChannel = 3,

        [EnumMember(Value = "Special Value Count")]
        FieldCount = 4,

        [EnumMember(Value = "Special Value Unknown")]
        FieldUnknown = 100
    }
}
