/*
 * Defines two immutable display rows made of preformatted strings for a dashboard: a metric tile
 * with a title, value, detail and kind, and a generic row with four positional columns. Each class
 * sets all of its properties once in its constructor and exposes only getters, so any formatting
 * must happen before a row is built.
 */
using Ixroto.Application.ProductPresentation;
using Ixroto.Domain;
using Ixroto.Domain.Inventory;
using Ixroto.Domain.Sales;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using System.Data.Common;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using WinRT.Interop;
using Windows.Graphics;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.Storage.Pickers;

namespace Ixroto.App.WinUI;

/// <summary>
/// One preformatted dashboard tile. Kind is passed through unchanged for presentation.
/// </summary>
public sealed class DashboardMetricRow
{
    /// <summary>
    /// Stores each argument as given, with no null checks, trimming or reformatting, so callers
    /// supply display-ready text.
    /// </summary>
    public DashboardMetricRow(string title, string value, string detail, string kind)
    {
        Title = title;
        Value = value;
        Detail = detail;
        Kind = kind;
    }

    public string Title { get; }
    public string Value { get; }
    public string Detail { get; }
    public string Kind { get; }
}

/// <summary>
/// Generic four-column dashboard row. What each column means depends on the table that fills it.
/// </summary>
public sealed class DashboardTableRow
{
    /// <summary>
    /// Arguments map to the columns in order, so callers must pass them in the column order their
    /// table expects.
    /// </summary>
    public DashboardTableRow(string first, string second, string third, string fourth)
    {
        First = first;
        Second = second;
        Third = third;
        Fourth = fourth;
    }

    public string First { get; }
    public string Second { get; }
    public string Third { get; }
    public string Fourth { get; }
}
