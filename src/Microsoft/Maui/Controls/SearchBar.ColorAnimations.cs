using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Maui.Core.Extensions;
using Microsoft.Maui.Graphics;

namespace Microsoft.Maui.Controls;

/// <summary>
/// Provides extension methods for animating <see cref="SearchBar"/>.
/// </summary>
[ExcludeFromCodeCoverage]
[global::System.CodeDom.Compiler.GeneratedCode("CommunityToolkit.Maui.SourceGenerators.Generators.TextColorToGenerator", "1.0.0.0")]
static class ColorAnimationExtensions_SearchBar
{
	/// <summary>
	/// Animates the <see cref="ITextStyle.TextColor"/> property.
	/// </summary>
	/// <param name="element">The target <see cref="SearchBar"/>.</param>
	/// <param name="color">The color to animate to.</param>
	/// <param name="rate">Inter-frame granularity in milliseconds, defaults to 16.</param>
	/// <param name="length">Animation length in milliseconds, defaults to 250.</param>
	/// <param name="easing">Easing function.</param>
	/// <param name="token">Cancellation token that can cancel animation.</param>
	/// <returns>Task with boolean indicating if animation was completed.</returns>
	public static Task<bool> TextColorTo(this SearchBar element, Color color, uint rate = 16u, uint length = 250u, Easing? easing = null, CancellationToken token = default)
	{
		ArgumentNullException.ThrowIfNull(element);
		ArgumentNullException.ThrowIfNull(color);
		if (element is not SearchBar)
		{
			throw new ArgumentException("Element must implement ITextStyle", nameof(element));
		}

		var _element = (SearchBar)element;
		// A null TextColor would make the per-channel start values unreadable, so Transparent
		// serves as the start.
		if (_element.TextColor is null)
		{
			_element.TextColor = Colors.Transparent;
		}

		var taskCompletionSource = new TaskCompletionSource<bool>();

		try
		{
			var animation = new Animation();

			// The four channel animations share the 0 to 1 span and finish together.
			animation.Add(0d, 1d, TextColorRedAnimation(element, color.Red));
			animation.Add(0d, 1d, TextColorGreenAnimation(element, color.Green));
			animation.Add(0d, 1d, TextColorBlueAnimation(element, color.Blue));
			animation.Add(0d, 1d, TextColorAlphaAnimation(element, color.Alpha));

			// A new animation under this name on the same search bar takes the place of a running
			// one; completion always reports true.
			animation.Commit(element, nameof(TextColorTo), rate, length, easing, (_, _) => taskCompletionSource.SetResult(true));
		}
		catch (ArgumentException exception)
		{
			Trace.WriteLine($"{exception.GetType().Name} thrown in {typeof(ColorAnimationExtensions_SearchBar).FullName}: {exception.Message}");

			// Errors thrown while building the animation turn into a false result rather than an
			// exception.
			taskCompletionSource.SetResult(false);
		}

		// The token stops the wait, not the animation itself.
		return taskCompletionSource.Task.WaitAsync(token);
	}

	internal static Animation TextColorRedAnimation(SearchBar element, float targetRed)
	{
		// The start red is taken when this is built; each frame sets red and keeps green, blue and
		// alpha.
		return new Animation((v) => element.TextColor = ColorConversionExtensions.WithRed(element.TextColor, v), element.TextColor.Red, targetRed);
	}

	internal static Animation TextColorGreenAnimation(SearchBar element, float targetGreen)
	{
		return new Animation((v) => element.TextColor = ColorConversionExtensions.WithGreen(element.TextColor, v), element.TextColor.Green, targetGreen);
	}

	internal static Animation TextColorBlueAnimation(SearchBar element, float targetBlue)
	{
		return new Animation((v) => element.TextColor = ColorConversionExtensions.WithBlue(element.TextColor, v), element.TextColor.Blue, targetBlue);
	}

	internal static Animation TextColorAlphaAnimation(SearchBar element, float targetAlpha)
	{
		// From a Transparent start, alpha rises together with the color, so the text fades in.
		return new Animation((v) => element.TextColor = element.TextColor.WithAlpha((float)v), element.TextColor.Alpha, targetAlpha);
	}
}
