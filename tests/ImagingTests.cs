/*
 * Tests Imaging against real files in a fresh temporary folder for each test. It covers conversion
 * by extension or by an explicit format, resizing within a box, and saving to memory streams at a
 * JPEG quality. It also covers extension lookup, screenshots of the virtual screen and clipboard
 * images. Inputs are PNGs drawn on the fly, and outputs are reloaded from memory and checked by
 * format GUID and pixel size.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using Valsalor.Library.Tools;
using Xunit;

namespace Valsalor.Library.Tools.Tests
{
    public class ImagingTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own uniquely named
        /// folder.
        /// </summary>
        private readonly string directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// xUnit calls Dispose after each test, and the recursive delete removes every file written
        /// into the folder.
        /// </summary>
        public void Dispose() => Directory.Delete(this.directory, true);

        /// <summary>
        /// Writes a PNG of the given size, named after that size, with a filled background and an
        /// ellipse.
        /// </summary>
        private string Png(int width, int height)
        {
            string path = Path.Combine(this.directory, $"in{width}x{height}.png");
            using (var bitmap = new Bitmap(width, height))
            {
                using (Graphics graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.CornflowerBlue);
                    graphics.FillEllipse(Brushes.Orange, 0, 0, width / 2, height / 2);
                }
                bitmap.Save(path, ImageFormat.Png);
            }
            return path;
        }

        /// <summary>
        /// Reading the bytes into memory first leaves the file itself free, so outputs can be
        /// overwritten and Dispose can delete the folder.
        /// </summary>
        private static Image Load(string path) => Image.FromStream(new MemoryStream(File.ReadAllBytes(path)));

        [Fact]
        public void ConvertImageTakesTheFormatFromTheExtensionOrTheCaller()
        {
            string input = Png(40, 30);
            foreach (ImageFormat format in new[] { ImageFormat.Jpeg, ImageFormat.Bmp, ImageFormat.Gif, ImageFormat.Tiff })
            {
                // The extension is the format's name in lower case: jpeg, bmp, gif or tiff.
                string output = Path.Combine(this.directory, "out." + format.ToString().ToLower());
                Imaging.ConvertImage(input, output);
                Assert.Equal(format.Guid, Load(output).RawFormat.Guid);
            }
            // The extension img names no format, so the format is passed in explicitly.
            string explicitOutput = Path.Combine(this.directory, "out.img");
            Imaging.ConvertImage(input, explicitOutput, ImageFormat.Bmp);
            Assert.Equal(ImageFormat.Bmp.Guid, Load(explicitOutput).RawFormat.Guid);
        }

        [Fact]
        public void ResizeImageKeepsTheAspectRatio()
        {
            string output = Path.Combine(this.directory, "small.png");
            // 800x600 is fitted into 400x400 with its ratio kept. The smaller factor, 400/800 =
            // 0.5, gives 400x300.
            Imaging.ResizeImage(Png(800, 600), output, new Size(400, 400));
            Assert.Equal(new Size(400, 300), Load(output).Size);
        }

        [Fact]
        public void ResizeImageEnlargesOnlyWhenAllowed()
        {
            string input = Png(100, 50);
            string output = Path.Combine(this.directory, "out.png");
            // Without allowEnlarging, a 100x50 image stays 100x50 even though the box is larger.
            Imaging.ResizeImage(input, output, new Size(400, 400));
            Assert.Equal(new Size(100, 50), Load(output).Size);
            // With enlarging allowed, the limiting factor 400/100 = 4 gives 400x200.
            Imaging.ResizeImage(input, output, new Size(400, 400), allowEnlarging: true);
            Assert.Equal(new Size(400, 200), Load(output).Size);
            // Without keeping the ratio, both sides take the box size.
            Imaging.ResizeImage(input, output, new Size(400, 400), keepAspectRatio: false, allowEnlarging: true);
            Assert.Equal(new Size(400, 400), Load(output).Size);
            // The width shrinks to 50. The height would have to grow to 400, which is not allowed,
            // so it stays 50.
            Imaging.ResizeImage(input, output, new Size(50, 400), keepAspectRatio: false);
            Assert.Equal(new Size(50, 50), Load(output).Size);
#pragma warning disable CS0618
            Imaging.ScaleImage(Png(800, 600), output, new Size(200, 300));
#pragma warning restore CS0618
            Assert.Equal(new Size(200, 150), Load(output).Size);
        }

        [Fact]
        public void SaveImageToStreamRewindsAndUsesJpegQuality90ByDefault()
        {
            using (Image image = Load(Png(200, 150)))
            {
                // The returned stream is already rewound to 0, so it can be read at once.
                MemoryStream byDefault = Imaging.SaveImageToStream(image, ImageFormat.Jpeg);
                Assert.Equal(0, byDefault.Position);
                Assert.Equal(ImageFormat.Jpeg.Guid, Image.FromStream(byDefault).RawFormat.Guid);
                // The default quality is 90: an explicit 90 gives identical bytes, while quality
                // 10 gives a different length.
                Assert.Equal(Imaging.SaveImageToStream(image, ImageFormat.Jpeg, 90).ToArray(), byDefault.ToArray());
                Assert.NotEqual(Imaging.SaveImageToStream(image, ImageFormat.Jpeg, 10).Length, byDefault.Length);

                Assert.True(Imaging.TrySaveImageToStream(image, ImageFormat.Png, out MemoryStream png));
                Assert.Equal(ImageFormat.Png.Guid, Image.FromStream(png).RawFormat.Guid);
                // Saving a disposed image fails. TrySaveImageToStream then returns false and sets
                // the stream to null, and no exception reaches the test.
                image.Dispose();
                Assert.False(Imaging.TrySaveImageToStream(image, ImageFormat.Png, out png));
                Assert.Null(png);
            }
        }

        [Fact]
        public void ImageFormatComesFromPathOrExtension()
        {
            // The extension may come from a full path, with a leading dot, or bare.
            Assert.Equal(ImageFormat.Jpeg, Imaging.GetImageFormatFromExtension("/tmp/photos/a.jpg"));
            Assert.Equal(ImageFormat.Tiff, Imaging.GetImageFormatFromExtension(".tif"));
            Assert.Equal(ImageFormat.Gif, Imaging.GetImageFormatFromExtension("gif"));
            // Upper-case JPG does not match Jpeg and gets the Png fallback. A fallback given by
            // the caller replaces Png, as xyz shows.
            Assert.Equal(ImageFormat.Png, Imaging.GetImageFormatFromExtension("JPG"));
            Assert.Equal(ImageFormat.Bmp, Imaging.GetImageFormatFromExtension("xyz", ImageFormat.Bmp));
        }

        [Fact]
        public void ScreenshotCoversTheVirtualScreen()
        {
            // A name without an extension gets .png appended, and the path actually written is
            // returned.
            string path = Imaging.TakeScreenshotToFile(Path.Combine(this.directory, "screen"));
            Assert.Equal(Path.Combine(this.directory, "screen.png"), path);
            Image screenshot = Load(path);
            Assert.Equal(ImageFormat.Png.Guid, screenshot.RawFormat.Guid);
            // The screenshot spans SystemInformation.VirtualScreen, the combined bounds of all
            // monitors.
            Assert.Equal(SystemInformation.VirtualScreen.Size, screenshot.Size);
            string upperCase = Path.Combine(this.directory, "SHOT.PNG");
            // A name that already ends in .PNG is kept unchanged, whatever its case.
            Assert.Equal(upperCase, Imaging.TakeScreenshotToFile(upperCase));
        }

        [Fact]
        public void ClipboardWithoutImageIsRefused()
        {
            string path = Path.Combine(this.directory, "clip.png");
            Clipboard.Clear();
            // An empty clipboard and a clipboard holding only text each throw a plain Exception
            // with its own message. Assert.Throws matches the exact type.
            Assert.Equal("No data available in clipboard.", Assert.Throws<Exception>(() => Imaging.SaveClipboardImageToFile(path)).Message);
            Clipboard.SetText("not an image");
            Assert.Equal("No Bitmap data available in clipboard.", Assert.Throws<Exception>(() => Imaging.SaveClipboardImageToFile(path, 80, false)).Message);
        }
    }
}
