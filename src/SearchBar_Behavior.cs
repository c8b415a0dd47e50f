/*
 * Flashes a SearchBar's text green and then red on each text change, using the TextColorTo
 * animation. Also supplies a XAML markup extension that turns its Text into one char. The attach
 * and detach overrides pair the event subscription with the behavior's lifetime.
 */
using System;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace WelvaNia;

public class SearchBar_Behavior : Behavior<SearchBar>
{
    protected override void OnAttachedTo(SearchBar searchBar)
    {
        base.OnAttachedTo(searchBar);
        searchBar.TextChanged += OnSearchBarTextChanged;
    }

    protected override void OnDetachingFrom(SearchBar searchBar)
    {
        base.OnDetachingFrom(searchBar);
        // Unsubscribing keeps the handler from firing for a SearchBar the behavior has left.
        searchBar.TextChanged -= OnSearchBarTextChanged;
    }

    /// <summary>
    ///     TextChangedEventHandler
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private async void OnSearchBarTextChanged(object? sender, TextChangedEventArgs e)
    {
        // The red animation starts only after the green one's task completes, so the text ends
        // red.
        await ((SearchBar)sender!).TextColorTo(Colors.Green);
        await ((SearchBar)sender!).TextColorTo(Colors.Red);
    }
}

[ContentProperty("Text")]
public partial class CharacterConverterSearch : IMarkupExtension<char>
{
    public string? Text { get; set; }

    /// <summary>
    ///     Method to convert text to char
    /// </summary>
    /// <param name="serviceProvider">IServiceProvider</param>
    /// <returns>char</returns>
    public char ProvideValue(IServiceProvider serviceProvider)
    {
        // char.Parse throws unless Text is exactly one character, for example "ab" or an empty
        // string.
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
