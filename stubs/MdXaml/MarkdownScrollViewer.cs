// Stand-in for MdXaml's markdown viewer: shows the markdown source as wrapped plain text.
using System.Windows;
using System.Windows.Controls;

namespace MdXaml
{
    public class MarkdownScrollViewer : ScrollViewer
    {
        public static readonly DependencyProperty MarkdownProperty = DependencyProperty.Register(
            nameof(Markdown), typeof(string), typeof(MarkdownScrollViewer), new PropertyMetadata(null,
                (d, e) => ((MarkdownScrollViewer)d).Content = new TextBlock { Text = (string)e.NewValue, TextWrapping = TextWrapping.Wrap }));

        public MarkdownScrollViewer() => VerticalScrollBarVisibility = ScrollBarVisibility.Auto;

        public string Markdown
        {
            get => (string)GetValue(MarkdownProperty);
            set => SetValue(MarkdownProperty, value);
        }
    }
}
