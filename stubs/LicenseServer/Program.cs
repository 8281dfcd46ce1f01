// Stand-in for the plug-in maker's licence server: a tiny HTTP program that refuses every request (no licence, no trial).
// Start it with: dotnet run --project stubs/LicenseServer -- --urls http://127.0.0.1:5090
RefusingLicenseServer.Build(args).Run();

public static class RefusingLicenseServer
{
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.Create(args);
        app.Run(async context =>
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            await context.Response.WriteAsJsonAsync(new
            {
                status = "NotRegistered",
                error = $"The licence server refused the request ({context.Request.Path}): no licence or trial is granted."
            });
        });
        return app;
    }
}
