/*
 * Implements IProductImageEnhancer without any processing: CanRemoveBackground is false, Engine is
 * a dash, and both methods return completed tasks with a null result, ignoring the image and the
 * cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;

namespace Ixroto.Owner.Android;

/// <summary>Заглушка ИИ (по умолчанию): улучшение изображения недоступно.</summary>
public sealed class NoopImageEnhancer : IProductImageEnhancer
{
    public bool CanRemoveBackground => false;

    public string Engine => "—";

    public Task<byte[]?> RemoveBackgroundAsync(byte[] jpeg, CancellationToken cancellationToken)
    {
        return Task.FromResult<byte[]?>(null);
    }

    public Task<byte[]?> AutoEnhanceAsync(byte[] jpeg, CancellationToken cancellationToken)
    {
        return Task.FromResult<byte[]?>(null);
    }
}
