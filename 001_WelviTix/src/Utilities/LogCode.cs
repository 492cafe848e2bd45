namespace WelviTix.Utilities
{
    /// <summary>
    /// Log code IDs are of the appropriate type:
    /// - Operation (collation category)
    /// - Info, Warn, Error
    /// - Specific issue or error code
    /// </summary>
    public enum LogCode
    {
        /// <summary>
        /// Codes are grouped by their top byte: 0x01 info, 0x02 warn, 0x03 error.
        /// </summary>
        NormalOperation = 0x00_00_000,

        GenericInfo = 0x01_00_0000,
        GenericWarn = 0x02_00_0000,
        GenericError = 0x03_00_0000,

        ErrInvalidFile = 0x02_00_0000 + 0x010000,
        /// <summary>
        /// Auto-increments from the previous member, giving 0x02010001.
        /// </summary>
        ErrEmptyFile,
        ErrAccessFolder,
        ErrAccessFile,

        ErrOpenCV = 0x03_00_0000 + 0x020000,
        ErrFileWizard,
        ErrResultsParsing,
        ErrTemplateParsing,
        ErrPreflight,
        /// <summary>
        /// Set explicitly, so the 0x030000 slot stays unused.
        /// </summary>
        ErrGraphing = 0x03_00_0000 + 0x030001,
        /// <summary>
        /// Top of the error range; new error codes must stay below it.
        /// </summary>
        ErrUnknownOther = 0x03_FF_FFFF,
    }
}
