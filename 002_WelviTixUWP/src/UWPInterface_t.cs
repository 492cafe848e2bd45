/*
 * Implements the IPlatform services for UWP: file pickers, file operations through StorageFile and
 * StorageFolder, copying a rendered view to the clipboard, launching files, reading the user name
 * and quitting. Most synchronous members block on WinRT async calls with AsTask().Result and turn
 * any failure into null, false, 0 or silence. CopyImageToClipboardAsync hands the view's native
 * element to RenderToRandomAccessStream, which encodes it as PNG into a memory stream that is
 * rewound for the clipboard. CreateFile relies on OpenFile's write mode. CheckFileAccess probes
 * broad file system access, and ShowFileAccessPermissionsPage opens the settings page where that
 * access is granted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Principal;

using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.AccessCache;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.Graphics.Display;
using Windows.Graphics.Imaging;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml;
using Windows.System;

using Xamarin.Forms.Platform.UWP;
using Xamarin.Forms;

using Rg.Plugins.Popup.Services;

using WelviTix.Models;
using WelviTix.Interface;

namespace WelviTix.UWP
{
    /// <summary>
    /// Stateless apart from Arguments, so one instance can serve any caller.
    /// </summary>
    public class UWPInterface_t : IPlatform
    {
        public string Arguments { set; get; }

        // Copy an element to the windows clipboard. For example:
        // await Clipboard.CopyImageToClipboardAsync(MyChartLayout);
        public async Task CopyImageToClipboardAsync(object element)
        {
            const string ExceptionStringArgument = "view";

            // An argument that is not a VisualElement makes this cast throw InvalidCastException
            // before any rendering is tried.
            VisualElement view = (VisualElement)element;

            IVisualElementRenderer viewRenderer = Platform.GetRenderer(view);

            // Only a view that currently has a UWP renderer can be captured, because the renderer
            // supplies the native element to draw.
            if (viewRenderer == null)
            {
                throw new ArgumentException(
                    $"The {view} parameter does not have a render",
                    ExceptionStringArgument);
            }

            // Convert to stream 
            var stream = await RenderToRandomAccessStream(viewRenderer.GetNativeElement());

            // Put bitmap on clipboard
            var dataPackage = new DataPackage();
            // RenderToRandomAccessStream has already rewound the stream, so the clipboard reads
            // the PNG from its first byte.
            dataPackage.SetBitmap(RandomAccessStreamReference.CreateFromStream(stream));
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dataPackage);
        }

        public async Task<string> FileSavePickerAsync(string fileName, FileType_t fileType)
        {
            FileSavePicker picker = new FileSavePicker
            {
                SuggestedStartLocation = PickerLocationId.DocumentsLibrary
            };

            // The same mapping from FileType_t to extensions is repeated in FileOpenPickerAsync,
            // so a change to one should be made in the other too.
            if (fileType == FileType_t.ResultsFile)
            {
                picker.FileTypeChoices.Add("Result File", new List<string>() { ".brResult" });
                picker.FileTypeChoices.Add("ZIP", new List<string>() { ".zip" });
            }
            else if (fileType == FileType_t.TemplateFile)
            {
                picker.FileTypeChoices.Add("Template File", new List<string>() { ".brTemplate" });
                picker.FileTypeChoices.Add("JSON", new List<string>() { ".json" });
            }
            else if (fileType == FileType_t.ImageFile)
            {
                picker.FileTypeChoices.Add("Image Files", new List<string>() { ".bmp", ".png", ".tif", ".tiff", ".jpg", ".jpeg" });
            }
            else if (fileType == FileType_t.PdfFile)
            {
                picker.FileTypeChoices.Add("Report File", new List<string>() { ".pdf"});
            }
            else if (fileType == FileType_t.CsvFile)
            {
                picker.FileTypeChoices.Add("CSV Files", new List<string>() { ".csv", ".txt" });
            }
            else
            {
                // Any FileType_t value not handled above falls back to .txt.
                picker.FileTypeChoices.Add("Unknown Files", new List<string>() { ".txt" });
            }
            picker.SuggestedFileName = fileName;
            
            StorageFile file = await picker.PickSaveFileAsync();
            // A cancelled picker yields a null file, which is returned as an empty string, whereas
            // FileOpenPickerAsync reports cancellation with null.
            return file == null ? "" : file.Path;
        }

        public async Task<string[]> FileOpenPickerAsync(string baseName, FileType_t fileType, bool multiSelect)
        {
            string[] fileNames;
            FileOpenPicker picker = new FileOpenPicker
            {
                SuggestedStartLocation = PickerLocationId.DocumentsLibrary,
            };
            if (fileType == FileType_t.ResultsFile)
            {
                picker.FileTypeFilter.Add(".brResult");
                picker.FileTypeFilter.Add(".zip");
            }
            else if (fileType == FileType_t.TemplateFile)
            {
                picker.FileTypeFilter.Add(".brTemplate");
                picker.FileTypeFilter.Add(".json");
            }
            else if (fileType == FileType_t.ImageFile)
            {
                picker.FileTypeFilter.Add(".bmp");
                picker.FileTypeFilter.Add(".png");
                picker.FileTypeFilter.Add(".tif");
                picker.FileTypeFilter.Add(".tiff");
                picker.FileTypeFilter.Add(".jpg");
                picker.FileTypeFilter.Add(".jpeg");
            }
            else if (fileType == FileType_t.PdfFile)
            {
                picker.FileTypeFilter.Add(".pdf");
            }
            else if (fileType == FileType_t.CsvFile)
            {
                picker.FileTypeFilter.Add(".csv");
                picker.FileTypeFilter.Add(".txt");
            }
            else
            {
                picker.FileTypeFilter.Add(".txt");
            }
            // Both branches return null rather than an empty array when nothing is picked, so
            // callers should test for null.
            if (!multiSelect)
            {
                StorageFile file = await picker.PickSingleFileAsync();
                fileNames = (file == null) ? null : new string[] { file.Path };
            }
            else
            {
                IReadOnlyList<StorageFile> files = await picker.PickMultipleFilesAsync();
                if (files == null)
                {
                    fileNames = null;
                }
                else if (files.Count <= 0)
                {
                    fileNames = null;
                }
                else
                {
                    fileNames = new string[files.Count];
                    // The array is sized to files.Count, so each index fits: three picked files
                    // fill indices 0, 1 and 2 in the order the picker returns them.
                    uint count = 0;
                    foreach(StorageFile file in files)
                    {
                        fileNames[count] = file.Path;
                        count += 1;
                    }
                }
            }
            return fileNames;
        }

        // Captures an element in a stream
        private static async Task<IRandomAccessStream> RenderToRandomAccessStream(Windows.UI.Xaml.UIElement element)
        {
            // RenderTargetBitmap captures the element at its rendered pixel size, and that size is
            // later passed to the encoder.
            var bitmap = new RenderTargetBitmap();
            await bitmap.RenderAsync(element);
            // GetPixelsAsync returns BGRA8 premultiplied pixels, which is why SetPixelData below
            // declares Bgra8 and Premultiplied.
            var pixels = await bitmap.GetPixelsAsync();
            byte[] bytes = pixels.ToArray();
            // GetForCurrentView needs a thread with a current view, so this method has to run on
            // the UI thread. The display's raw DPI is written into the PNG.
            var displayInformation = DisplayInformation.GetForCurrentView();

            var stream = new InMemoryRandomAccessStream();
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
            encoder.SetPixelData(BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied,
                (uint)bitmap.PixelWidth,
                (uint)bitmap.PixelHeight,
                displayInformation.RawDpiX,
                displayInformation.RawDpiY,
                bytes);

            await encoder.FlushAsync();
            // After FlushAsync the stream's position is at the end of the data. Without this
            // rewind, a reader would start there and find nothing.
            stream.Seek(0);
            return stream;

        }

        /// <summary>
        /// The method is async void: it returns at once, the launch runs on the main thread, and
        /// the caller cannot await it or see its errors.
        /// </summary>
        public async void ShowFileAccessPermissionsPage()
        {
            await Device.InvokeOnMainThreadAsync(() =>
               Launcher.LaunchUriAsync(new Uri("ms-settings:privacy-broadfilesystemaccess")));
        }

        public bool CheckFileAccess()
        {
            // Reset MRU Limit
            try
            {
                // Both access lists are emptied before the probe. A failure here is ignored, so it
                // cannot change the result.
                StorageApplicationPermissions.MostRecentlyUsedList.Clear();
                StorageApplicationPermissions.FutureAccessList.Clear();
            }
            catch { }

            // Try to open the root folder of a local disc
            try
            { 
                // Find the local disc to test
                DriveInfo drive = null;
                // The first fixed drive in enumeration order is tested. With no fixed drive, the
                // result is false.
                foreach (DriveInfo driveTest in DriveInfo.GetDrives())
                {
                    if (driveTest.DriveType == DriveType.Fixed)
                    {
                        drive = driveTest;
                        break;

                    }
                }
                if (drive == null)
                {
                    return false;
                }

                // drive.Name is a root path such as "C:\". Only whether opening it succeeds
                // matters: if access is refused, the blocking Result throws, and the catch returns
                // false.
                StorageFolder rootFolder = StorageFolder.GetFolderFromPathAsync(drive.Name).AsTask().Result;
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Any failure returns null. The caller owns the returned stream and must dispose it.
        /// </summary>
        public Stream OpenFile(string fileName, bool allowWrite)
        {
            Stream stream;
            try
            {
                StorageFile file = StorageFile.GetFileFromPathAsync(fileName).AsTask().Result;
                FileAccessMode access = (allowWrite) ? FileAccessMode.ReadWrite : FileAccessMode.Read;
                if (allowWrite)
                {
                    IRandomAccessStream randomAccessStream = file.OpenAsync(access).AsTask().Result;
                    // Truncation makes a write replace the content. Without it, writing 40 bytes
                    // into a 100-byte file would leave the last 60 old bytes in place.
                    randomAccessStream.Size = 0;
                    stream = randomAccessStream.AsStream();
                }
                else
                {
                    stream = file.OpenAsync(access).AsTask().Result.AsStream();
                }
            }
            catch
            {
                return null;
            }
            return stream;
        }

        public string[] EnumerateFiles(string fileBase)
        {
            List<string> list = new List<string>();
            try
            {
                // Only the directory part of fileBase is used, and the folder's top-level files
                // are returned unfiltered: "C:\data\run1" lists every file in C:\data. A failure
                // returns null, while an empty folder returns an empty array.
                IReadOnlyList<StorageFile> fileList = StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(fileBase)).AsTask().Result.GetFilesAsync().AsTask().Result;
                foreach (StorageFile file in fileList)
                {
                    list.Add(file.Path);
                }
            }
            catch
            {
                return null;
            }
            return list.ToArray();
        }

        public async Task<bool> LaunchFileAsync(string filePath)
        {
            // Unlike the synchronous helpers, this method catches nothing, so lookup or launch
            // errors surface through the returned task.
            StorageFile file = await StorageFile.GetFileFromPathAsync(filePath);
            if (file != null)
            {
                // DisplayApplicationPicker lets the user choose the app. The returned bool reports
                // whether the launch succeeded.
                LauncherOptions options = new LauncherOptions
                {
                    DisplayApplicationPicker = true
                };
                return await Launcher.LaunchFileAsync(file, options);
            }
            return false;
        }

        public string GetCurrentUser()
        {
            string[] parts = WindowsIdentity.GetCurrent().Name.Split("\\");  // Domain\User
            return parts[parts.Length - 1];
        }

        public bool CreateFile(string fileName)
        {
            string localName = Path.GetFileName(fileName);
            try
            {
                // The lookup sits inside the try, so a missing or inaccessible parent folder
                // returns false.
                StorageFolder parent = StorageFolder.GetFolderFromPathAsync(Path.GetDirectoryName(fileName)).AsTask().Result;
                // ReplaceExisting empties any existing file with this name, so calling this on an
                // existing file also returns true.
                StorageFile file = parent.CreateFileAsync(localName, CreationCollisionOption.ReplaceExisting).AsTask().Result;
                // Opening the new file for writing checks that it is writable. OpenFile's
                // truncation does nothing to an empty file, and the stream is disposed at once.
                using (Stream stream = OpenFile(fileName, true))
                {
                    return (stream != null);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Every failure, a missing file included, is swallowed, so the caller cannot tell whether
        /// anything was deleted.
        /// </summary>
        public void DeleteFile(string fileName)
        {
            try
            {
                StorageFile file = StorageFile.GetFileFromPathAsync(fileName).AsTask().Result;
                file.DeleteAsync().AsTask().Wait();
            }
            catch
            {
            }
            return;
        }

        public ulong GetFileSize(string fileName)
        {
            try
            {
                StorageFile file = StorageFile.GetFileFromPathAsync(fileName).AsTask().Result;
                // Size is in bytes. A result of 0 can mean an empty file or a failed lookup.
                return file.GetBasicPropertiesAsync().AsTask().Result.Size;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public void Quit()
        {
            // Exits the whole application, not just the current page.
            Windows.UI.Xaml.Application.Current.Exit();
        }

    }
}
