/*
 * Keeps a master list of prompt suggestions and exposes a filtered copy as Suggestions for
 * binding. The constructor starts InitializeSuggestions, which takes suggestions from
 * Global.ApiClient. It falls back to a fixed list when the client is null, returns a null or empty
 * list, or throws. FilterSuggestions rebuilds the filtered list from the master list, and each
 * replacement raises PropertyChanged for Suggestions. Until loading finishes, both lists are null
 * and filtering returns early.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using NLog;
using System.Windows;
using IxlaZo.Shared;


namespace IxlaZo.Chat.ViewModel
{
    /// <summary>
    /// A class that represents the view model for the AI prompt.
    /// </summary>
    public class AIPromptViewModel: INotifyPropertyChanged
    {
        #region Fields
        private List<string> _suggestions;
        private List<string> _filteredSuggestions;
        private readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public AIPromptViewModel()
        {
            // The returned task is not awaited, so the constructor finishes before loading does.
            // Suggestions stays null until a later PropertyChanged. Exceptions are caught inside
            // the method, not here.
            InitializeSuggestions();
        }
        #endregion

        #region Methods

        /// <summary>
        /// Initializes the AI prompt suggestions collection.
        /// </summary>
        public async Task InitializeSuggestions()
        {
            try
            {
                // With no ApiClient, the fallback prompts are loaded instead.
                if (Global.ApiClient != null)
                {
                    var backendSuggestions = await Global.ApiClient.GetChatPromptSuggestionsAsync();
                    // An empty list is handled like null, so the user always gets the fallback
                    // prompts rather than an empty list.
                    if (backendSuggestions != null && backendSuggestions.Count > 0)
                    {
                        _suggestions = backendSuggestions;
                        // Copying keeps the filtered list a separate object, so replacing it
                        // during filtering leaves the master list intact.
                        _filteredSuggestions = new List<string>(_suggestions);
                        OnPropertyChanged(nameof(Suggestions));
                        return;
                    }
                    Logger.Warn("No suggestions received from API, using fallback suggestions");
                    InitializeFallbackSuggestions();
                }
                else
                {
                    InitializeFallbackSuggestions();
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Error fetching suggestions from API");
                InitializeFallbackSuggestions();
            }
        }

        private void InitializeFallbackSuggestions()
        {
            _suggestions = new List<string>
            {
                "How do I prioritize these clashes based on severity?",
                "Which clashes are most critical to resolve first?",
                "Are there recurring clash patterns in this model?",
                "Which discipline is responsible for the most clashes?",
                "Can you group clashes by location/level for review?"
            };
            _filteredSuggestions = new List<string>(_suggestions);
            OnPropertyChanged(nameof(Suggestions));
        }

        /// <summary>
        /// Gets or sets the currently filtered AI prompt suggestions.
        /// </summary>
        public List<string> Suggestions
        {
            get => _filteredSuggestions;
            set
            {
                // Only the filtered list is replaced; FilterSuggestions still filters from the
                // unchanged master list.
                _filteredSuggestions = value;
                OnPropertyChanged(nameof(Suggestions));
            }
        }

        // Method: FilterSuggestions
        // Filters the AI prompt suggestions based on the provided search text.
        // Parameters: searchText
        public void FilterSuggestions(string searchText)
        {
            // Nothing to filter until initialisation has finished.
            if (_suggestions == null)
            {
                return;
            }

            // Null or whitespace restores a fresh copy of the full list. Otherwise matching
            // ignores case: "LEVEL" matches only the last fallback prompt, while "clash" matches
            // all five.
            if (string.IsNullOrWhiteSpace(searchText))
            {
                Suggestions = new List<string>(_suggestions);
            }
            else
            {
                // Case-insensitive match against the master list.
                Suggestions = _suggestions.FindAll(suggestion =>
                    suggestion.ToLower().Contains(searchText.ToLower()));
            }
        }
        #endregion

        #region Property Changed

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // With no subscribers this does nothing.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
