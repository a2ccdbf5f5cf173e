/*
 * Wraps the supply-mode HTTP endpoints: turning supply mode on and off, the supplier profile,
 * catalog offers, invite links, supply and external orders, external recipients, marketplace
 * suppliers and orders, store contacts, and incoming marketplace requests. Reads go through
 * ApiClient.GetAsync and return typed DTOs. Writes go through the private SendAsync and hand back
 * the raw HttpResponseMessage, so the caller checks the status and disposes the response. The
 * supply-mode status is also kept in Preferences: GetModeAsync and ReadStatusAsync write it
 * through UpdateCache, and CachedEnabled and CachedStatus read it back without the network.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Ixroto.Application.Suppliers;

namespace Ixroto.Owner.Android
{
    /// <summary>
    /// Cabinet-side of supply mode: enable/disable per store, profile edit, and the supplier catalog
    /// CRUD.
    /// </summary>
    public sealed class SupplyService
    {
        /// <summary>
        /// Preference keys shared by the cache getters and UpdateCache. Renaming either one orphans
        /// values already stored on the device.
        /// </summary>
        public const string ModeEnabledKey = "supply_mode_enabled";
        public const string ProfileJsonKey = "supply_profile_json";

        private readonly ApiClient api;

        public SupplyService(ApiClient api)
        {
            this.api = api;
        }

        /// <summary>Cached "is supply mode on" flag.</summary>
        public bool CachedEnabled => Preferences.Default.Get(ModeEnabledKey, false);

        /// <summary>Cached supply-mode status JSON, or null if never fetched.</summary>
        public SupplierModeStatusDto? CachedStatus
        {
            // Returns null both when nothing has been stored and when the stored JSON no longer
            // deserializes, for example after the DTO shape changes. A stale cache is never an
            // exception.
            get
            {
                var json = Preferences.Default.Get(ProfileJsonKey, string.Empty);
                if (string.IsNullOrWhiteSpace(json)) return null;
                try { return JsonSerializer.Deserialize<SupplierModeStatusDto>(json, ApiClient.JsonOptions); }
                catch { return null; }
            }
        }

        /// <summary>
        /// The boolean flag is written before the JSON. If serialization throws, CachedEnabled is
        /// still updated while CachedStatus keeps its older value.
        /// </summary>
        public void UpdateCache(SupplierModeStatusDto status)
        {
            Preferences.Default.Set(ModeEnabledKey, status.Enabled);
            try { Preferences.Default.Set(ProfileJsonKey, JsonSerializer.Serialize(status, ApiClient.JsonOptions)); }
            catch { }
        }

        /// <summary>Re-pulls the supply status from the server and updates the local cache.
        /// Swallows every error, so callers can await it without try/catch.</summary>
        public async System.Threading.Tasks.Task RefreshModeCacheAsync()
        {
            // Errors are discarded, and the result is not used. Its only effect is the cache
            // update inside GetModeAsync when the server returns a status.
            try { await GetModeAsync(); }
            catch { }
        }

        public async Task<SupplierModeStatusDto?> GetModeAsync()
        {
            // A null result leaves the cached flag and profile untouched, so CachedEnabled keeps
            // its last known value.
            var status = await api.GetAsync<SupplierModeStatusDto>("/api/erp/supplier-mode");
            if (status is not null) UpdateCache(status);
            return status;
        }

        public Task<HttpResponseMessage> EnableModeAsync(EnableSupplierModeRequest request)
            => SendAsync(HttpMethod.Post, "/api/erp/supplier-mode/enable", request);

        public Task<HttpResponseMessage> DisableModeAsync()
            => SendAsync(HttpMethod.Post, "/api/erp/supplier-mode/disable");

        /// <summary>Edit profile without changing role: PUT /api/supplier/profile.</summary>
        public Task<HttpResponseMessage> UpdateProfileAsync(EnableSupplierModeRequest request)
            => SendAsync(HttpMethod.Put, "/api/supplier/profile", request);

        /// <summary>Shared helper: parses supply status out of an enable/disable/profile response and refreshes the cache.</summary>
        public async Task<SupplierModeStatusDto?> ReadStatusAsync(HttpResponseMessage response)
        {
            try
            {
                // The body is read whatever the status code. Any read or deserialization failure
                // returns null and skips the cache update.
                var status = await response.Content.ReadFromJsonAsync<SupplierModeStatusDto>(ApiClient.JsonOptions);
                if (status is not null) UpdateCache(status);
                return status;
            }
            catch { return null; }
        }

        /// <summary>
        /// List reads return whatever ApiClient.GetAsync gives, including null, so callers must
        /// handle a null list.
        /// </summary>
        public Task<List<SupplyCatalogOfferDto>?> GetCatalogAsync()
            => api.GetAsync<List<SupplyCatalogOfferDto>>("/api/supplier/catalog");

        public Task<HttpResponseMessage> CreateCatalogOfferAsync(SupplyCatalogOfferUpsertRequest request)
            => SendAsync(HttpMethod.Post, "/api/supplier/catalog", request);

        public Task<HttpResponseMessage> UpdateCatalogOfferAsync(Guid offerId, SupplyCatalogOfferUpsertRequest request)
            => SendAsync(HttpMethod.Put, $"/api/supplier/catalog/{offerId}", request);

        public Task<HttpResponseMessage> DeleteCatalogOfferAsync(Guid offerId)
            => SendAsync(HttpMethod.Delete, $"/api/supplier/catalog/{offerId}");

        public Task<List<SupplyLinkDto>?> GetLinksAsync()
            => api.GetAsync<List<SupplyLinkDto>>("/api/supplier/links");

        /// <summary>
        /// The invite code is sent in a request body rather than in the path, so it needs no URL
        /// escaping.
        /// </summary>
        public Task<HttpResponseMessage> RedeemInviteAsync(string inviteCode)
            => SendAsync(HttpMethod.Post, "/api/supplier/links", new RedeemSupplyInviteRequest(inviteCode));

        /// <summary>
        /// Several state changes, such as revoke, cancel, confirm and deliver, POST with no body.
        /// SendAsync then leaves Content unset.
        /// </summary>
        public Task<HttpResponseMessage> RevokeLinkAsync(Guid linkId)
            => SendAsync(HttpMethod.Post, $"/api/supplier/links/{linkId}/revoke");

        /// <summary>
        /// The paged endpoints take limit and offset as plain query values, with a default of the
        /// first 100 rows. The next page is offset 100, then 200.
        /// </summary>
        public Task<List<SupplyOrderDto>?> GetOrdersAsync(int limit = 100, int offset = 0)
            => api.GetAsync<List<SupplyOrderDto>>($"/api/supplier/orders?limit={limit}&offset={offset}");

        public Task<HttpResponseMessage> CreateOrderAsync(CreateSupplyOrderRequest request)
            => SendAsync(HttpMethod.Post, "/api/supplier/orders", request);

        public Task<HttpResponseMessage> CancelOrderAsync(Guid orderId)
            => SendAsync(HttpMethod.Post, $"/api/supplier/orders/{orderId}/cancel");

        public Task<List<ExternalRecipientDto>?> GetExternalRecipientsAsync()
            => api.GetAsync<List<ExternalRecipientDto>>("/api/supplier/external-recipients");

        public Task<HttpResponseMessage> CreateExternalRecipientAsync(ExternalRecipientUpsertRequest request)
            => SendAsync(HttpMethod.Post, "/api/supplier/external-recipients", request);

        public Task<HttpResponseMessage> UpdateExternalRecipientAsync(Guid recipientId, ExternalRecipientUpsertRequest request)
            => SendAsync(HttpMethod.Put, $"/api/supplier/external-recipients/{recipientId}", request);

        public Task<List<ExternalOrderDto>?> GetExternalOrdersAsync(int limit = 100, int offset = 0)
            => api.GetAsync<List<ExternalOrderDto>>($"/api/supplier/external-orders?limit={limit}&offset={offset}");

        public Task<HttpResponseMessage> CreateExternalOrderAsync(CreateExternalOrderRequest request)
            => SendAsync(HttpMethod.Post, "/api/supplier/external-orders", request);

        /// <summary>Marks an external order as delivered.</summary>
        public Task<HttpResponseMessage> DeliverExternalOrderAsync(Guid orderId)
            => SendAsync(HttpMethod.Post, $"/api/supplier/external-orders/{orderId}/deliver");

        /// <summary>Cancels an external order.</summary>
        public Task<HttpResponseMessage> CancelExternalOrderAsync(Guid orderId)
            => SendAsync(HttpMethod.Post, $"/api/supplier/external-orders/{orderId}/cancel");

        public Task<List<MarketplaceSupplierDto>?> GetMarketplaceSuppliersAsync()
            => api.GetAsync<List<MarketplaceSupplierDto>>("/api/erp/marketplace/suppliers");

        public Task<List<SupplyCatalogOfferDto>?> GetMarketplaceSupplierOffersAsync(Guid supplierId)
            => api.GetAsync<List<SupplyCatalogOfferDto>>($"/api/erp/marketplace/suppliers/{supplierId}/offers");

        public Task<HttpResponseMessage> CreateMarketplaceOrderAsync(CreateMarketplaceOrderRequest request)
            => SendAsync(HttpMethod.Post, "/api/erp/marketplace/orders", request);

        public Task<List<MarketplaceOrderDto>?> GetMarketplaceOrdersAsync(int limit = 100, int offset = 0)
            => api.GetAsync<List<MarketplaceOrderDto>>($"/api/erp/marketplace/orders?limit={limit}&offset={offset}");

        public Task<HttpResponseMessage> CancelMarketplaceOrderAsync(Guid orderId)
            => SendAsync(HttpMethod.Post, $"/api/erp/marketplace/orders/{orderId}/cancel");

        // ----- Store contact (buyer side) -----

        public Task<StoreContactDto?> GetStoreContactAsync(Guid storeId)
            => api.GetAsync<StoreContactDto>($"/api/erp/store-contact?storeId={storeId}");

        public Task<HttpResponseMessage> UpdateStoreContactAsync(Guid storeId, UpdateStoreContactRequest request)
            => SendAsync(HttpMethod.Put, $"/api/erp/store-contact/{storeId}", request);

        // ----- Supplier marketplace requests (supplier side) -----

        public Task<List<MarketplaceOrderDto>?> GetMarketplaceRequestsAsync(int limit = 100, int offset = 0)
            => api.GetAsync<List<MarketplaceOrderDto>>($"/api/supplier/marketplace/requests?limit={limit}&offset={offset}");

        public Task<MarketplaceBadgeDto?> GetMarketplaceBadgeAsync()
            => api.GetAsync<MarketplaceBadgeDto>("/api/supplier/marketplace/requests/badge");

        public Task<HttpResponseMessage> ConfirmMarketplaceRequestAsync(Guid orderId)
            => SendAsync(HttpMethod.Post, $"/api/supplier/marketplace/requests/{orderId}/confirm");

        public Task<HttpResponseMessage> DeclineMarketplaceRequestAsync(Guid orderId, DeclineMarketplaceOrderRequest request)
            => SendAsync(HttpMethod.Post, $"/api/supplier/marketplace/requests/{orderId}/decline", request);

        /// <summary>
        /// The request is disposed when this method returns, which is after the await has
        /// completed. The response is not disposed and belongs to the caller. The body is
        /// serialized with its runtime type, so a value typed as object still writes all of its
        /// properties.
        /// </summary>
        private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body = null)
        {
            using var request = api.AuthorizedRequest(method, path);
            if (body is not null)
                request.Content = JsonContent.Create(body, body.GetType(), options: ApiClient.JsonOptions);
            return await ApiClient.Http.SendAsync(request);
        }
    }
}
