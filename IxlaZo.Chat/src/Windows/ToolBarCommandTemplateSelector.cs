/*
 * Chooses the data template for each chat toolbar command by comparing its text with three fixed
 * captions. Matching is exact and case-sensitive, and non-commands or unmatched text fall back to
 * the base selector.
 */
#region

using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls.ConversationalUI;

#endregion

namespace IxlaZo.Chat.Windows;

/// <summary>
///     Picks the data template for a chat toolbar command by its text.
/// </summary>
public class ToolBarCommandTemplateSelector : DataTemplateSelector
{
    public DataTemplate AddClashsetToChat { get; set; }

    public DataTemplate ScreenShotTemplate { get; set; }

    public DataTemplate QuickScreenShotTemplate { get; set; }

    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
        var toolBarCommand = item as ToolBarCommand;

        if (toolBarCommand == null) return base.SelectTemplate(item, container);

        // Each template property is set from outside; if one is left unset, a matching command
        // gets a null template.
        if (toolBarCommand.Text == "Add Clashset to Chat") return AddClashsetToChat;

        if (toolBarCommand.Text == "Take Screenshot") return ScreenShotTemplate;

        if (toolBarCommand.Text == "Add Screenshot to chat") return QuickScreenShotTemplate;

        return base.SelectTemplate(item, container);
    }
}
