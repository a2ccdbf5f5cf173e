// Stand-in for the Ixroto central server, which is not in this repo. It serves, from memory, the
// routes HttpCentralSyncClient calls. Start it with
//   dotnet run --project stubs/CentralServer -- --urls http://127.0.0.1:5133 \
//       --owner-login owner --owner-password secret [--business <guid>] [--business-name <name>] [--owner-name <name>]
//       [--admin-key <key>]   (the key the admin console sends; without it the /api/admin routes are off)
//       [--portal-supplier-email <e-mail> --portal-supplier-password <password> [--portal-supplier-name <name>]]
// or the environment variables IXROTO_STUB_LOGIN / IXROTO_STUB_PASSWORD / IXROTO_STUB_BUSINESS
// (/ IXROTO_STUB_BUSINESS_NAME / IXROTO_STUB_OWNER_NAME). There is no built-in account.
using Ixroto.Stubs.CentralServer;

WebApplication app;
try
{
    app = CentralServerApp.Build(args);
}
catch (ArgumentException error)
{
    Console.Error.WriteLine(error.Message);
    return 2;
}

app.Run();
return 0;
