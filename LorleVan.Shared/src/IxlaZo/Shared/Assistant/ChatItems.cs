using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace IxlaZo.Shared.Assistant
{
    /// <summary>
    /// Base of the conversation's items: each property keeps its value in one table and tells the
    /// view when it changes, so the host can patch an item in place after it is shown.
    /// </summary>
    public abstract class ObservableItem : INotifyPropertyChanged
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public event PropertyChangedEventHandler PropertyChanged;

        protected T Get<T>([CallerMemberName] string name = null)
            => _values.TryGetValue(name, out var value) && value is T typed ? typed : default(T);

        protected void Set(object value, [CallerMemberName] string name = null)
        {
            if (_values.TryGetValue(name, out var old) && Equals(old, value)) return;
            _values[name] = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>Copies the other item's values, except the named ones (state the view keeps locally).</summary>
        protected void CopyFrom(ObservableItem other, ICollection<string> except)
        {
            foreach (var pair in other._values)
                if (!except.Contains(pair.Key)) Set(pair.Value, pair.Key);
        }
    }

    /// <summary>The greeting shown on an empty conversation; a starter prompt is sent as a turn when picked.</summary>
    public class WelcomeChatItem : ObservableItem
    {
        public string Title { get => Get<string>(); set => Set(value); }
        public string Body { get => Get<string>(); set => Set(value); }
        public ObservableCollection<string> StarterPrompts { get; } = new ObservableCollection<string>();
    }

    /// <summary>A message the user sent, with the images it carried.</summary>
    public class UserChatItem : ObservableItem
    {
        public string Text { get => Get<string>(); set => Set(value); }
        public string ImageUrl { get => Get<string>(); set => Set(value); }
        public List<ChatImageRef> Images { get => Get<List<ChatImageRef>>(); set => Set(value); }
    }

    /// <summary>An assistant answer (markdown); an error answer when the turn failed.</summary>
    public class AssistantChatItem : ObservableItem
    {
        public string Markdown { get => Get<string>(); set => Set(value); }
        public bool IsError { get => Get<bool>(); set => Set(value); }
        /// <summary>Chips the answer offers: a reply to send, or a clash set to focus on.</summary>
        public List<ChoiceOption> Choices { get => Get<List<ChoiceOption>>(); set => Set(value); }
        /// <summary>Web page of the clash matrix the turn created or changed, if any.</summary>
        public string MatrixUrl { get => Get<string>(); set => Set(value); }
    }

    /// <summary>A chip: Value is sent as the next turn; a non-null ScopeClashSetId focuses the chat on that set ("" = all sets).</summary>
    public class ChoiceOption
    {
        [JsonProperty("label")] public string Label { get; set; }
        [JsonProperty("value")] public string Value { get; set; }
        [JsonProperty("scopeClashSetId")] public string ScopeClashSetId { get; set; }
    }

    /// <summary>An image sent with a turn (uploaded first; the server reads it by URL).</summary>
    public class ChatImageRef
    {
        [JsonProperty("url")] public string Url { get; set; }
        [JsonProperty("caption", NullValueHandling = NullValueHandling.Ignore)] public string Caption { get; set; }
    }

    /// <summary>A clash-matrix analysis the assistant started; the host polls it and patches Status/Detail.</summary>
    public class AnalysisProgressItem : ObservableItem
    {
        public string ClashSetId { get => Get<string>(); set => Set(value); }
        /// <summary>"Running", then "Completed", "Failed", "Canceled" or "Unknown".</summary>
        public string Status { get => Get<string>(); set => Set(value); }
        public string Detail { get => Get<string>(); set => Set(value); }
    }

    /// <summary>The minutes of an ended coordination session; the host polls until they are written.</summary>
    public class SessionMinutesItem : ObservableItem
    {
        public string ClashSetId { get => Get<string>(); set => Set(value); }
        public string SessionId { get => Get<string>(); set => Set(value); }
        /// <summary>Shown again from a stored conversation rather than by a session ending now.</summary>
        public bool FromHistory { get => Get<bool>(); set => Set(value); }
        /// <summary>"Pending", then "Completed", "Failed" or "Unknown".</summary>
        public string Status { get => Get<string>(); set => Set(value); }
        public string WebUrl { get => Get<string>(); set => Set(value); }
        public string StatsLine { get => Get<string>(); set => Set(value); }
        public string MinutesMarkdown { get => Get<string>(); set => Set(value); }
    }

    /// <summary>The in-chat clash-set picker: rows load after the card is shown.</summary>
    public class ClashSetPickerItem : ObservableItem
    {
        public string Prompt { get => Get<string>(); set => Set(value); }
        public bool IsLoading { get => Get<bool>(); set => Set(value); }
        /// <summary>Why there are no rows (signed out, none published, load failed); null while rows show.</summary>
        public string EmptyText { get => Get<string>(); set => Set(value); }
        public List<ClashSetPickerRow> Rows { get => Get<List<ClashSetPickerRow>>() ?? new List<ClashSetPickerRow>(); private set => Set(value); }

        public void SetRows(List<ClashSetPickerRow> rows)
        {
            Rows = rows ?? new List<ClashSetPickerRow>();
            IsLoading = false;
        }
    }
}
