/*
 * Converts, resizes and writes images with System.Drawing, and saves clipboard images or a
 * screenshot of all monitors to files. Output formats come from GetImageFormatFromExtension. For
 * the clipboard path, SaveImageToStream produces the image bytes in memory before they are
 * written. ResizeSize computes the target dimensions, and ResizeImage draws the image into a new
 * bitmap of that size. The clipboard and screenshot entry points need a single-threaded apartment,
 * so when called from another apartment they run their work on a temporary STA thread and rethrow
 * any exception from it on the calling thread.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Valsalor.Library.Tools
{
    public static class Imaging
    {
        /// <summary>
        /// Loads the input, takes the format from the output file's extension unless one is given,
        /// and saves. An unknown extension gives PNG.
        /// </summary>
        public static void ConvertImage(string imageFileIn, string imageFileOut, ImageFormat desiredImageFormat = null)
        {
            using (Image imageIn = Image.FromFile(imageFileIn))
            {
                desiredImageFormat = desiredImageFormat ?? GetImageFormatFromExtension(imageFileOut);
                imageIn.Save(imageFileOut, desiredImageFormat);
            }
        }

        /// <summary>
        /// Forwards with the ResizeImage defaults: aspect ratio kept and no enlarging.
        /// </summary>
        [Obsolete("Use new ResizeImage() method instead.")]
        public static void ScaleImage(string imageFileIn, string imageFileOut, Size newSize)
        {
            ResizeImage(imageFileIn, imageFileOut, newSize);
        }

        /// <summary>
        /// Scales both dimensions by the ratio of target size to original size. With the aspect
        /// ratio kept, the smaller ratio is used for both, except that the size stays as it is when
        /// both ratios are at least 1 and enlarging is off. Without the aspect ratio, enlarging off
        /// caps each ratio at 1 separately. Example: 800x600 into 400x400 with the aspect ratio
        /// kept gives ratios 0.5 and 0.667, so 0.5 is used for both and the result is 400x300.
        /// </summary>
        internal static Size ResizeSize(Size originalSize, Size newSize, bool keepAspectRatio, bool allowEnlarging)
        {
            // Get the scale rate
            double widthRatio = ((double)newSize.Width / originalSize.Width);
            double heightRatio = ((double)newSize.Height / originalSize.Height);
            if (keepAspectRatio)
            {
                // Example: 800x600 into 1600x1600 without enlarging gives ratios 2 and 2.67. Both
                // are reset to 1, so 800x600 is returned unchanged.
                if (widthRatio >= 1 && heightRatio >=1 && !allowEnlarging)
                {
                    widthRatio = 1;
                    heightRatio = 1;
                }
                else if (widthRatio < heightRatio)
                {
                    heightRatio = widthRatio;
                }
                else
                {
                    widthRatio = heightRatio;
                }
            }
            else if (!allowEnlarging)
            {
                // Example: 800x600 into 1000x300 gives 1.25, capped to 1, and 0.5, so the result
                // is 800x300.
                widthRatio = Math.Min(widthRatio, 1);
                heightRatio = Math.Min(heightRatio, 1);
            }
            // calculate new width and height
            double newWidth = Math.Round(originalSize.Width * widthRatio);
            double newHeight = Math.Round(originalSize.Height * heightRatio);
            Size finalSize = new Size(Convert.ToInt32(newWidth), Convert.ToInt32(newHeight));
            return finalSize;
        }

        /// <summary>
        /// Null options mean the aspect ratio is kept and the image is not enlarged. The Bitmap
        /// constructor that takes a size redraws the source scaled to finalSize. The output format
        /// comes from the output file's extension.
        /// </summary>
        public static void ResizeImage(string imageFileIn, string imageFileOut, Size newSize,
            bool? keepAspectRatio = null, bool? allowEnlarging = null)
        {
            keepAspectRatio = keepAspectRatio ?? true;
            allowEnlarging = allowEnlarging ?? false;

            using (Image imageIn = Image.FromFile(imageFileIn))
            {
                var finalSize = ResizeSize(imageIn.Size, newSize, keepAspectRatio.Value, allowEnlarging.Value);

                using (Bitmap bitmap = new Bitmap(imageIn, finalSize))
                {
                    bitmap.Save(imageFileOut, GetImageFormatFromExtension(imageFileOut));
                }
            }
        }

        /// <summary>
        /// Same as the overload below, with no quality given, so any JPEG output uses quality 90.
        /// </summary>
        public static string SaveClipboardImageToFile(string filePath, bool allowWindowsMetafile = true)
        {
            return SaveClipboardImageToFile(filePath, null, allowWindowsMetafile);
        }

        /// <summary>
        /// Returns the path actually written, which may differ from filePath in directory,
        /// extension or both.
        /// </summary>
        public static string SaveClipboardImageToFile(string filePath, int? jpegQualityPercentage, bool allowWindowsMetafile = true)
        {
            string res = String.Empty;

            // Windows Forms clipboard access requires an STA thread.
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                res = SaveClipboardImageToFileImpl(filePath, jpegQualityPercentage, allowWindowsMetafile);
            }
            else
            {
                Exception ex = null;
                // Exceptions cannot cross threads, so the wrapper catches the exception and the
                // lambda stores it, with the result, in these captured locals.
                var thread = new Thread(() => { res = SaveClipboardImageToFileWrapper(filePath, jpegQualityPercentage, allowWindowsMetafile, out ex); });
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                // Polls with short joins until the worker finishes. The caller blocks for the
                // whole operation.
                while (thread.IsAlive)
                {
                    thread.Join(TimeSpan.FromMilliseconds(1));
                }
                if (ex != null)
                {
                    // Rethrows the worker's exception on the calling thread, so both paths fail
                    // with the same exceptions.
                    throw ex;
                }
            }
            return res;
        }

        private static string SaveClipboardImageToFileWrapper(string filePath, int? jpegQualityPercentage, bool allowWindowsMetafile, out Exception exception)
        {
            try
            {
                exception = null;
                return SaveClipboardImageToFileImpl(filePath, jpegQualityPercentage, allowWindowsMetafile);
            }
            catch (Exception ex)
            {
                exception = ex;
                return String.Empty;
            }
        }


        /// <summary>
        /// Reads the clipboard bitmap, then decides the target path and format. A recognised
        /// extension in filePath is kept. A metafile on the clipboard forces .wmf when allowed.
        /// With no usable extension, both PNG and JPEG are encoded and the size comparison decides.
        /// Any existing file at the final path is deleted and replaced. Throws when the clipboard
        /// has no bitmap data or filePath is empty.
        /// </summary>
        private static string SaveClipboardImageToFileImpl(string filePath, int? jpegQualityPercentage, bool allowWindowsMetafile)
        {
            //Gets a reference to the Windows Forms Data object.
            IDataObject data = Clipboard.GetDataObject();

            if (data == null)
            {
                throw new Exception("No data available in clipboard.");
            }

            //Instructs the Data object to retrieve specified data from the system data pool.
            //Returns the value associated with the specified Format object (the data associated with the his Format object),
            //in a specified data format.
            //The Data object that returns the specified data from the system data pool.
            //Note that if the x86 and x64 data pools both contain data of the same format, 
            //the data from the native data pool is retrieved.
            if (!data.GetDataPresent(DataFormats.Bitmap, true))
            {
                throw new Exception("No Bitmap data available in clipboard.");
            }

            // Retrieves the data associated with the specified data format, by using a Boolean 
            // to specify whether to convert the data to the specified format.
            //Returns the data associated with the specified format, or null.
            using Image bitmap = data.GetData(DataFormats.Bitmap, true) as Image;

            // Data reported as present can still fail to cast to Image, so this case is checked
            // separately.
            if (bitmap == null)
            {
                throw new Exception("The clipboard data cannot be converted to an Image object.");
            }
            if (string.IsNullOrEmpty(filePath))
            {
                throw new ArgumentException("The name of the file has not to be null.", "filePath");
            }


            string directory = Path.GetDirectoryName(filePath);

            // A bare file name has no directory part, so the file goes to the temp folder.
            if (String.IsNullOrEmpty(directory))
            {
                directory = Path.GetTempPath();
            }

            string fileName = Path.GetFileNameWithoutExtension(filePath);
            string extension = Path.GetExtension(filePath);

            // An extension that maps to no known format counts as part of the name. Example:
            // "shot.xyz" becomes name "shot.xyz" with no extension, and the format is then chosen
            // automatically.
            if (!string.IsNullOrEmpty(extension) && GetImageFormatFromExtension(extension, ImageFormat.MemoryBmp).Guid == ImageFormat.MemoryBmp.Guid)
            {
                fileName = fileName + extension;
                extension = "";
            }

            string filePathUnspecific = Path.Combine(directory, fileName);

            // This replaces any extension from filePath, so a .png request with metafile data
            // writes a .wmf file.
            if (allowWindowsMetafile && bitmap is Metafile)
            {
                // its files are smaller than jpegs and it can still be handled by MS Word
                extension = ".wmf";
            }

            if (!String.IsNullOrEmpty(extension))
            {
                ImageFormat imgSaveFormat = GetImageFormatFromExtension(extension);
                // The JPEG quality is only applied when the extension maps to JPEG.
                MemoryStream stream = SaveImageToStream(bitmap, imgSaveFormat, jpegQualityPercentage);
                var filePathSpecified = filePathUnspecific + extension;
                if (File.Exists(filePathSpecified))
                    File.Delete(filePathSpecified);
                File.WriteAllBytes(filePathSpecified, stream.ToArray());
                return filePathSpecified;
            }
            else
            {
                MemoryStream pngStream = SaveImageToStream(bitmap, ImageFormat.Png);
                MemoryStream jpegStream = SaveImageToStream(bitmap, ImageFormat.Jpeg, jpegQualityPercentage);

                MemoryStream smallerStream = pngStream;
                extension = ".png";

                // PNG is kept unless it is more than 20% larger than the JPEG. Example: a 130 KB
                // PNG and a 100 KB JPEG give 130 > 120, so the JPEG is written as .jpg.
                if (pngStream.Length > jpegStream.Length * 1.2)
                {
                    smallerStream = jpegStream;
                    extension = ".jpg";
                }

                var filePathSpecified = filePathUnspecific + extension;
                if (File.Exists(filePathSpecified))
                    File.Delete(filePathSpecified);
                File.WriteAllBytes(filePathSpecified, smallerStream.ToArray());
                return filePathSpecified;
            }
        }

        /// <summary>
        /// Returns false and a null stream instead of throwing when encoding fails.
        /// </summary>
        public static bool TrySaveImageToStream(Image image, ImageFormat imageFormat, out MemoryStream imageStream, int? jpegQualityPercentage = null)
        {
            try
            {
                imageStream = SaveImageToStream(image, imageFormat, jpegQualityPercentage);
                return true;
            }
            catch (Exception)
            {
                imageStream = null;
                return false;
            }
        }

        /// <summary>
        /// Encodes into a new MemoryStream rewound to the start, so it can be read or copied right
        /// away; the caller owns and disposes it. JPEG goes through the JPEG codec with a quality
        /// parameter, 90 when none is given. Other formats use the default encoder for that format.
        /// </summary>
        public static MemoryStream SaveImageToStream(Image image, ImageFormat imageFormat, int? jpegQualityPercentage = null)
        {
            MemoryStream stream = new MemoryStream();

            if (imageFormat.Guid == ImageFormat.Jpeg.Guid)
            {
                EncoderParameters ep = new EncoderParameters(1);
                ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)(jpegQualityPercentage ?? 90));

                // First throws if no JPEG encoder is installed.
                ImageCodecInfo jpegEncoder = ImageCodecInfo.GetImageEncoders().First(x => x.FormatID == ImageFormat.Jpeg.Guid);
                image.Save(stream, jpegEncoder, ep);
            }
            else
            {
                image.Save(stream, imageFormat);
            }
            stream.Seek(0, SeekOrigin.Begin);

            return stream;
        }

        #region TakeScreenshot

        /// <summary>
        /// Runs on an STA thread in the same way as SaveClipboardImageToFile and returns the path
        /// of the PNG written.
        /// </summary>
        public static string TakeScreenshotToFile(string filePath)
        {
            string res = String.Empty;

            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                res = TakeScreenshotToFileImpl(filePath);
            }
            else
            {
                Exception ex = null;
                var thread = new Thread(() => { res = TakeScreenshotToFileWrapper(filePath, out ex); });
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                while (thread.IsAlive)
                {
                    thread.Join(TimeSpan.FromMilliseconds(1));
                }
                if (ex != null)
                {
                    throw ex;
                }
            }
            return res;
        }

        private static string TakeScreenshotToFileWrapper(string filePath, out Exception exception)
        {
            try
            {
                exception = null;
                return TakeScreenshotToFileImpl(filePath);
            }
            catch (Exception ex)
            {
                exception = ex;
                return String.Empty;
            }
        }

        /// <summary>
        /// Captures the whole virtual screen, the rectangle bounding all monitors, copying it to
        /// the bitmap's 0,0. Its origin can be negative when a monitor lies left of or above the
        /// primary one. The file is always PNG: .png is appended unless the path already ends with
        /// it in any letter case.
        /// </summary>
        private static string TakeScreenshotToFileImpl(string filePath)
        {
            //https://stackoverflow.com/questions/17622430/taking-screenshot-of-all-monitors-in-c-sharp
            using Bitmap bitmap = new Bitmap(SystemInformation.VirtualScreen.Width,
                               SystemInformation.VirtualScreen.Height,
                               PixelFormat.Format32bppArgb);
            using (Graphics gfxScreenshot = Graphics.FromImage(bitmap))
            {
                gfxScreenshot.CopyFromScreen(
                    SystemInformation.VirtualScreen.X,
                    SystemInformation.VirtualScreen.Y,
                    0,
                    0,
                    SystemInformation.VirtualScreen.Size,
                    CopyPixelOperation.SourceCopy);
            }

            // An empty path falls back to the temp folder path before the directory and name are
            // split.
            if (string.IsNullOrEmpty(filePath))
            {
                filePath = Path.GetTempPath();
            }

            string directory = Path.GetDirectoryName(filePath) ?? Path.GetTempPath();
            var fileName = Path.GetFileName(filePath);
            var filePathOld = Path.Combine(directory, fileName);
            var filePathNew = filePathOld.ToLower().EndsWith(".png") ? filePathOld : filePathOld + ".png";


            bitmap.Save(filePathNew, ImageFormat.Png);

            return filePathNew;
        }



        #endregion

        /// <summary>
        /// Accepts a full path, a dotted extension or a bare one. Path.GetExtension of "png" is
        /// empty, so the whole string is used, and a leading dot is stripped. Matching is
        /// case-sensitive, so "JPG" gets the default. Unknown extensions give defaultImageFormat,
        /// or PNG when that is null. SaveClipboardImageToFileImpl passes MemoryBmp to detect this
        /// case.
        /// </summary>
        public static ImageFormat GetImageFormatFromExtension(string extension, ImageFormat defaultImageFormat = null)
        {
            var ext = Path.GetExtension(extension);

            if (String.IsNullOrEmpty(ext))
            {
                ext = extension;
            }

            if (ext.StartsWith("."))
            {
                ext = ext.Substring(1);
            }

            switch (ext)
            {
                case "jpg":
                case "jpeg":
                    return ImageFormat.Jpeg;
                case "png":
                    return ImageFormat.Png;
                case "bmp":
                    return ImageFormat.Bmp;
                case "gif":
                    return ImageFormat.Gif;
                case "tif":
                case "tiff":
                    return ImageFormat.Tiff;
                case "ico":
                    return ImageFormat.Icon;
                case "emf":
                    return ImageFormat.Emf;
                case "wmf":
                    return ImageFormat.Wmf;
                default:
                    return defaultImageFormat ?? ImageFormat.Png;
            }
        }
    }
}
