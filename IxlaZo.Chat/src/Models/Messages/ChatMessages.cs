using System;
using System.Collections.Generic;
using System.Windows.Media;
using Telerik.Windows.Controls.ConversationalUI;

namespace IxlaZo.Chat.Models.Messages
{
    /// <summary>An answer whose text is markdown; AdditionalMessage is the stored message's structured part (JSON).</summary>
    public class MarkdownMessage : TextMessage
    {
        public MarkdownMessage(Author author, string text, string additionalMessage, DateTime creationDate) : base(author, text, creationDate)
            => AdditionalMessage = additionalMessage;

        public string AdditionalMessage { get; set; }
    }

    /// <summary>Plain text the user sent.</summary>
    public class UserTextMessage : TextMessage
    {
        public UserTextMessage(Author author, string text, string additionalMessage, DateTime creationDate) : base(author, text, creationDate)
            => AdditionalMessage = additionalMessage;

        public string AdditionalMessage { get; set; }
    }

    /// <summary>An image by URL; Source stays null until it is downloaded (ChatMessageConverter).</summary>
    public class ImageOnlyMessage : ImageMessage
    {
        public ImageOnlyMessage(Author author, string text, string additionalMessage, string imagePath, DateTime timestamp, Dictionary<string, string> additionalDetails)
            : this(author, (ImageSource)null, additionalMessage, imagePath, timestamp, additionalDetails) => Text = text;

        public ImageOnlyMessage(Author author, ImageSource source, string additionalMessage, string url, DateTime creationDate, Dictionary<string, string> additionalDetails)
            : base(author, source, creationDate)
        {
            AdditionalMessage = additionalMessage;
            URL = url;
            AdditionalDetails = additionalDetails;
        }

        public string Text { get; set; }
        public string URL { get; set; }
        public string AdditionalMessage { get; set; }
        /// <summary>E.g. "ClashGuid": the clash the image shows.</summary>
        public Dictionary<string, string> AdditionalDetails { get; set; }
    }

    /// <summary>An image with the assistant's comment on it (or the user's text when there is no comment).</summary>
    public class ImageCommentMessage : ImageMessage
    {
        public ImageCommentMessage(Author author, string userMessage, string imagePath, string aiComment, string additionalMessage, DateTime timestamp, Dictionary<string, string> additionalDetails)
            : this(author, (ImageSource)null, imagePath, aiComment ?? userMessage, additionalMessage, timestamp, additionalDetails) { }

        public ImageCommentMessage(Author author, ImageSource source, string url, string text, string additionalMessage, DateTime creationDate, Dictionary<string, string> additionalDetails)
            : base(author, source, creationDate)
        {
            URL = url;
            Text = text;
            AdditionalMessage = additionalMessage;
            AdditionalDetails = additionalDetails;
        }

        public string Text { get; set; }
        public string URL { get; set; }
        public string AdditionalMessage { get; set; }
        public Dictionary<string, string> AdditionalDetails { get; set; }
    }

    /// <summary>A saved viewpoint named in the conversation; shown as text.</summary>
    public class ViewpointMessage : TextMessage
    {
        public ViewpointMessage(Author author, string text, DateTime creationDate) : base(author, text, creationDate) { }
    }
}
