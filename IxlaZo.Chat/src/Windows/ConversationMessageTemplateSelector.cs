/*
 * Picks the WPF data template for each chat message by testing the item's runtime type in a fixed
 * order. The first matching test wins, and anything unmatched falls back to the text template.
 */
using System.Windows.Controls;
using IxlaZo.Chat.Models.Messages;
using Telerik.Windows.Controls.ConversationalUI;

namespace IxlaZo.Chat.Windows
{
    public class ConversationMessageTemplateSelector : DataTemplateSelector
    {
        public System.Windows.DataTemplate MarkdownMessageTemplate { get; set; }
        public System.Windows.DataTemplate TextMessageTemplate { get; set; }
        public System.Windows.DataTemplate UserTextMessageTemplate { get; set; }
        public System.Windows.DataTemplate ImageCommentMessageTemplate { get; set; }
        public System.Windows.DataTemplate ImageOnlyTemplate { get; set; }

        public override System.Windows.DataTemplate SelectTemplate(object item, System.Windows.DependencyObject container)
        {
            if (item is MarkdownMessage) return MarkdownMessageTemplate;
            // Tested before TextMessage so that a user message that is also a TextMessage gets the
            // user template rather than the plain text one.
            if (item is UserTextMessage) return UserTextMessageTemplate;
            if (item is TextMessage) return TextMessageTemplate;
            if (item is ImageOnlyMessage) return ImageOnlyTemplate;
            if (item is ViewpointMessage) return TextMessageTemplate;

            if (item is ImageCommentMessage) return ImageCommentMessageTemplate;

            // Null items and any other type also land here.
            return TextMessageTemplate;
        }
    }
}
