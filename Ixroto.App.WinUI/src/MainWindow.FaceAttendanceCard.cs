using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Ixroto.Application.FaceRecognition;
using Ixroto.Infrastructure.Sqlite;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using System.Linq;
using Windows.Graphics.Imaging;
using Microsoft.UI.Dispatching;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow : Window
{
    // Another copy stands in MainWindow.TransferCardsErpLaunchFaceTracking.cs, the one built.
#if IXROTO_OTHER_VERSION
    /// <summary>
    /// Yields candidate paths lazily, in a fixed order: a sibling folder of the parent, this
    /// folder, the LocalApplicationData install, then build outputs in every ancestor. Nothing here
    /// checks whether a file exists.
    /// </summary>
    private static IEnumerable<string> ErpExecutableCandidates()
    {
        var processPath = Environment.ProcessPath;
        var posDir = !string.IsNullOrWhiteSpace(processPath)
            ? Path.GetDirectoryName(processPath) ?? AppContext.BaseDirectory
            : AppContext.BaseDirectory;
        // AppContext.BaseDirectory ends with a separator, and GetParent on a path with a trailing
        // separator returns that same directory. Trimming first makes this the real parent folder.
        var parent = Directory.GetParent(posDir.TrimEnd(Path.DirectorySeparatorChar))?.FullName;
        if (parent is not null)
            yield return Path.Combine(parent, "Ixroto.Erp.WinUI", "Ixroto.Erp.WinUI.exe");
        yield return Path.Combine(posDir, "Ixroto.Erp.WinUI.exe");
        var current = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IXROTO", "current");
        yield return Path.Combine(current, "Ixroto.Erp.WinUI", "Ixroto.Erp.WinUI.exe");
        yield return Path.Combine(current, "Ixroto.Erp.WinUI.exe");
        var dir = new DirectoryInfo(posDir);
        // Walks up to the drive root, probing four build-output layouts at each level.
        while (dir is not null)
        {
            yield return Path.Combine(dir.FullName, "src", "Ixroto.Erp.WinUI", "bin", "x64", "Debug", "net9.0-windows10.0.19041.0", "win-x64", "Ixroto.Erp.WinUI.exe");
            yield return Path.Combine(dir.FullName, "src", "Ixroto.Erp.WinUI", "bin", "x64", "Release", "net9.0-windows10.0.19041.0", "win-x64", "Ixroto.Erp.WinUI.exe");
            yield return Path.Combine(dir.FullName, "src", "Ixroto.Erp.WinUI", "bin", "Debug", "net9.0-windows10.0.19041.0", "win-x64", "Ixroto.Erp.WinUI.exe");
            yield return Path.Combine(dir.FullName, "src", "Ixroto.Erp.WinUI", "bin", "Release", "net9.0-windows10.0.19041.0", "win-x64", "Ixroto.Erp.WinUI.exe");
            dir = dir.Parent;
        }
    }
#endif

    // MARK: - Face recognition / attendance: detects faces on the camera feed,
    // matches each one against the enrolled templates and records
    // deduplicated attendance sightings (`SqliteFaceStore.RecordSightingAsync`).

    // Another copy stands in MainWindow.TransferCardsErpLaunchFaceTracking.cs, the one built.
#if IXROTO_OTHER_VERSION
    private SqliteFaceStore FaceStore =>
        faceStoreInstance ?? (faceStoreInstance = new SqliteFaceStore($"Data Source={localDbPath}"));
#endif

    // Another copy stands in MainWindow.TransferCardsErpLaunchFaceTracking.cs, the one built.
#if IXROTO_OTHER_VERSION
    private void StartFaceTracking()
    {
        // A non-null source means a loop was already started; this returns without starting a
        // second one.
        if (faceTrackingCts is not null) return;
        // Null when no camera has face tracking enabled, but the loop is still started.
        faceCamera = CameraStore.Load().FirstOrDefault(c => c.FaceTrackingEnabled);
        faceTrackingCts = new CancellationTokenSource();
        var token = faceTrackingCts.Token;
        // The token also goes to Task.Run, so a cancellation issued before the task starts skips
        // the loop entirely.
        _ = Task.Run(() => FaceTrackingLoopAsync(token), token);
    }
#endif

    // Another copy stands in MainWindow.TransferCardsErpLaunchFaceTracking.cs, the one built.
#if IXROTO_OTHER_VERSION
    private void StopFaceTracking()
    {
        // Cancel throws if the source was disposed; that is ignored here.
        try { faceTrackingCts?.Cancel(); } catch { }
    }
#endif

    // Another copy stands in MainWindow.TransferCardsErpLaunchFaceTracking.cs, the one built.
#if IXROTO_OTHER_VERSION
    /// <summary>Recompute which camera (if any) should drive face tracking after
    /// the admin changes per-camera settings, and flag a detector reset so the
    /// decoder/detector restart cleanly against that camera.</summary>
    private void PublishFaceTrackingCamera()
    {
        faceCamera = cameras.FirstOrDefault(c => c.FaceTrackingEnabled);
        faceTrackingReset = true;
    }
#endif

    // Another copy stands in MainWindow.TransferCardsErpLaunchFaceTracking.cs, the one built.
#if IXROTO_OTHER_VERSION
    private async Task ReloadFaceTemplatesIfDirtyAsync(CancellationToken token)
    {
        if (!faceTemplatesDirty) return;
        try
        {
            var records = await FaceStore.ListFaceTemplatesAsync(token);
            enrolledFaceRecords = records;
            enrolledFaceTemplates = records.Select(r => r.Templates).ToList();
            faceEnrolledCount = records.Count;
            // Cleared only after a successful load. On failure the previous templates stay in use
            // and the next call retries.
            faceTemplatesDirty = false;
            UpdateFaceRecognitionStatusLine();
        }
        catch (OperationCanceledException) { throw; }
        catch { }
    }
#endif

    // Another copy stands in MainWindow.TransferCardsErpLaunchFaceTracking.cs, the one built.
#if IXROTO_OTHER_VERSION
    /// <summary>Crops the padded face box out of the gray frame, equalizes its
    /// histogram and computes its LBPH descriptor (null if that fails).</summary>
    private static float[]? ComputeFaceDescriptor(byte[] grayFrame, BitmapBounds box)
    {
        try
        {
            // If FaceCropPadding were 0.2, a 100×80 box would give padX 20 and padY 16, so the
            // crop is 140×112 starting 20 left and 16 up. Near a frame edge left or top can be
            // negative, and any exception from extraction yields null.
            var padX = (int)Math.Round(box.Width * FaceCropPadding);
            var padY = (int)Math.Round(box.Height * FaceCropPadding);
            var left = (int)box.X - padX;
            var top = (int)box.Y - padY;
            var width = (int)box.Width + 2 * padX;
            var height = (int)box.Height + 2 * padY;

            var face = GrayFace.ExtractFace(grayFrame, FaceFrameWidth, FaceFrameHeight, left, top, width, height);
            GrayFace.EqualizeHistogram(face);
            return LbphModel.ComputeDescriptor(face);
        }
        catch
        {
            return null;
        }
    }
#endif

    // Another copy stands in MainWindow.TransferCardsErpLaunchFaceTracking.cs, the one built.
#if IXROTO_OTHER_VERSION
    /// <summary>Identifies each detected face against the enrolled templates and
    /// records a sighting for every match, at most once per
    /// `FaceSightingThrottle` per person.</summary>
    private async Task IdentifyAndRecordAsync(
        IReadOnlyList<BitmapBounds> faces,
        byte[] grayFrame,
        Dictionary<Guid, DateTimeOffset> lastSightingWriteUtc,
        CancellationToken token)
    {
        // Reads the list reference once, so a template reload that swaps the field mid-frame
        // cannot change the set matched in this frame.
        var enrolled = enrolledFaceTemplates;
        if (enrolled.Count == 0) return;

        var wroteSighting = false;
        // Cap per-frame work — a face camera in a small shop rarely sees more
        // than a few faces at once; this also bounds the cost of a huge
        // (spoofed/bogus) detection list.
        foreach (var box in faces.Take(4))
        {
            var descriptor = ComputeFaceDescriptor(grayFrame, box);
            if (descriptor is null) continue;

            if (FaceIdentifier.Identify(descriptor, enrolled) is not { } match) continue;

            var nowUtc = DateTimeOffset.UtcNow;
            // The throttle is per person. The dictionary is kept by the caller across frames.
            if (lastSightingWriteUtc.TryGetValue(match.UserId, out var previousUtc) &&
                nowUtc - previousUtc < FaceSightingThrottle) continue;

            try
            {
                await FaceStore.RecordSightingAsync(match.UserId, nowUtc, token);
                // The timestamp is stored only after a successful write, so a failed write is
                // retried on the next matching frame.
                lastSightingWriteUtc[match.UserId] = nowUtc;
                wroteSighting = true;
            }
            catch (OperationCanceledException) { throw; }
            catch { }
        }

        // Refreshes at most once per frame, however many sightings were written.
        if (wroteSighting)
            RefreshFaceAttendancePanel();
    }
#endif

    // Another copy stands in MainWindow.TransferCardsErpLaunchFaceTracking.cs, the one built.
#if IXROTO_OTHER_VERSION
    /// <summary>Sampling while an enroll dialog is open (`faceEnrollment` set by
    /// the UI thread): gathers spaced descriptors of a single face and, once
    /// enough are collected, saves them as that employee's templates.</summary>
    private async Task HandleEnrollmentFrameAsync(
        FaceEnrollmentCapture enrollment,
        IReadOnlyList<BitmapBounds> faces,
        byte[] grayFrame,
        CancellationToken token)
    {
        // Checked before anything else, so a cancelled dialog stops sampling even when no face is
        // visible.
        if (enrollment.Cancelled)
        {
            faceEnrollment = null;
            return;
        }

        if (faces.Count == 0)
        {
            enrollment.ReportProgress("Лицо не видно. Подойдите ближе и смотрите в камеру.");
            return;
        }
        // Several faces are rejected so one employee's templates never mix in samples of another
        // person.
        if (faces.Count > 1)
        {
            enrollment.ReportProgress("В кадре несколько лиц — в кадре должен быть только один сотрудник.");
            return;
        }

        var nowUtc = DateTimeOffset.UtcNow;
        // Samples are spaced in time so the head has moved between them.
        if (nowUtc - enrollment.LastSampleUtc < FaceEnrollmentCapture.SampleSpacing) return;

        var descriptor = ComputeFaceDescriptor(grayFrame, faces[0]);
        // A failed descriptor does not advance LastSampleUtc, so the next frame may try again at
        // once.
        if (descriptor is null) return;

        enrollment.Samples.Add(descriptor);
        enrollment.LastSampleUtc = nowUtc;
        // Ten samples are needed before saving.
        if (enrollment.Samples.Count < 10)
        {
            enrollment.ReportProgress("Смотрите в камеру, слегка поворачивайте голову…");
            return;
        }

        try
        {
            var templates = new PersonTemplates(enrollment.UserId, enrollment.Samples);
            await FaceStore.UpsertFaceTemplatesAsync(enrollment.UserId, enrollment.DisplayName, templates, token);
            // Cleared only after the save succeeds. Marking templates dirty lets the next reload
            // pick up this employee for recognition.
            faceEnrollment = null;
            faceTemplatesDirty = true;
            enrollment.ReportCompleted();
            RefreshFaceAttendancePanel();
        }
        catch (OperationCanceledException) { throw; }
        catch
        {
            // On failure the collected samples are discarded. Enrolling again starts from zero.
            faceEnrollment = null;
            enrollment.ReportFailed("Не удалось сохранить шаблоны лица. Попробуйте ещё раз.");
        }
    }
#endif

    // ——— AUDIT: attendance UI (модальное окно, жалы 3-6) ———

    private Border BuildFaceAttendanceCard()
    {
        var title = new TextBlock
        {
            Text = "Сотрудники (учёт рабочего времени)",
            FontSize = 18,
            FontWeight = FontWeights.SemiBold,
            Foreground = Res("IxrotoTextBrush")
        };
        var subtitle = new TextBlock
        {
            Text = "Фото не сохраняются — только математический шаблон лица, и только на этом компьютере.",
            FontSize = 12,
            Foreground = Res("IxrotoMutedTextBrush"),
            TextWrapping = TextWrapping.Wrap
        };
        var titleStack = new StackPanel { Spacing = 2 };
        titleStack.Children.Add(title);
        titleStack.Children.Add(subtitle);

        // AUDIT: "за дня" switch — two states, no calendar dialog.
        faceDayTodayButton = new ToggleButton { Content = "Сегодня", IsChecked = true, MinWidth = 84 };
        faceDayYesterdayButton = new ToggleButton { Content = "Вчера", MinWidth = 84 };
        // A ToggleButton flips its own IsChecked on click. SetFaceAttendanceDay sets both states
        // again, so clicking the already-selected day leaves it checked.
        faceDayTodayButton.Click += (_, _) => SetFaceAttendanceDay(false);
        faceDayYesterdayButton.Click += (_, _) => SetFaceAttendanceDay(true);
        var dayToggles = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Children = { faceDayTodayButton, faceDayYesterdayButton }
        };

        var enrollButton = new Button
        {
            Content = "Записать лицо",
            VerticalAlignment = VerticalAlignment.Center,
            Style = Microsoft.UI.Xaml.Application.Current.Resources["AccentButtonStyle"] as Style
        };
        enrollButton.Click += async (_, _) =>
        {
            try { await EnrollFaceAsync(); }
            catch (Exception ex) { ShowAction("Не удалось открыть запись лица: " + ex.Message); }
        };

        var header = new Grid { ColumnSpacing = 10 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(titleStack, 0);
        Grid.SetColumn(dayToggles, 1);
        Grid.SetColumn(enrollButton, 2);
        header.Children.Add(titleStack);
        header.Children.Add(dayToggles);
        header.Children.Add(enrollButton);

        faceAttendanceList = new StackPanel { Spacing = 6 };
        faceAttendanceEmptyText = new TextBlock
        {
            Text = "Сегодня никто из записанных сотрудников ещё не замечен.",
            FontSize = 13,
            Foreground = Res("IxrotoMutedTextBrush"),
            Margin = new Thickness(2, 4, 2, 4)
        };
        var attendanceBody = new StackPanel { Spacing = 6 };
        attendanceBody.Children.Add(faceAttendanceEmptyText);
        attendanceBody.Children.Add(faceAttendanceList);

        // Height cap plus an automatic scroll bar, so a long attendance list
        // never pushes the rest of the settings card off screen.
        var attendanceScroll = new ScrollViewer
        {
            Content = attendanceBody,
            MaxHeight = 240,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        var content = new StackPanel { Spacing = 10 };
        content.Children.Add(header);
        content.Children.Add(attendanceScroll);

        // Starts collapsed. UpdateFaceAttendanceUi shows it only when a face camera is set.
        faceAttendanceCard = new Border
        {
            Child = content,
            Background = Res("IxrotoSurfaceBrush"),
            BorderBrush = Res("IxrotoBorderBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14),
            Visibility = Visibility.Collapsed
        };
        return faceAttendanceCard;
    }

    private void SetFaceAttendanceDay(bool showYesterday)
    {
        faceShowYesterday = showYesterday;
        if (faceDayTodayButton is not null) faceDayTodayButton.IsChecked = !showYesterday;
        if (faceDayYesterdayButton is not null) faceDayYesterdayButton.IsChecked = showYesterday;
        RefreshFaceAttendancePanel();
    }

    /// <summary>Called whenever the admin settings modal opens/closes — only
    /// shows this section on machines that actually own a face-tracking camera,
    /// and refreshes the list every time it opens so sightings recorded since
    /// the last check show up without restarting the app.</summary>
    private void UpdateFaceAttendanceUi()
    {
        if (faceAttendanceCard is null) return;

        var visible = faceCamera is not null;
        faceAttendanceCard.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (visible)
            RefreshFaceAttendancePanel();
    }

    private void RefreshFaceAttendancePanel()
    {
        // Callers include the background tracking loop, so all control access is queued onto the
        // UI thread.
        _ = DispatcherQueue.TryEnqueue(async () =>
        {
            try
            {
                // A hidden card skips the database query.
                if (faceAttendanceList is null || faceAttendanceCard is null ||
                    faceAttendanceCard.Visibility == Visibility.Collapsed) return;

                // "Сегодня"/"Вчера" — same query either way, just a different date filter.
                var requestedYesterday = faceShowYesterday;
                // Uses the local calendar day, not UTC. "Yesterday" is the local date minus one.
                var day = DateOnly.FromDateTime(DateTime.Now.Date).AddDays(requestedYesterday ? -1 : 0);
                // Not tied to the tracking loop's token, so stopping tracking does not abort a
                // panel refresh.
                var records = await FaceStore.ListAttendanceAsync(day, CancellationToken.None);

                // The admin may have flipped the day switch while this refresh
                // was in flight — never paint the other day's rows over the new
                // selection's (the next poll/day-switch repaints properly).
                if (faceShowYesterday != requestedYesterday) return;

                // The list is rebuilt from scratch on every refresh.
                faceAttendanceList.Children.Clear();
                if (faceAttendanceEmptyText is not null)
                {
                    faceAttendanceEmptyText.Visibility = records.Count == 0
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                    faceAttendanceEmptyText.Text = requestedYesterday
                        ? "Вчера никто из записанных сотрудников не был замечен."
                        : "Сегодня никто из записанных сотрудников ещё не замечен.";
                }

                foreach (var record in records)
                    faceAttendanceList.Children.Add(BuildFaceAttendanceRow(record, !requestedYesterday));
            }
            catch { }
        });
    }
}
