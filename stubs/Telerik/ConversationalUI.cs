// Stand-in for Telerik's conversational UI building blocks (authors, messages, suggested actions,
// toolbar commands, the message converter contract) that the chat code builds its own messages on.
using System;
using System.Windows.Media;

namespace Telerik.Windows.Controls.ConversationalUI
{
    public class Author
    {
        public Author(string name) => Name = name;

        public string Name { get; }

        public ImageSource Avatar { get; set; }
    }

    public abstract class MessageBase
    {
        protected MessageBase(Author author, DateTime creationDate)
        {
            Author = author;
            CreationDate = creationDate;
        }

        public Author Author { get; }

        public DateTime CreationDate { get; }
    }

    public class TextMessage : MessageBase
    {
        public TextMessage(Author author, string text, DateTime creationDate) : base(author, creationDate) => Text = text;

        public string Text { get; set; }
    }

    public class ImageMessage : MessageBase
    {
        public ImageMessage(Author author, ImageSource source, DateTime creationDate) : base(author, creationDate) => Source = source;

        public ImageSource Source { get; set; }
    }

    public class SuggestedAction
    {
        public SuggestedAction(string text, ImageSource image)
        {
            Text = text;
            Image = image;
        }

        public string Text { get; }

        public ImageSource Image { get; }
    }

    public class ToolBarCommand
    {
        public string Text { get; set; }
    }

    /// <summary>Turns the chat's data items into messages and back.</summary>
    public interface IMessageConverter
    {
        MessageBase ConvertItem(object item);

        object ConvertMessage(MessageBase message);
    }
}
