/*
 * A contract that raises property-change notifications and exposes a session id, two observable
 * collections of conversation summaries, an awaitable load method, and a capture that returns an
 * image together with its file name.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using IxlaZo.Shared.Models;

namespace IxlaZo.Chat.Services
{
    /// <summary>The chat pane's session: the conversation history and the active view's capture.</summary>
    public interface ISessionContext : INotifyPropertyChanged
    {
        string CurrentSessionId { get; }
        ObservableCollection<AIConversationSummary> HistoricalChats { get; }
        ObservableCollection<AIConversationSummary> SelectedHistoricalChats { get; }
        Task LoadHistoricalChats();
        (BitmapImage image, string fileName) CaptureActiveViewImage();
    }
}
