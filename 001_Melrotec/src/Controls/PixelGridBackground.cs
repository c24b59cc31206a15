using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Melrotec.Controls;

/// <summary>A faint grid of square cells under the window's content.</summary>
public sealed class PixelGridBackground : Control
{
    private const double Cell = 16;
    private static readonly IPen Line = new Pen(new SolidColorBrush(Color.FromArgb(18, 255, 255, 255)), 1);

    /// <summary>
    /// Never a hit target, so clicks fall through to the content drawn over it.
    /// </summary>
    public PixelGridBackground() => IsHitTestVisible = false;

    public override void Render(DrawingContext context)
    {
        var size = Bounds.Size;
        // Starting at 0.5 centres each 1-pixel line on a pixel, so it stays one pixel wide instead
        // of blurring over two.
        for (var x = 0.5; x < size.Width; x += Cell)
            context.DrawLine(Line, new Point(x, 0), new Point(x, size.Height));
        for (var y = 0.5; y < size.Height; y += Cell)
            context.DrawLine(Line, new Point(0, y), new Point(size.Width, y));
    }
}
