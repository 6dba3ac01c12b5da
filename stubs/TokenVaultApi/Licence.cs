// Stand-in for the licence server behind the backend API that the site calls at the setting IP:
// it holds no licence and refuses every upload, whatever it is sent.
namespace TokenVaultApi
{
    public static partial class Backend
    {
        static void MapLicence(WebApplication app)
        {
            Map(app, "/license/get", form => Fail("no licence"));
            Map(app, "/license", form => Fail("licence refused"));
        }
    }
}
