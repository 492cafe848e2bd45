/*
 * Three-level check outcome, ordered from error at 0 through warning to okay.
 */
namespace WelviTix.Models
{
    public enum SanityCheck_t
    {
        SanityError = 0,
        SanityWarning,
        SanityOkay,
    }
}
