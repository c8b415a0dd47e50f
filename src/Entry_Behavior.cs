using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace WelvaNia;

public class EntryEventArgs : EventArgs
{
    public Entry? TheEntry { get; set; }

    public string? EntryText { get; set; }
}

public class Entry_Behavior : Behavior<Entry>
{
    protected override void OnAttachedTo(Entry entry)
    {
        base.OnAttachedTo(entry);
        // Every text change starts a new flash; detaching must remove this same handler or the
        // entry keeps animating after the behavior is gone.
        entry.TextChanged += Entry_TextChanged;
    }

    protected override void OnDetachingFrom(Entry entry)
    {
        base.OnDetachingFrom(entry);
        entry.TextChanged -= Entry_TextChanged;
    }

    /// <summary>
    ///     TextChangedEventHandler
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private async void Entry_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // Green then red run one after the other, each 250 ms by default, so the text ends red,
        // not in its earlier color.
        await ((Entry)sender!).TextColorTo(Colors.Green);
        await ((Entry)sender!).TextColorTo(Colors.Red);
    }
}

[ContentProperty("Text")]
public partial class CharacterConverter : IMarkupExtension<char>
{
    public string? Text { get; set; }

    /// <summary>
    ///     Method to convert text to char
    /// </summary>
    /// <param name="serviceProvider">IServiceProvider</param>
    /// <returns>char</returns>
    public char ProvideValue(IServiceProvider serviceProvider)
    {
        // char.Parse throws unless Text is exactly one character, so empty, null or longer text
        // fails when the markup is loaded.
        return char.Parse(Text!);
    }

    /// <summary>
    ///     Method to retrieve Object
    /// </summary>
    /// <param name="serviceProvider">IServiceProvider</param>
    /// <returns>object</returns>
    object? IMarkupExtension.ProvideValue(IServiceProvider serviceProvider)
    {
        return ProvideValue(serviceProvider);
    }
}
