using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using IxlaZo.Shared;
using NLog;

namespace IxlaZo.Chat.Services
{
    /// <summary>Turns the edited capture into PNG bytes and uploads images for the chat.</summary>
    public class ImageService : IImageService
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>Encodes the bitmap as PNG; false (and no bytes) when there is nothing to encode or encoding fails.</summary>
        public bool TryExportImage(WriteableBitmap bitmap, string fileName, out byte[] png)
        {
            png = null;
            if (bitmap == null) return false;
            try
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (var stream = new MemoryStream())
                {
                    encoder.Save(stream);
                    png = stream.ToArray();
                }
                return png.Length > 0;
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Could not export {FileName} as PNG", fileName);
                png = null;
                return false;
            }
        }

        public Task<string> UploadImageAsync(byte[] png, string fileName)
        {
            // A signed-out pane has no client; that counts as a failed upload (null).
            var client = Global.ApiClient;
            return client == null ? Task.FromResult<string>(null) : client.UploadImageAsync(png, fileName, "image/png");
        }
    }
}
