// Stand-in for the Ixroto central server, which is not in this repo: the suppliers of the supplier
// portal, accounts of their own kind that sign in by e-mail.
namespace Ixroto.Stubs.CentralServer;

public sealed partial class ServerState
{
    /// <summary>
    /// Creates a supplier of the supplier portal. No client registers one, so it is named at start
    /// (like the first owner). Its account signs in by e-mail; a business of its own, with no
    /// pharmacies and supplier mode on, holds its profile, offers, links and requests, so the
    /// /api/supplier routes serve it as they serve a business in supplier mode.
    /// </summary>
    public Account AddPortalSupplier(string email, string password, string name)
    {
        if (!email.Contains('@')) throw new ArgumentException($"A portal supplier signs in by e-mail, not '{email}'.");
        lock (this)
        {
            var business = new Business { Id = Guid.NewGuid(), Name = name, CreatedAtUtc = Now };
            var account = AddAccount(business.Id, Guid.Empty, email, name, password, UserRole.Owner);
            account.IsPortalSupplier = true;
            business.SupplierEnabled = true;
            business.SupplierProfile = new SupplierProfileDto(Guid.NewGuid(), name, null, null, null, account.UserName, Now);
            Businesses[business.Id] = business;
            return account;
        }
    }
}

public sealed partial class Account
{
    /// <summary>
    /// A supplier of the supplier portal: signs in at /api/supplier/auth/login and may call only the
    /// /api/supplier routes.
    /// </summary>
    public bool IsPortalSupplier { get; set; }
}
