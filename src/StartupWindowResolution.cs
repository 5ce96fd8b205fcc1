using UnityEngine;

/// <summary>
/// Applies a default windowed resolution before the first UI frame.
/// </summary>
public static class StartupWindowResolution
{
    private const int TargetWidth = 1600;
    private const int TargetHeight = 2400;
    /// <summary>
    /// On small monitors the window uses at most 90% of each side, leaving room for the taskbar and
    /// title bar.
    /// </summary>
    private const float LowResolutionScreenUsage = 0.9f;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void ApplyStartupResolution()
    {
        // currentResolution is the monitor's current resolution. This deliberately
        // ignores the standalone player's last saved window size.
        Resolution monitorResolution = Screen.currentResolution;

        int monitorWidth = monitorResolution.width;
        int monitorHeight = monitorResolution.height;

        // Falls back to the display's system size when the current resolution reports zero.
        if (monitorWidth <= 0 || monitorHeight <= 0)
        {
            monitorWidth = Display.main.systemWidth;
            monitorHeight = Display.main.systemHeight;
        }

        int startupWidth = TargetWidth;
        int startupHeight = TargetHeight;

        // The monitor fits the full size only if both sides are large enough. Otherwise the 2:3
        // window is scaled down.
        if (monitorWidth < TargetWidth || monitorHeight < TargetHeight)
        {
            float availableWidth = monitorWidth * LowResolutionScreenUsage;
            float availableHeight = monitorHeight * LowResolutionScreenUsage;

            // Example at 1920x1080: available space is 1728x972, and scale is min(1.08, 0.405) =
            // 0.405.
            float scale = Mathf.Min(
                availableWidth / TargetWidth,
                availableHeight / TargetHeight);

            // The clamp keeps the window from growing beyond 1600x2400.
            scale = Mathf.Clamp01(scale);

            // Continuing the example, width is floor(1600 x 0.405) = 648 and height is round(648 x
            // 1.5) = 972, giving 648x972. The minimums of 2 and 3 keep the 2:3 shape even on tiny
            // screens.
            startupWidth = Mathf.Max(2, Mathf.FloorToInt(TargetWidth * scale));
            startupHeight = Mathf.Max(3, Mathf.RoundToInt(startupWidth * 1.5f));

            // If width does not determine the available space, use height instead.
            if (startupHeight > availableHeight)
            {
                // Rounding the height up can exceed the available height, so it is recomputed from
                // the height and the width is derived from it.
                startupHeight = Mathf.Max(3, Mathf.FloorToInt(availableHeight));
                startupWidth = Mathf.Max(2, Mathf.RoundToInt(startupHeight / 1.5f));
            }
        }

        Screen.SetResolution(
            startupWidth,
            startupHeight,
            FullScreenMode.Windowed);
    }
}
