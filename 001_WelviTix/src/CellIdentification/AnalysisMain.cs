/*
 * Runs cell identification over a list of microscope image files and gathers per-cell metrics.
 * RunAnalysisThread splits the files into experiment sets and passes each set to RunAnalysisFile
 * inside its own ResourcesTracker, then joins the per-set MetricsSet_t results. RunAnalysisFile
 * makes two passes per set: primary-channel tiles are analysed first into a results list, then
 * every other channel's tiles are attached to the matching primary result, so the primary pass has
 * to finish first. A tile is either cropped from a stitched image or built from a stacked tile and
 * its neighbours, and in both cases it is padded by a border. Progress, cancellation and timing
 * are reported along the way.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Threading;
using WelviTix.Models;
using WelviTix.Utilities;
using OpenCvSharp;
using Xamarin.Essentials;

namespace WelviTix.CellIdentification
{
    public static class AnalysisMain
    {
        /// <summary>
        /// Splits fileList into experiment sets and analyses them one after another. finalMetrics
        /// is assigned an empty set first, so it is never null, even if no set runs or cancellation
        /// is seen before the first one. Stitched mode is overrideStitched when given, otherwise
        /// the inverse of PreferStacked.
        /// </summary>
        public static void RunAnalysisThread(CancellationToken cancelToken, ExperimentMetadata_t[] fileList, Template_t config, out MetricsSet_t finalMetrics,
                                             bool? overrideStitched = null)
        {
            // Makes the next blocking, compacting full collection also compact the large object
            // heap once, where big image buffers live, before the first experiment allocates its
            // images.
            GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
            GC.Collect( GC.MaxGeneration, GCCollectionMode.Forced, true );

            finalMetrics = new MetricsSet_t();
            var setMetrics = new List<MetricsSet_t>();

            // 'Experiment' in this case actually refers to a set of near-identical
            // experiments from multiple tiles and color channels. Every tile from
            // specific color channel(s) represents a single experiment file to be
            // analyzed individually.
            ExperimentSet_t[] experimentList = ExperimentSet_t.SplitExperiments(
                                                    fileList, overrideStitched ?? !config.ImageInformation.PreferStacked );
            var totalExpTime = new TimeSpan(0);

            // Run for each experiment (i.e. set of CH0, CH1, etc. files of the same tile).
            for ( ushort iExp = 0; iExp < experimentList.Length; iExp++ )
            {
                // Cancellation is checked here only between sets; a set that is already running
                // stops on its own through the token passed to RunAnalysisFile.
                if ( cancelToken.IsCancellationRequested )
                    break;

                // 'Tile' in this case actually refers to a large image that's been
                // cropped out of the complete mosaiced image from the microscope.
                Logger.AddLog( $"Processing experiment {iExp + 1} of {experimentList.Length}..." );

                // Everything tracked for this set is disposed when the block ends, before the next
                // set loads its images; the forced collection after the block then reclaims that
                // memory.
                using ( ResourcesTracker tExp = new ResourcesTracker() )
                {
                    // Sets are numbered from 1 for log messages. The returned span is analysis
                    // time plus file I/O time. A cancelled set still returns metrics, left empty
                    // in that case, and they are added to setMetrics.
                    TimeSpan expTime = RunAnalysisFile( cancelToken, tExp, (ushort)( iExp + 1 ),
                                                        experimentList[iExp], config, out MetricsSet_t expMetrics );
                    totalExpTime = totalExpTime.Add( expTime );
                    // When the loop ends, one set's metrics are used as they are, several are
                    // joined using the first set's channel list, and with none finalMetrics stays
                    // the empty set.
                    setMetrics.Add( expMetrics );
                }

                GC.Collect( GC.MaxGeneration, GCCollectionMode.Forced, true );
            }

            // The sets' metrics are joined, so the cells of every set are returned.
            if ( setMetrics.Count == 1 )
                finalMetrics = setMetrics[0];
            else if ( setMetrics.Count > 1 )
                finalMetrics = new MetricsSet_t( setMetrics, experimentList[0].GetChannelList() );

            // The logged time is the sum of the per-set times, not wall-clock time; G3 keeps three
            // significant digits, so 123.456 s prints as 123.
            Logger.AddLog( "Analysis " +
                           ( cancelToken.IsCancellationRequested ? "--cancelled--" : "completed" ) +
                           " at " +
                           $"{DateTime.Now:h:mm:ss t}, " +
                           $"{totalExpTime.TotalSeconds:G3} s total analysis time" );

            // This final full collection releases the last set's large buffers before control
            // returns to the caller.
            GC.Collect( GC.MaxGeneration, GCCollectionMode.Forced, true );
        }

        /// <summary>
        /// Encodes img as PNG in memory and writes the bytes to fileName through the platform file
        /// interface. The file is created first, then opened with the flag set to true, whereas
        /// loading passes false.
        /// </summary>
        public static void DebugWriteImage( string fileName, Mat img )
        {
            Cv2.ImEncode( ".png", img, out byte[] data );
            App.PlatformInterface.CreateFile( fileName );
            using ( Stream fs = App.PlatformInterface.OpenFile( fileName, true ) )
            {
                fs.Write( data, 0, data.Length );
            }
        }

        /// <summary>
        /// Loads a pre-stitched master image for the specified color channel, or null if the
        /// requested channel is not available. (Does not (and cannot) check if the requested image
        /// is available for any other components of this experiment.)
        /// </summary>
        public static Mat LoadStitchedMaster( ResourcesTracker t, ushort channel, ExperimentSet_t expIn,
                                              out ExperimentMetadata_t expNow )
        {
            // The first file whose channel matches is used; other files of the same channel are
            // ignored.
            expNow = null;
            foreach ( ExperimentMetadata_t exp in expIn.experiments )
            {
                if ( exp.channel != channel )
                    continue;

                expNow = exp;
                break;
            }

            if ( expNow == null )
                return null;

            return StreamLoadMat( t, expNow );
        }

        /// <summary>
        /// Crops the requested tile out of a stacked & stitched image, padded by the exterior
        /// border size if the provided template configuration indicates such a border exists.
        /// </summary>
        private static Mat LoadLocalTilesStitched( ResourcesTracker t, int tile, Mat stitched,
                                                   ref ExperimentMetadata_t meta, out Point dp,
                                                   Template_t config )
        {
            // meta is replaced by metadata derived for this tile, so the caller's expNow changes
            // through ref.
            meta = new ExperimentMetadata_t( meta, tile );

            Size siz = stitched.Size();
            // The recorded image size is the whole stitched image here, whereas the stacked path
            // records a single tile's size.
            ResultsManagerModel.results.ImageSize = new ImageSize_t( siz.Width, siz.Height );

            // Tiles are equal slices made by integer division. For example, 3000 x 2000 over 3
            // columns and 2 rows gives 1000 x 1000 tiles, and any remainder pixels at the right or
            // bottom fall in no tile.
            var tileSize = new Size( siz.Width / config.ImageInformation.ColumnTileCount,
                                     siz.Height / config.ImageInformation.RowTileCount );

            // dp is the border width on each side, so the padded result is tileSize plus 2*dp in
            // each direction.
            dp = CalculatedMetrics_t.CalculateBorderOffset( tileSize, config );
            var newSize = new Size( tileSize.Width + 2 * dp.X,
                                    tileSize.Height + 2 * dp.Y );

            // Tile numbers wrap modulo the tiles per image and stay 1-based: with 6 tiles, tile 7
            // gives (7-1)%6+1 = 1. The origin is then moved up and left by dp, clamped at 0, so
            // the crop takes in the border.
            Point ori = CalculatedMetrics_t.CalculateStackOffset(
                           (int)( ( tile - 1 ) % ( config.ImageInformation.ColumnTileCount *
                                                   config.ImageInformation.RowTileCount ) ) + 1,
                           tileSize, config: config.ImageInformation );
            var oz = new Point( 0, 0 );
            ori.X = dp.X > ori.X ? 0 : ori.X - dp.X;
            ori.Y = dp.Y > ori.Y ? 0 : ori.Y - dp.Y;

            // res is allocated at the full padded size; the adjustments below shrink only the
            // copied region, where the border falls outside the stitched image.
            Mat res = t.T( new Mat( newSize, stitched.Type() ) );

            // When the origin is clamped to 0 there is no image to the left, so the left border is
            // not copied: the region shrinks by dp.X and lands dp.X into res. Example: a tile 1000
            // wide with dp.X 50 copies 1050 columns, from stitched x 0 to res x 50.
            if ( ori.X <= 0 )
            {
                newSize.Width -= dp.X;
                oz.X += dp.X;
                ori.X = 0;
            }

            if ( ori.Y <= 0 )
            {
                newSize.Height -= dp.Y;
                oz.Y += dp.Y;
                ori.Y = 0;
            }

            // At the right or bottom edge the size is clipped to what the stitched image still
            // holds, which keeps the source Rect inside it.
            if ( ori.X + newSize.Width > siz.Width )
            {
                newSize.Width = siz.Width - ori.X;
            }

            if ( ori.Y + newSize.Height > siz.Height )
            {
                newSize.Height = siz.Height - ori.Y;
            }

            // If any side was clipped, res is filled with 0 first so the missing border reads as
            // black; memory in a new OpenCV Mat is otherwise uninitialised.
            if ( newSize.Width != res.Width || newSize.Height != res.Height )
            {
                res.Rectangle( new Rect( 0, 0, res.Width, res.Height ), new Scalar( 0 ), -1 );
            }

            // Both rects share newSize: oriRect selects the source in the stitched image and
            // ozRect the destination in res.
            var oriRect = new Rect( ori, newSize );
            var ozRect = new Rect( oz, newSize );

            // These Mats are OpenCV region views over stitched and res, so CopyTo writes the
            // pixels directly into res.
            Mat regionNow = t.T( new Mat( stitched, oriRect ) );
            Mat dest = t.T( new Mat( res, ozRect ) );
            regionNow.CopyTo( dest );

            return res;
        }

        /// <summary>
        /// Builds one padded tile from stacked input. The centre is expNow's image, and each border
        /// strip comes from the neighbouring tile of the same channel, or is filled with 0 where no
        /// neighbour exists. Returns null when expNow is null, with dp set to zero.
        /// </summary>
        private static Mat LoadLocalTilesStacked( ResourcesTracker t, int tile, ushort channel, ExperimentSet_t expIn,
                                                  ExperimentMetadata_t expNow, out Point dp, Template_t config )
        {
            // Neighbours go on a 3 x 3 grid by their stack offset relative to this tile, shifted
            // by 1 so this tile sits at [1,1]. An offset one less in X gives delta.X 0 and one
            // more gives 2; anything farther away is skipped. A later file for the same cell
            // overwrites an earlier one.
            Point ori = CalculatedMetrics_t.CalculateStackOffset( tile, config: config.ImageInformation );
            var files = new ExperimentMetadata_t[3, 3];

            foreach ( ExperimentMetadata_t exp in expIn.experiments )
            {
                if ( exp.channel != channel )
                    continue;

                Point shift = CalculatedMetrics_t.CalculateStackOffset( exp.tile, config: config.ImageInformation );
                var delta = new Point( shift.X - ori.X + 1, shift.Y - ori.Y + 1 );

                if ( delta.X < 0 || delta.X >= 3 || delta.Y < 0 || delta.Y >= 3 )
                {
                    continue;
                }

                files[delta.X, delta.Y] = exp;
            }

            dp = new Point( 0, 0 );
            Mat res;
            Mat regionNow;

            if ( expNow == null )
                return null;

            // The centre image's size becomes the target size, and every neighbour has to match
            // it.
            regionNow = StreamLoadMat( t, expNow );

            Size targetSize = regionNow.Size();

            ResultsManagerModel.results.ImageSize = new ImageSize_t( targetSize.Width, targetSize.Height );
            dp = CalculatedMetrics_t.CalculateBorderOffset( targetSize, config );
            var newSize = new Size( targetSize.Width + 2 * dp.X,
                                    targetSize.Height + 2 * dp.Y );

            res = t.T( new Mat( newSize, regionNow.Type() ) );
            // The centre is copied dp in from the corner of res, which leaves a dp-wide frame for
            // the strips.
            var ov = new Rect( dp, targetSize );
            Mat dest = t.T( new Mat( res, ov ) );
            regionNow.CopyTo( dest );
            regionNow.Dispose();

            // With no border there are no strips to fill.
            if ( dp.X == 0 && dp.Y == 0 )
                return res;

            // Index 0 is the left or top strip, 1 the centre span and 2 the right or bottom strip.
            // ox/oy give where a strip lies in res and dx/dy where it is read in the neighbour.
            // Example with width 1000 and dp.X 50: the left strip fills res x 0-49 from neighbour
            // x 950-999, and the right strip fills res x 1050-1099 from neighbour x 0-49.
            var widths = new[] {dp.X, targetSize.Width, dp.X};
            var heights = new[] {dp.Y, targetSize.Height, dp.Y};
            var ox = new[] {0, dp.X, targetSize.Width + dp.X};
            var oy = new[] {0, dp.Y, targetSize.Height + dp.Y};
            var dx = new[] {targetSize.Width - dp.X, 0, 0};
            var dy = new[] {targetSize.Height - dp.Y, 0, 0};

            for ( int i = 0; i < 3; i++ )
            for ( int j = 0; j < 3; j++ )
            {
                // The centre was copied already.
                if ( i == 1 && j == 1 )
                    continue;

                var oriRect = new Rect( ox[i], oy[j], widths[i], heights[j] );
                var ozRect = new Rect( dx[i], dy[j], widths[i], heights[j] );

                // Corner cells use the diagonal neighbours, so a missing file blacks out only its
                // own strip or corner block.
                if ( files[i, j] == null )
                {
                    res.Rectangle( oriRect, new Scalar( 0 ), -1 );
                    continue;
                }

                regionNow = StreamLoadMat( t, files[i, j] );

                if ( regionNow.Width != targetSize.Width ||
                     regionNow.Height != targetSize.Height )
                {
                    Logger.AddLog(
                        $"File of unexpected size: ({targetSize.Width} x {targetSize.Height}) original vs. " +
                        $"({regionNow.Width} x {regionNow.Height}) loaded." );
                    // Its strip is filled with 0 (black), as for a missing neighbour.
                    res.Rectangle( oriRect, new Scalar( 0 ), -1 );
                    continue;
                }

                // Again these are views, so the neighbour's slice is copied straight into its
                // frame strip in res.
                dest = t.T( new Mat( res, oriRect ) );
                regionNow = t.T( new Mat( regionNow, ozRect ) );
                regionNow.CopyTo( dest );
                regionNow.Dispose();
            }

            return res;
        }

        /// <summary>
        /// Decodes the file named in meta from a stream opened through the platform interface.
        /// ImreadModes.AnyDepth keeps 16-bit or 32-bit data at its own depth instead of converting
        /// it to 8 bits. The stream is closed before returning, because the decoded Mat holds its
        /// own pixels.
        /// </summary>
        private static Mat StreamLoadMat( ResourcesTracker t, ExperimentMetadata_t meta )
        {
            Mat newMat;

            using ( Stream fs = App.PlatformInterface.OpenFile( meta.fileName, false ) )
            {
                newMat = t.T( Mat.FromStream( fs, ImreadModes.AnyDepth ) );
            }

            return newMat;
        }

        /// <summary>
        /// Analyses one experiment set and returns its analysis time plus file I/O time. metrics
        /// starts empty and is replaced only after both passes finish without cancellation, so a
        /// cancelled run hands back an empty set.
        /// </summary>
        private static TimeSpan RunAnalysisFile( CancellationToken cancelToken, ResourcesTracker tExp, ushort id,
                                                 ExperimentSet_t expIn, Template_t config, out MetricsSet_t metrics )
        {
            TimeSpan analysisTime = new TimeSpan( 0 );
            TimeSpan fileIoTime = new TimeSpan( 0 );
            metrics = new MetricsSet_t();

            List<MetricsSet_t> results = new List<MetricsSet_t>( expIn.experiments.Length );
            DateTime start;
            TimeSpan deltaTime;

            // PrimaryChannelIndex is compared minus 1 below, so it counts from 1 while channel
            // numbers count from 0; PrimaryChannelIndex 1 selects channel 0.
            ushort[] channels = expIn.GetChannelList();

            // primaryProcessed counts tiles from both passes against every file in the set, so
            // progress climbs through the primary pass and continues through the secondary one.
            // For example, 2 tiles in 2 channels make 4 steps, and the first primary tile reports
            // 1/4.
            var primaryProcessed = 0L;
            var currentExpCount = (long)expIn.experiments.Length;
            MainModel_t.ThrowUpdateCellIdProgress( null, 0, 0 );
            int cellCount = 0;

            // Begin by processing the primary tiles (and corresponding color channel files),
            // leaving the results in the `results` list.
            foreach ( ushort capturedChannel in channels )
            {
                // Don't bother processing any non-primary channels
                if ( capturedChannel != config.CellIdentificationParameters.PrimaryChannelIndex - 1 )
                {
                    continue;
                }

                ExperimentMetadata_t expNow = null;
                // realStitched holds this channel's current stitched image. It is loaded into tExp
                // rather than the per-tile tracker, so it lives on across all the tiles cut from
                // it.
                Mat realStitched = null;

                foreach ( ExperimentMetadata_t exp in expIn.experiments )
                {
                    var tileIndex = (ushort)exp.tile;

                    if ( exp.channel != capturedChannel )
                        continue;

                    // Ensure that the relevant image is actually loaded in memory from
                    // disk and available for use; skip any missing files, as may be
                    // experienced when only one portion of a multi-tiled image was
                    // captured or made available for analysis.
                    Point stackLoc;

                    // In stacked mode each file is its own tile. In stitched mode the image is
                    // reloaded only when the file name changes, so consecutive tiles from one file
                    // share a single load. The comparison is made against whatever metadata
                    // LoadLocalTilesStitched left in expNow through ref.
                    if ( !expIn.isStitched )
                    {
                        // No position or orientation needed for processing tiled images
                        expNow = exp;
                    }
                    else if ( expNow?.fileName != exp.fileName || expNow is null )
                    {
                        realStitched?.Dispose();
                        expNow = exp;
                        realStitched = StreamLoadMat( tExp, exp );
                    }

                    using ResourcesTracker t = new ResourcesTracker();
                    // Each tile gets its own tracker, which is disposed when the loop body ends,
                    // including on continue. The time from here until after loading counts as file
                    // I/O.
                    start = DateTime.Now;
                    Mat tile = expIn.isStitched
                                   ? LoadLocalTilesStitched( t, tileIndex, realStitched, ref expNow,
                                                             out stackLoc, config )
                                   : LoadLocalTilesStacked( t, tileIndex, capturedChannel, expIn, expNow,
                                                            out stackLoc, config );

                    // A null tile comes from the stacked loader when expNow is null; the tile is
                    // skipped and does not count toward progress.
                    if ( tile is null )
                    {
                        Logger.AddLog(
                            $"[Experiment {id}] Skipping missing or damaged primary tile {tileIndex}..." );
                        continue;
                    }

                    // The product is taken in ulong so large dimensions cannot wrap around, and it
                    // is zero when either side is zero.
                    if ( (ulong)tile.Size().Width * (ulong)tile.Size().Height == 0 )
                    {
                        Logger.AddLog( $"[Experiment {id}] Skipping zero-size primary tile {tileIndex}..." );
                        continue;
                    }

                    deltaTime = DateTime.Now - start;
                    fileIoTime = fileIoTime.Add( deltaTime );

                    // Run the full analysis
                    GC.Collect();
                    // deltaTime is reused as the out value that receives this tile's analysis
                    // time.
                    var tileMetrics = new MetricsSet_t( t, tile, expNow, channels, stackLoc,
                                                     cancelToken, config, out deltaTime );
                    tile.Dispose();

                    results.Add( tileMetrics );
                    // The second dimension of primaryMetrics is what is added to the cell count
                    // reported with progress.
                    cellCount += tileMetrics.primaryMetrics.GetLength( 1 );
                    analysisTime = analysisTime.Add( deltaTime );
                    GC.Collect();

                    start = DateTime.Now;
                    deltaTime = DateTime.Now - start;
                    fileIoTime = fileIoTime.Add( deltaTime );

                    primaryProcessed++;
                    var pctCompleted = (double)primaryProcessed / currentExpCount;

                    // Progress is capped at 99 until the merge at the end reports 100.
                    if ( pctCompleted < 0.99 )
                        MainModel_t.ThrowUpdateCellIdProgress( null, Constants.PROGRESS_SCALAR * primaryProcessed / currentExpCount,
                                                               cellCount );
                    else
                        MainModel_t.ThrowUpdateCellIdProgress( null, 99.0,
                                                               cellCount );

                    // Allow the user to request that the analysis be aborted
                    // when a new file/tile has been processed
                    if ( cancelToken.IsCancellationRequested )
                        break;
                }

                // This channel's stitched image is released before the next channel is loaded.
                realStitched?.Dispose();

                if ( cancelToken.IsCancellationRequested )
                    break;
            }

            // Then run any of the slightly more straightforward secondary channels, paying
            // special attention to which primary channels' results they should be attached to.
            // Don't bother processing any secondary channels after this point if analysis was cancelled
            if ( cancelToken.IsCancellationRequested )
                return analysisTime.Add( fileIoTime );

            // Secondary pass: every channel except the primary, with the same loading steps as the
            // primary pass. Tiles are attached to existing primary results rather than analysed on
            // their own, so a secondary tile with no primary result is dropped.
            foreach ( ushort capturedChannel in channels )
            {
                // Don't bother processing primary channels
                if ( capturedChannel == config.CellIdentificationParameters.PrimaryChannelIndex - 1 )
                {
                    continue;
                }

                ExperimentMetadata_t expNow = null;
                Mat realStitched = null;

                foreach ( ExperimentMetadata_t exp in expIn.experiments )
                {
                    var tileIndex = (ushort)exp.tile;

                    if ( exp.channel != capturedChannel )
                        continue;

                    // Ensure that the relevant image is actually loaded in memory from
                    // disk and available for use; skip any missing files, as may be
                    // experienced when only one portion of a multi-tiled image was
                    // captured or made available for analysis.
                    Point stackLoc;

                    if ( !expIn.isStitched )
                    {
                        // No position or orientation needed for processing tiled images
                        expNow = exp;
                    }
                    else if ( expNow?.fileName != exp.fileName || expNow is null )
                    {
                        realStitched?.Dispose();
                        expNow = exp;
                        realStitched = StreamLoadMat( tExp, exp );
                    }

                    // Process color channels by linking them to the primary channel results.
                    using ResourcesTracker t = new ResourcesTracker();
                    start = DateTime.Now;
                    Mat tile = expIn.isStitched
                                   ? LoadLocalTilesStitched( t, tileIndex, realStitched, ref expNow,
                                                             out stackLoc, config )
                                   : LoadLocalTilesStacked( t, tileIndex, capturedChannel, expIn, expNow,
                                                            out stackLoc, config );

                    if ( tile is null )
                    {
                        Logger.AddLog(
                            $"[Experiment {id}] Skipping missing or damaged image secondary tile {tileIndex}..." );
                        continue;
                    }

                    if ( (ulong)tile.Size().Width * (ulong)tile.Size().Height == 0 )
                    {
                        Logger.AddLog( $"[Experiment {id}] Skipping zero-size secondary tile {tileIndex}..." );
                        continue;
                    }

                    // Run the analysis
                    deltaTime = DateTime.Now - start;
                    fileIoTime = fileIoTime.Add( deltaTime );
                    GC.Collect();

                    // Add metadata & results to the list
                    bool foundMatchingPrimary = false;

                    // Every primary result whose metadata matches expNow apart from the channel
                    // receives the secondary data, and the analysis time is added once per match.
                    foreach ( MetricsSet_t res in results )
                    {
                        if ( res.generalMetadata.EqualsExceptChannel( expNow ) )
                        {
                            // Add the secondary results data to the main primary
                            // channel set of results
                            analysisTime = analysisTime.Add(
                                res.AddSecondary( t, tile, expNow, channels, stackLoc, config ) );
                            foundMatchingPrimary = true;
                        }
                    }

                    // An unlinked tile skips the explicit disposal and the progress step; it is
                    // released when t is disposed.
                    if ( !foundMatchingPrimary )
                    {
                        Logger.AddLog(
                            $"[Experiment {id}] No primary channels to link to for tile {tileIndex}!" );
                        continue;
                    }

                    GC.Collect();

                    start = DateTime.Now;
                    tile.Dispose();
                    deltaTime = DateTime.Now - start;
                    fileIoTime = fileIoTime.Add( deltaTime );

                    primaryProcessed++;
                    var pctCompleted = (double)primaryProcessed / currentExpCount;

                    // Secondary steps pass -1 where the primary pass passes the running cell
                    // count.
                    if ( pctCompleted < 0.99 )
                        MainModel_t.ThrowUpdateCellIdProgress( null, Constants.PROGRESS_SCALAR * primaryProcessed / currentExpCount,
                                                               -1 );
                    else
                        MainModel_t.ThrowUpdateCellIdProgress( null, 99.0,
                                                               -1 );

                    // Allow the user to request that the analysis be aborted
                    // when a new file/tile has been processed
                    if ( cancelToken.IsCancellationRequested )
                        break;
                }

                realStitched?.Dispose();

                if ( cancelToken.IsCancellationRequested )
                    break;
            }

            // Don't bother continuing to process any results if analysis was cancelled
            if ( cancelToken.IsCancellationRequested )
                return analysisTime.Add( fileIoTime );

            // The per-tile results are merged into one set, and CompareMetrics runs over the
            // channels before progress reaches 100.
            metrics = new MetricsSet_t( results, channels );

            metrics.CompareMetrics( channels );
            MainModel_t.ThrowUpdateCellIdProgress( null, 100.0,
                                                   -1 );

            Logger.AddLog( $"[Experiment {id}] Full analysis completed in " +
                           $"{analysisTime.TotalSeconds:G3} s [analysis] vs. " +
                           $"{fileIoTime.TotalSeconds:G3} s [file I/O]." );

            // The returned span is analysis time plus file I/O time, which RunAnalysisThread adds
            // up across sets.
            return analysisTime.Add( fileIoTime );
        }
    }
}
