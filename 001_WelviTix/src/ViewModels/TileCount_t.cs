/*
 * Row and column validators for tile counts from 1 to 25. Because the type is UInt32, input such
 * as "-1" fails to parse and returns the message.
 */
using System;
using WelviTix.Resources.GlobalizationResources;

namespace WelviTix.ViewModels
{
    public class TileCount_t : PropertyValidator_t<UInt32>
    {
        private TileCount_t(string name) : base(1, 25, 0, name) { }

        public static TileCount_t RowValidator = new TileCount_t(GlobalizationResources.numRows);
        public static TileCount_t ColValidator = new TileCount_t(GlobalizationResources.numCols);
    }
}
