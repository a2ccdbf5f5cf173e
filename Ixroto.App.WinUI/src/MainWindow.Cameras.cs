/*
 * Supports the main window's camera features: it builds a probe result for a snapshot URL, fetches
 * snapshots through a per-camera session, and collects face samples for staff enrollment.
 * CameraRelaySession first tries each candidate snapshot URL in order. It remembers the first URL
 * that returns an image, together with the auth mode that worked, and after that it asks only that
 * URL. FaceEnrollmentCapture holds the collected samples and posts progress, completion and
 * failure to the UI thread through its dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Ixroto.Application.FaceRecognition;
using Microsoft.UI.Dispatching;

namespace Ixroto.App.WinUI;

public sealed partial class MainWindow
{
    private static readonly TimeSpan VisitorFlushInterval = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan FaceSightingThrottle = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan FacePresenceWindow = TimeSpan.FromMinutes(10);
    private static readonly FaceMatcher FaceIdentifier = new(null);

    private static CameraProbeResult ProbeResultForSnapshotUrl(string url)
    {
        var brand = CameraStore.BrandFromSnapshotUrl(url);
        // No request is sent here, so Ok is always true and the brand comes only from the shape of
        // the URL.
        return new CameraProbeResult(true, brand, "Камера подключена (" + CameraStore.BrandLabel(brand) + ")");
    }

    /// <summary>Сессия опроса снимков одной камеры: запоминает рабочий URL
    /// и способ авторизации, пока он отвечает.</summary>
    private sealed class CameraRelaySession : IDisposable
    {
        public int ConsecutiveFailures;
        public int SkipTicks;
        /// <summary>
        /// Created on the first GrabAsync with the camera's credentials at that moment, then reused
        /// for every call until Dispose, so later credential changes never reach the handler.
        /// </summary>
        private HttpClient? http;
        /// <summary>
        /// Null means no URL is known yet, so the next grab scans all candidates again.
        /// </summary>
        private string? workingUrl;
        private bool useExplicitBasic;

        public async Task<byte[]?> GrabAsync(PharmacyCamera camera, CancellationToken token)
        {
            var password = CameraStore.UnprotectPassword(camera.ProtectedPassword);
            if (http is null)
            {
                var handler = new HttpClientHandler
                {
                    Credentials = new NetworkCredential(camera.UserName, password),
                    PreAuthenticate = true,
                };
                http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(4) };
            }

            try
            {
                // A known URL gets exactly one request. If it fails, the URL is forgotten and this
                // call returns null without trying other candidates; the rescan happens on the
                // next call.
                if (workingUrl is not null)
                {
                    var known = await CameraPoller.FetchAsync(http, workingUrl, camera.UserName, password, useExplicitBasic, token);
                    if (known.Outcome == FetchOutcome.Ok && known.Bytes is { Length: > 0 })
                    {
                        return known.Bytes;
                    }

                    workingUrl = null;
                    return null;
                }

                // Candidates are tried in order, and the first one that returns non-empty bytes
                // becomes the working URL.
                foreach (var url in CameraStore.SnapshotCandidates(camera))
                {
                    token.ThrowIfCancellationRequested();
                    var plain = await CameraPoller.FetchAsync(http, url, camera.UserName, password, false, token);
                    if (plain.Outcome == FetchOutcome.Ok && plain.Bytes is { Length: > 0 })
                    {
                        workingUrl = url;
                        useExplicitBasic = false;
                        return plain.Bytes;
                    }

                    // Only an Unauthorized result leads to a second try with explicit Basic auth;
                    // any other failure moves on to the next candidate.
                    if (plain.Outcome == FetchOutcome.Unauthorized)
                    {
                        var basic = await CameraPoller.FetchAsync(http, url, camera.UserName, password, true, token);
                        if (basic.Outcome == FetchOutcome.Ok && basic.Bytes is { Length: > 0 })
                        {
                            workingUrl = url;
                            useExplicitBasic = true;
                            return basic.Bytes;
                        }
                    }
                }

                return null;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch
            {
                return null;
            }
        }

        public void Dispose()
        {
            try
            {
                http?.Dispose();
            }
            catch
            {
            }

            // Clearing the field makes a later GrabAsync build a fresh client.
            http = null;
        }
    }

    private sealed record CameraProbeResult(bool Ok, string Brand, string Message);

    /// <summary>Сбор образцов лица сотрудника; уведомления передаются в UI-поток.</summary>
    private sealed class FaceEnrollmentCapture
    {
        public const int TargetSamples = 10;
        public static readonly TimeSpan SampleSpacing = TimeSpan.FromMilliseconds(700);

        private readonly DispatcherQueue dispatcher;

        /// <summary>
        /// Volatile, so a cancel written on one thread is seen by reads on another.
        /// </summary>
        public volatile bool Cancelled;
        public Action<int, string>? OnProgress;
        public Action? OnCompleted;
        public Action<string>? OnFailed;

        public FaceEnrollmentCapture(Guid userId, string displayName, DispatcherQueue dispatcher)
        {
            this.dispatcher = dispatcher;
            UserId = userId;
            DisplayName = displayName;
            Samples = new List<float[]>();
        }

        public Guid UserId { get; }

        public string DisplayName { get; }

        public List<float[]> Samples { get; }

        public DateTimeOffset LastSampleUtc { get; set; }

        public void ReportProgress(string guidance)
        {
            // The count is taken now, so the UI gets the count at report time, not at the time the
            // queued callback runs.
            var captured = Samples.Count;
            dispatcher.TryEnqueue(() => OnProgress?.Invoke(captured, guidance));
        }

        public void ReportCompleted()
        {
            dispatcher.TryEnqueue(() => OnCompleted?.Invoke());
        }

        public void ReportFailed(string message)
        {
            dispatcher.TryEnqueue(() => OnFailed?.Invoke(message));
        }
    }
}
