// Stand-in for the vendor's licence server, which can't be had here. It never grants a licence:
// POST license/refresh and license/activate (Bearer) → 401 for an unknown or ended token, else always 403 with a problem detail.
namespace CYRODOR.Stubs;

public static class License
{
    public static void MapLicense(this WebApplication app)
    {
        foreach (var path in new[] { "license/refresh", "license/activate" })
            app.MapPost(path, (HttpContext ctx) => Accounts.User(ctx) is null
                ? Results.Problem(detail: "Sessão encerrada. Entre de novo.", statusCode: 401)
                : Results.Problem(detail: "Licença não disponível neste servidor de testes.", statusCode: 403));
    }
}
