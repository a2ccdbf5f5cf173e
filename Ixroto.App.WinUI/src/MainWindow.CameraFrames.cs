namespace Ixroto.App.WinUI;

/// <summary>
/// The sizes of the gray frames (one byte per pixel) the camera analytics work on.
/// </summary>
public sealed partial class MainWindow
{
    /// <summary>Face detection and recognition work on 640 × 480 gray frames (307,200 bytes).</summary>
    private const int FaceFrameWidth = 640;
    private const int FaceFrameHeight = 480;

    /// <summary>The share of the detected face box added on each side before the face is cropped.</summary>
    private const double FaceCropPadding = 0.2;

    /// <summary>The visitor counter works on 160 × 120 gray frames (19,200 bytes).</summary>
    private const int AnalyticsFrameWidth = 160;
    private const int AnalyticsFrameHeight = 120;
}
