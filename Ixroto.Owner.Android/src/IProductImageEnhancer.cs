using System.Threading;

namespace Ixroto.Owner.Android
{
    /// <summary>
    /// Platform hook for POS product-photo imaging: optional background removal
    /// and auto-enhance.
    /// </summary>
    public interface IProductImageEnhancer
    {
        /// <summary>True when a background remover is usable.</summary>
        bool CanRemoveBackground { get; }

        /// <summary>Name of the engine used for background removal.</summary>
        string Engine { get; }

        /// <summary>
        /// Removes the background of a JPEG image.
        /// </summary>
        System.Threading.Tasks.Task<byte[]> RemoveBackgroundAsync(byte[] jpeg, CancellationToken cancellationToken = default);

        /// <summary>
        /// Automatically enhances a JPEG image.
        /// </summary>
        System.Threading.Tasks.Task<byte[]> AutoEnhanceAsync(byte[] jpeg, CancellationToken cancellationToken = default);
    }
}
