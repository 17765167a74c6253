using System.Windows;

namespace IxlaZo.Chat.Windows
{
    /// <summary>
    /// Small prompt for renaming a chat conversation.
    /// Confirming returns the edited title (trimmed) and nothing else; deciding
    /// what is persisted stays with the caller.
    /// </summary>
    public partial class RenameConversationWindow : Window
    {
        public RenameConversationWindow()
        {
            InitializeComponent();

            // Select the existing title up front — renaming usually means
            // correcting it, not retyping it.
            this.Loaded += (_, __) => { TitleBox.SelectAll(); TitleBox.Focus(); };
        }

        private void Rename_Click(object sender, RoutedEventArgs e)
        {
            // Blank or whitespace-only titles keep the dialog open instead of confirming, so the
            // user must type something or cancel.
            if (string.IsNullOrWhiteSpace(TitleBox.Text))
                return;

            // Setting DialogResult on a modal window closes it and makes ShowDialog return true.
            DialogResult = true;
        }

        /// <summary>
        /// Prompts for a new title for a conversation.
        /// Returns the edited title, or null when the user cancelled or typed an
        /// empty name — callers treat null as "leave it alone", so a dropped
        /// dialog can never blank an existing title out.
        /// </summary>
        public static string Prompt(string currentTitle)
        {
            var dialog = new RenameConversationWindow();

            // Strip outer quote marks from the current title before editing.
            dialog.TitleBox.Text = (currentTitle ?? string.Empty).Trim().Trim('"');

            // Cancel, the close button and Escape all give false or null here, which is treated as
            // not confirmed.
            var confirmed = dialog.ShowDialog() == true;
            var title = dialog.TitleBox.Text?.Trim();
            // Re-checked after trimming so a title that is only spaces still yields null.
            return confirmed && !string.IsNullOrEmpty(title) ? title : null;
        }
    }
}
