using System.Threading.Tasks;

namespace IxlaZo.Chat.Services
{
    public interface IImageService
    {
        /// <summary>Uploads a PNG; the image's URL, or null when the upload failed.</summary>
        Task<string> UploadImageAsync(byte[] png, string fileName);
    }
}
