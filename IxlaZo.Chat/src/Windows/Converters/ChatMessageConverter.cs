/*
 * Produces fresh copies of chat message objects for the Telerik conversational UI, in both
 * directions of its IMessageConverter contract. Both public methods call one generic switch that
 * rebuilds each supported message type from its own properties. An image message that has only a
 * URL gets its picture downloaded to a temp file and loaded into a bitmap before the copy is made,
 * and that bitmap is also stored on the incoming message.
 */
#region

using System;
using System.IO;
using System.Net;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Telerik.Windows.Controls.ConversationalUI;
using IxlaZo.Chat.Models.Messages;

#endregion

namespace IxlaZo.Chat.Windows.Converters;

public class ChatMessageConverter : IMessageConverter
{
    /// <summary>
    /// T is inferred as object here, so the rebuilt message is cast to MessageBase afterwards, and
    /// a result that is not a MessageBase comes back as null.
    /// </summary>
    public MessageBase ConvertItem(object item)
    {
        return ConvertMessageInternal(item) as MessageBase;
    }

    /// <summary>
    /// T is inferred as MessageBase here, and the copy is returned as a plain object.
    /// </summary>
    public object ConvertMessage(MessageBase message)
    {
        return ConvertMessageInternal(message);
    }

    private T ConvertMessageInternal<T>(T message) where T : class
    {
        // Cases are tested top to bottom and the first matching type pattern wins, so a more
        // specific type must stay above any type it could also match.
        switch (message)
        {
            case MarkdownMessage md:
                return new MarkdownMessage(md.Author, md.Text, md.AdditionalMessage, md.CreationDate) as T;

            case UserTextMessage userTextMessage:
                return new UserTextMessage(userTextMessage.Author, userTextMessage.Text,
                    userTextMessage.AdditionalMessage, userTextMessage.CreationDate) as T;

            case TextMessage textMessage:
                return new TextMessage(textMessage.Author, textMessage.Text, textMessage.CreationDate) as T;

            // The download runs only when there is no bitmap yet and a URL is present; because
            // Source is written back onto the incoming message, converting the same message again
            // reuses that bitmap.
            case ImageOnlyMessage imageOnlyMessage:
                if (imageOnlyMessage.Source == null && !string.IsNullOrEmpty(imageOnlyMessage.URL))
                    imageOnlyMessage.Source = DownloadAndConvertImage(imageOnlyMessage.URL);

                return new ImageOnlyMessage(
                    imageOnlyMessage.Author,
                    imageOnlyMessage.Source,
                    imageOnlyMessage.AdditionalMessage,
                    imageOnlyMessage.URL,
                    imageOnlyMessage.CreationDate,
                    imageOnlyMessage.AdditionalDetails) as T;

            case ImageCommentMessage imageCommentMessage:
                if (imageCommentMessage.Source == null && !string.IsNullOrEmpty(imageCommentMessage.URL))
                    imageCommentMessage.Source = DownloadAndConvertImage(imageCommentMessage.URL);

                // An image comment whose text is null or empty is turned into an ImageOnlyMessage
                // instead of being copied as a comment.
                if (string.IsNullOrEmpty(imageCommentMessage.Text))
                    return new ImageOnlyMessage(
                        imageCommentMessage.Author,
                        imageCommentMessage.Source,
                        imageCommentMessage.AdditionalMessage,
                        imageCommentMessage.URL,
                        imageCommentMessage.CreationDate,
                        imageCommentMessage.AdditionalDetails) as T;

                return new ImageCommentMessage(
                    imageCommentMessage.Author,
                    imageCommentMessage.Source,
                    imageCommentMessage.URL,
                    imageCommentMessage.Text,
                    imageCommentMessage.AdditionalMessage,
                    imageCommentMessage.CreationDate,
                    null) as T;

            case ImageMessage imageMessage:
                return new ImageMessage(imageMessage.Author, imageMessage.Source,
                    imageMessage.CreationDate) as T;

            // Any other type lands here, and so does null input, since a null value matches no
            // type pattern.
            default:
                throw new NotSupportedException("Unsupported message type");
        }
    }

    /// <summary>
    /// Runs synchronously on the calling thread: the whole image is downloaded into memory, written
    /// to a temp file, then decoded from that file, and download or write errors reach the caller
    /// as exceptions.
    /// </summary>
    private ImageSource DownloadAndConvertImage(string url)
    {
        using var client = new WebClient();
        byte[] imageData = client.DownloadData(url);

        // 1. Extract the file extension from the URL (critical to avoid WPF failures)
        var uri = new Uri(url);
        // Only the path part of the URL is read, so a query string never ends up in the extension:
        // a path ending in photo.jpg gives .jpg.
        var extension = Path.GetExtension(uri.AbsolutePath);
        if (string.IsNullOrEmpty(extension))
            extension = ".png"; // fallback

        // 2. Create a unique, safe local file path
        string tempFilePath = Path.Combine(
            Path.GetTempPath(),
            $"{Guid.NewGuid()}{extension}"
        );

        // 3. Write image to disk
        File.WriteAllBytes(tempFilePath, imageData);

        // 4. Create BitmapImage with OnLoad cache to prevent file lock
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.UriSource = new Uri(tempFilePath, UriKind.Absolute);
        bitmap.CacheOption = BitmapCacheOption.OnLoad; // Crucial: loads fully then releases file
        bitmap.EndInit();

        return bitmap;
    }
}
