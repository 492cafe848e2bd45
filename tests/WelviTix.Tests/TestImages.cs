using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using WelviTix.Controls.PopupPages;
using WelviTix.Models;
using WelviTix.ViewModels;
using WelviTix.Views;
using Xamarin.Forms;
using Xunit;

namespace WelviTix.Tests
{
    /// <summary>
    /// A fact that needs OpenCV's native runtime, which is served for Linux x64 only.
    /// </summary>
    public sealed class OpenCvFactAttribute : FactAttribute
    {
        public OpenCvFactAttribute()
        {
            if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
                Skip = "OpenCV's native runtime is served for x64 only";
        }
    }

    public sealed class OpenCvTheoryAttribute : TheoryAttribute
    {
        public OpenCvTheoryAttribute()
        {
            if (RuntimeInformation.ProcessArchitecture != Architecture.X64)
                Skip = "OpenCV's native runtime is served for x64 only";
        }
    }

    /// <summary>
    /// Microscope tiles made by the tests, and a session that analyses them as a person would.
    /// </summary>
    public static class TestImages
    {
        public const int TileSize = 200;
        public const int Radius = 6;
        /// <summary>
        /// Centres of the bright round objects in every tile (tile pixels).
        /// </summary>
        public static readonly (int X, int Y)[] Objects = { (50, 60), (120, 140), (150, 70) };
        // The 16-bit background lies above the threshold's floor (13% of full scale), so only the
        // image's histogram keeps it dark.
        public static ushort Background(bool bit16) => bit16 ? (ushort)12000 : (ushort)20;
        public static ushort Bright(bool bit16) => bit16 ? (ushort)50000 : (ushort)200;

        /// <summary>
        /// Writes single-channel PNGs, [channel][tile]: stacked, one file per tile named
        /// "well_t01_c0.png" (tile from 1, channel from 0); stitched, one "stitched_c0.png" per
        /// channel holding all rows x cols tiles. Dark noisy background, Objects bright in each tile.
        /// </summary>
        public static string[][] WriteTiles(string folder, int channels, int rows, int cols, bool bit16, bool stitched = false)
        {
            Random noise = new Random(1);
            ushort[,] Image(int tilesDown, int tilesAcross)
            {
                ushort[,] px = new ushort[tilesDown * TileSize, tilesAcross * TileSize];
                for (int y = 0; y < px.GetLength(0); y++)
                    for (int x = 0; x < px.GetLength(1); x++)
                    {
                        int tx = x % TileSize, ty = y % TileSize;
                        bool inside = Objects.Any(o => (tx - o.X) * (tx - o.X) + (ty - o.Y) * (ty - o.Y) <= Radius * Radius);
                        px[y, x] = inside ? Bright(bit16) : (ushort)(Background(bit16) + noise.Next(Background(bit16) / 10));
                    }
                return px;
            }

            Directory.CreateDirectory(folder);
            string[][] files = new string[channels][];
            for (int c = 0; c < channels; c++)
            {
                files[c] = stitched ? new[] { Path.Combine(folder, $"stitched_c{c}.png") }
                                    : Enumerable.Range(1, rows * cols).Select(t => Path.Combine(folder, $"well_t{t:00}_c{c}.png")).ToArray();
                foreach (string file in files[c])
                    WritePng(file, stitched ? Image(rows, cols) : Image(1, 1), bit16);
            }
            return files;
        }

        /// <summary>
        /// A grey PNG (8 or 16 bits, no filtering), written without OpenCV.
        /// </summary>
        public static void WritePng(string path, ushort[,] px, bool bit16)
        {
            int h = px.GetLength(0), w = px.GetLength(1);
            MemoryStream data = new MemoryStream();
            using (ZLibStream z = new ZLibStream(data, CompressionLevel.Fastest, true))
                for (int y = 0; y < h; y++)
                {
                    z.WriteByte(0);
                    for (int x = 0; x < w; x++)
                    {
                        if (bit16)
                            z.WriteByte((byte)(px[y, x] >> 8));
                        z.WriteByte((byte)px[y, x]);
                    }
                }
            using FileStream f = File.Create(path);
            f.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Chunk(f, "IHDR", BigEndian(w).Concat(BigEndian(h)).Concat(new byte[] { (byte)(bit16 ? 16 : 8), 0, 0, 0, 0 }).ToArray());
            Chunk(f, "IDAT", data.ToArray());
            Chunk(f, "IEND", new byte[0]);
        }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            byte[] body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            uint crc = 0xFFFFFFFF;
            foreach (byte b in body)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                    crc = (crc >> 1) ^ (0xEDB88320 & (0 - (crc & 1)));
            }
            s.Write(BigEndian(data.Length));
            s.Write(body);
            s.Write(BigEndian((int)~crc));
        }

        private static byte[] BigEndian(int v) => new[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };

        // ---- the session ----

        /// <summary>
        /// From the start page: a new results file, its document information, then the template page.
        /// </summary>
        public static TemplateConfigViewModel_t ShowTemplatePage(AppSession s)
        {
            s.Run("tap NewResultsButton");
            s.Run("tap PROCEED");
            s.WaitUntil(() => s.CurrentPageView is TemplateConfigView_t);
            return s.Host.Invoke(() => (TemplateConfigViewModel_t)((TemplateConfigView_t)s.CurrentPageView).BindingContext);
        }

        /// <summary>
        /// Sets the template as a person would on the template page: tile counts, stacked or stitched,
        /// each channel of files enabled, named and coloured, and its images picked (stacked: through
        /// the file wizard given the first file; stitched: each channel's Source).
        /// </summary>
        public static void Configure(AppSession s, string[][] files, int rows, int cols, bool stitched)
        {
            s.Run($"set ColumnTileCountEntry {cols}");
            s.Run($"set RowTileCountEntry {rows}");
            if (stitched)
                s.Run("tap StitchedRadioButton");
            string[] names = { "DAPI", "GFP", "CY5", "RFP" };
            string[] colors = { "Blue", "Green", "Red", "Yellow" };
            for (int c = 0; c < files.Length; c++)
            {
                // Each channel card repeats its names: the screen numbers them from the second on.
                s.Run($"set \"{Resources.GlobalizationResources.GlobalizationResources.Channel} {c + 1}\" on");
                s.Run($"set ChannelNamePicker#{c + 1} {names[c]}");
                s.Run($"set ColorPicker#{c + 1} {colors[c]}");
            }
            if (!stitched)
            {
                s.Run("tap FileWizardButton");
                s.Answer(files[0][0]);
                s.Run("tap FileSourceButton");
                s.Run("tap ApplyButton");
            }
            else
            {
                for (int c = 0; c < files.Length; c++)
                {
                    s.Answer(files[c][0]);
                    s.Run($"tap ImageSourceButton#{c + 1}");
                }
            }
            Template_t t = TemplateManagerModel.templateSettings;
            Assert.Equal(((uint)cols, (uint)rows, !stitched), (t.ImageInformation.ColumnTileCount, t.ImageInformation.RowTileCount, t.ImageInformation.PreferStacked));
            for (int c = 0; c < files.Length; c++)
                Assert.Equal(files[c].Length, ResultsManagerModel.results.ChannelMetadata[c].FileNames.Length);
        }

        /// <summary>
        /// Taps the template page's Proceed and waits for the progress popup to say the analysis is done.
        /// </summary>
        public static CellProgressPopup_t Analyse(AppSession s, int seconds = 60)
        {
            s.Run("tap ProceedButton");
            s.WaitUntil(() => s.Host.TopPopup is CellProgressPopup_t p && p.FindByName<View>("DoneProgressContent").IsVisible, seconds);
            return (CellProgressPopup_t)s.Host.TopPopup;
        }

        /// <summary>
        /// A session whose analysis of tiles made here is done and has gone on to the target-cell page.
        /// </summary>
        public static AppSession StartAnalysed(int channels = 2, bool bit16 = false, bool stitched = false, int rows = 2, int cols = 2)
        {
            AppSession s = AppSession.StartAccepted();
            string[][] files = WriteTiles(s.Path("tiles"), channels, rows, cols, bit16, stitched);
            ShowTemplatePage(s);
            Configure(s, files, rows, cols, stitched);
            Analyse(s);
            s.Run("tap PROCEED");
            s.WaitUntil(() => s.CurrentPageView is TargetCellGraphView_t);
            return s;
        }
    }
}
