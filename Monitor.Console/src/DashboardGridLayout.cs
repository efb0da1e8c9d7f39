/*
 * Picks a column count that follows the area's aspect ratio, derives the rows from it, and sizes
 * every circle to the tighter of cell width and cell height less a fixed gap, clamped to the
 * allowed diameters.
 */
namespace Monitor.Console;

/// <summary>
/// Computes a square circle diameter that fills the available grid in one screen without scrolling.
/// </summary>
public static class DashboardGridLayout
{
    public const double MinimumDeviceDiameter = 52;
    public const double MaximumDeviceDiameter = 128;

    private const double Gap = 12;

    public static double CalculateDeviceDiameter(int deviceCount, double availableWidth, double availableHeight)
    {
        if (deviceCount <= 0 || availableWidth <= 0 || availableHeight <= 0)
        {
            return MinimumDeviceDiameter;
        }

        double gridAspectRatio = availableWidth / availableHeight;
        // Example: 50 devices in an 800 by 400 area give a ratio of 2, so sqrt(100) yields 10
        // columns and 5 rows, and both diameters come to 68.
        int columns = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(deviceCount * gridAspectRatio)));
        int rows = Math.Max(1, (int)Math.Ceiling(deviceCount / (double)columns));

        double widthDiameter = availableWidth / columns - Gap;
        double heightDiameter = availableHeight / rows - Gap;
        return Math.Clamp(Math.Floor(Math.Min(widthDiameter, heightDiameter)), MinimumDeviceDiameter, MaximumDeviceDiameter);
    }
}
