using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Maui.Core.Extensions;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls;

/// <summary>
/// Provides extension methods for animating <see cref="Entry"/>.
/// </summary>
[ExcludeFromCodeCoverage]
[EditorBrowsable(EditorBrowsableState.Never)]
[global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Maui.SourceGenerators.Generators.TextColorToGenerator", "1.0.0.0")]
static class ColorAnimationExtensions_Entry
{
	/// <summary>
	/// Animates the <see cref="ITextStyle.TextColor"/> property.
	/// </summary>
	/// <param name="element">The target <see cref="Entry"/>.</param>
	/// <param name="color">The color to animate to.</param>
	/// <param name="rate">Inter-frame granularity in milliseconds, defaults to 16.</param>
	/// <param name="length">Animation length in milliseconds, defaults to 250.</param>
	/// <param name="easing">Easing function.</param>
	/// <param name="token">Cancellation token that can cancel animation.</param>
	/// <returns>Task with boolean indicating if animation was completed.</returns>
	public static Task<bool> TextColorTo(this Entry element, Color color, uint rate = 16u, uint length = 250u, Easing? easing = null, CancellationToken token = default)
	{
		ArgumentNullException.ThrowIfNull(element);
		ArgumentNullException.ThrowIfNull(color);
		if (element is not Entry)
		{
			throw new ArgumentException("Element must implement ITextStyle", nameof(element));
		}

		var _element = (Entry)element;
		// The channel animations below read the current TextColor components, so a null color is
		// replaced with Transparent first, giving a start of 0,0,0,0.
		if (_element.TextColor is null)
		{
			_element.TextColor = Colors.Transparent;
		}

		var taskCompletionSource = new TaskCompletionSource<bool>();

		try
		{
			var animation = new Animation();

			// All four channels run over the same 0 to 1 span, so they change together and arrive
			// at the target at the same moment.
			animation.Add(0d, 1d, TextColorRedAnimation(element, color.Red));
			animation.Add(0d, 1d, TextColorGreenAnimation(element, color.Green));
			animation.Add(0d, 1d, TextColorBlueAnimation(element, color.Blue));
			animation.Add(0d, 1d, TextColorAlphaAnimation(element, color.Alpha));

			// Named after the method, so starting another TextColorTo on the same element replaces
			// this one. The finished callback always sets true, even if the animation was cut
			// short.
			animation.Commit(element, nameof(TextColorTo), rate, length, easing, (_, _) => taskCompletionSource.SetResult(true));
		}
		catch (ArgumentException exception)
		{
			Trace.WriteLine($"{exception.GetType().Name} thrown in {typeof(ColorAnimationExtensions_Entry).FullName}: {exception.Message}");

			// A failure while the animation is being built completes with false instead of
			// throwing to the caller.
			taskCompletionSource.SetResult(false);
		}

		// Cancelling the token ends only the wait; the animation itself keeps running.
		return taskCompletionSource.Task.WaitAsync(token);
	}

	internal static Animation TextColorRedAnimation(Entry element, float targetRed)
	{
		// The start value is read once, when the animation is built; each frame then replaces only
		// red and keeps the other channels.
		return new Animation((v) => element.TextColor = ColorConversionExtensions.WithRed(element.TextColor, v), element.TextColor.Red, targetRed);
	}

	internal static Animation TextColorGreenAnimation(Entry element, float targetGreen)
	{
		return new Animation((v) => element.TextColor = ColorConversionExtensions.WithGreen(element.TextColor, v), element.TextColor.Green, targetGreen);
	}

	internal static Animation TextColorBlueAnimation(Entry element, float targetBlue)
	{
		return new Animation((v) => element.TextColor = ColorConversionExtensions.WithBlue(element.TextColor, v), element.TextColor.Blue, targetBlue);
	}

	internal static Animation TextColorAlphaAnimation(Entry element, float targetAlpha)
	{
		// Alpha is animated like the color channels, so fading to an opaque target from
		// Transparent also makes the text visible.
		return new Animation((v) => element.TextColor = element.TextColor.WithAlpha((float)v), element.TextColor.Alpha, targetAlpha);
	}
}
