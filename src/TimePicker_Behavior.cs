using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace WelvaNia;

public class TimePickerEventArgs : EventArgs
{
    public TimePicker? TheTimePicker { get; set; }

    public TimeSpan PickerTime { get; set; }
}

public class TimePicker_Behavior : Behavior<TimePicker>
{
    /// <summary>
    ///     OnAttachedTo override
    /// </summary>
    /// <param name="timePicker"></param>
    protected override void OnAttachedTo(TimePicker timePicker)
    {
        base.OnAttachedTo(timePicker);
        // PropertyChanged fires for every property of the picker, so the handler has to filter for
        // Time itself.
        timePicker.PropertyChanged += TimePicker_PropertyChanged;
    }

    /// <summary>
    ///     OnDetachingFrom override
    /// </summary>
    /// <param name="timePicker"></param>
    protected override void OnDetachingFrom(TimePicker timePicker)
    {
        base.OnDetachingFrom(timePicker);
        timePicker.PropertyChanged -= TimePicker_PropertyChanged;
    }

    /// <summary>
    ///     PropertyChanged event handler on TimePicker.Time
    /// </summary>
    /// <param name="sender">TimePicker</param>
    /// <param name="e"></param>
    private async void TimePicker_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a change of Time flashes; without this check, the color changes made by the
        // animation itself would raise PropertyChanged again and restart the flash.
        if (e.PropertyName != TimePicker.TimeProperty.PropertyName)
            return;

        // Green first, then red, each awaited in turn; the picker text ends red after roughly 500
        // ms at default length.
        await ((TimePicker)sender!).TextColorTo(Colors.Green);
        await ((TimePicker)sender!).TextColorTo(Colors.Red);
    }
}

[ContentProperty("Text")]
public partial class CharacterConverterTimePicker : IMarkupExtension<char>
{
    public string? Text { get; set; }

    /// <summary>
    ///     Method to convert text to char
    /// </summary>
    /// <param name="serviceProvider">IServiceProvider</param>
    /// <returns>char</returns>
    public char ProvideValue(IServiceProvider serviceProvider)
    {
        // Throws unless Text is a single character, so an empty or multi-character value breaks
        // markup loading.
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
