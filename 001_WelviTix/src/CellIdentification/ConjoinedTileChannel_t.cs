/*
 * Selects one of three vendor-specific conjoined tile channel modes, or none (0), each serialized
 * through EnumMember under its display name.
 */
using System.Runtime.Serialization;

namespace WelviTix.CellIdentification
{
    public enum ConjoinedTileChannel_t
    {
        [EnumMember(Value = "None")]
        ConjoinedNone = 0,
        [EnumMember(Value = "Zeiss")]
        ConjoinedZeiss = 1,
        [EnumMember(Value = "Nikon")]
        ConjoinedNikon = 2,
        [EnumMember(Value = "Thermo Fisher")]
        ConjoinedThermoFisher = 3,
    }
}
