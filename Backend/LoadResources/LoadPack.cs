using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace LoadResources
{
    /// <summary>
    /// Texts shown to users. No catalogue ships, so a text is its own translation.
    /// </summary>
    public static class LoadPack
    {
        public static string Translate(string text)
        {
            return text;
        }

        /// <summary>
        /// Formats the translated text; without arguments the text is kept as is, so braces in it
        /// stay.
        /// </summary>
        public static string StringFormat(string format, params object[] args)
        {
            if (args == null || args.Length == 0)
                return Translate(format);
            return string.Format(Translate(format), args);
        }
    
        /// <summary>
        /// The version of the program.
        /// </summary>
        public static Version ProductVersion => typeof(LoadPack).Assembly.GetName().Version;

        /// <summary>
        /// A duration as people read it, in its largest whole unit: "10 minutes", "1 jour".
        /// </summary>
        public static string FormatDuration(TimeSpan duration)
        {
            if (duration.TotalDays >= 1 && duration.TotalDays == Math.Floor(duration.TotalDays))
                return StringFormat(duration.TotalDays > 1 ? "{0} jours" : "{0} jour", (int)duration.TotalDays);
            if (duration.TotalHours >= 1 && duration.TotalHours == Math.Floor(duration.TotalHours))
                return StringFormat(duration.TotalHours > 1 ? "{0} heures" : "{0} heure", (int)duration.TotalHours);
            return StringFormat((int)duration.TotalMinutes > 1 ? "{0} minutes" : "{0} minute", (int)duration.TotalMinutes);
        }

        /// <summary>
        /// The image scaled down, keeping its ratio, so that its largest side is at most maxSize;
        /// a smaller image is kept as is.
        /// </summary>
        public static Image RetailImg(Image image, int maxSize)
        {
            int largest = Math.Max(image.Width, image.Height);
            if (maxSize <= 0 || largest <= maxSize)
                return new Bitmap(image);
            var resized = new Bitmap(Math.Max(1, image.Width * maxSize / largest), Math.Max(1, image.Height * maxSize / largest));
            using (var graphics = Graphics.FromImage(resized))
            {
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.DrawImage(image, 0, 0, resized.Width, resized.Height);
            }
            return resized;
        }

        /// <summary>
        /// The image encoded by the codec its nature calls for: PNG when it may hold transparency,
        /// else JPEG of high quality.
        /// </summary>
        public static byte[] HiResSaveImg(Image image)
        {
            using (var output = new MemoryStream())
            {
                if (Image.IsAlphaPixelFormat(image.PixelFormat))
                    image.Save(output, ImageFormat.Png);
                else
                {
                    var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    var quality = new EncoderParameters(1);
                    quality.Param[0] = new EncoderParameter(Encoder.Quality, 92L);
                    image.Save(output, jpeg, quality);
                }
                return output.ToArray();
            }
        }
    }
}
