/*
 * Shared cell-identification constants: a CRLF newline, a microns-per-pixel range of 0.01 to 2,
 * caps on primary time and cell count, and a tiny minimum value.
 */
using System;

namespace WelviTix.CellIdentification
{
  public static class Constants
  {
    public const string NEWLINE = "\r\n";
    public const double MIN_MICRONS_PER_PIXEL = 0.01;
    public const double MAX_MICRONS_PER_PIXEL = 2;
    public const double MAX_TIME_PRIMARY = 120;
    public const Int32 MAX_CELLS_PRIMARY = 100000;
    public const double MIN_VALUE = 1.0E-7;
    public const double PROGRESS_SCALAR = 100.0;
  }
}
