using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Maui.Core.Extensions;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls;

/// <summary>
/// Provides extension methods for animating <see cref="TimePicker"/>.
/// </summary>
[ExcludeFromCodeCoverage]
[global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Maui.SourceGenerators.Generators.TextColorToGenerator", "1.0.0.0")]
static class ColorAnimationExtensions_TimePicker
{
	/// <summary>
	/// Animates the <see cref="ITextStyle.TextColor"/> property.
	/// </summary>
	/// <param name="element">The target <see cref="TimePicker"/>.</param>
	/// <param name="color">The color to animate to.</param>
	/// <param name="rate">Inter-frame granularity in milliseconds, defaults to 16.</param>
	/// <param name="length">Animation length in milliseconds, defaults to 250.</param>
	/// <param name="easing">Easing function.</param>
	/// <param name="token">Cancellation token that can cancel animation.</param>
	/// <returns>Task with boolean indicating if animation was completed.</returns>
	public static Task<bool> TextColorTo(this TimePicker element, Color color, uint rate = 16u, uint length = 250u, Easing? easing = null, CancellationToken token = default)
	{
		ArgumentNullException.ThrowIfNull(element);
		ArgumentNullException.ThrowIfNull(color);
		if (element is not TimePicker)
		{
			throw new ArgumentException("Element must implement ITextStyle", nameof(element));
		}

		var _element = (TimePicker)element;
		// Start values come from the current TextColor, so null is replaced by Transparent before
		// they are read.
		if (_element.TextColor is null)
		{
			_element.TextColor = Colors.Transparent;
		}

		var taskCompletionSource = new TaskCompletionSource<bool>();

		try
		{
			var animation = new Animation();

			// The channels share the 0 to 1 span and reach the target together.
			animation.Add(0d, 1d, TextColorRedAnimation(element, color.Red));
			animation.Add(0d, 1d, TextColorGreenAnimation(element, color.Green));
			animation.Add(0d, 1d, TextColorBlueAnimation(element, color.Blue));
			animation.Add(0d, 1d, TextColorAlphaAnimation(element, color.Alpha));

			// Named after the method, so a new call on the same picker takes over; the finished
			// callback always reports true.
			animation.Commit(element, nameof(TextColorTo), rate, length, easing, (_, _) => taskCompletionSource.SetResult(true));
		}
		catch (ArgumentException exception)
		{
			Trace.WriteLine($"{exception.GetType().Name} thrown in {typeof(ColorAnimationExtensions_TimePicker).FullName}: {exception.Message}");

			// A failure to build the animation returns false instead of throwing.
			taskCompletionSource.SetResult(false);
		}

		// Cancelling ends the wait only; the color keeps animating.
		return taskCompletionSource.Task.WaitAsync(token);
	}

	internal static Animation TextColorRedAnimation(TimePicker element, float targetRed)
	{
		// The start red is fixed when the animation is built; each frame replaces only the red
		// channel.
		return new Animation((v) => element.TextColor = ColorConversionExtensions.WithRed(element.TextColor, v), element.TextColor.Red, targetRed);
	}

	internal static Animation TextColorGreenAnimation(TimePicker element, float targetGreen)
	{
		return new Animation((v) => element.TextColor = ColorConversionExtensions.WithGreen(element.TextColor, v), element.TextColor.Green, targetGreen);
	}

	internal static Animation TextColorBlueAnimation(TimePicker element, float targetBlue)
	{
		return new Animation((v) => element.TextColor = ColorConversionExtensions.WithBlue(element.TextColor, v), element.TextColor.Blue, targetBlue);
	}

	internal static Animation TextColorAlphaAnimation(TimePicker element, float targetAlpha)
	{
		// Alpha fades too, so text that began Transparent becomes visible as the fade runs.
		return new Animation((v) => element.TextColor = element.TextColor.WithAlpha((float)v), element.TextColor.Alpha, targetAlpha);
	}
}
