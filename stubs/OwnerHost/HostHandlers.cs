// Stands in for the platform handlers MAUI's Android host attaches to the Application and to each
// Window (ApplicationHandler, WindowHandler over the Android activity): they carry the MauiContext
// through which the app's views find their services, such as the animation manager. No platform
// view stands behind them here.
using Microsoft.Maui;
using Microsoft.Maui.Handlers;

namespace Ixroto.Stubs.OwnerHost;

public sealed class HostHandler<TElement> : ElementHandler<TElement, object>
    where TElement : class, IElement
{
    public HostHandler(IMauiContext context)
        : base(new PropertyMapper<TElement, HostHandler<TElement>>())
    {
        SetMauiContext(context);
    }

    protected override object CreatePlatformElement() => new();
}
