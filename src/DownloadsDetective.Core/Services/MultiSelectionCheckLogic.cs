namespace DownloadsDetective.Services;

/// <summary>
/// Toggles checkboxes for a click, applying one new state to the whole selection when the clicked
/// item is part of it, otherwise only to the clicked item.
/// </summary>
public static class MultiSelectionCheckLogic
{
    public static bool Toggle<T>(
        IEnumerable<T> selectedItems,
        T clickedItem,
        Func<T, bool> getChecked,
        Action<T, bool> setChecked)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(selectedItems);
        ArgumentNullException.ThrowIfNull(clickedItem);
        ArgumentNullException.ThrowIfNull(getChecked);
        ArgumentNullException.ThrowIfNull(setChecked);

        // Duplicates, judged by the default equality comparer, are removed so no item is set
        // twice.
        var selected = selectedItems.Distinct().ToList();
        var targets = selected.Contains(clickedItem) ? selected : [clickedItem];

        // One action updates the whole selection.
        var desiredState = !getChecked(clickedItem);
        foreach (var item in targets)
            setChecked(item, desiredState);
        return desiredState;
    }
}
