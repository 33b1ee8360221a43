// Stand-in for the maker's update server, which is not part of this repository: it offers one file
// as one version, with only the two requests that UpdateCheckService makes.
// Start: dotnet run --project stubs/UpdateServer -- <url> <version> <file> [notes]
using System.Security.Cryptography;

namespace UpdateServer;

public static class Program
{
    public static async Task Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("Aufruf: dotnet run --project stubs/UpdateServer -- <url> <version> <datei> [notes]");
            Environment.ExitCode = 2;
            return;
        }
        var app = await StartAsync(args[0], args[1], args[2], args.Length > 3 ? args[3] : null);
        await app.WaitForShutdownAsync();
    }

    /// <summary>
    /// Starts the stand-in on <paramref name="url"/> (port 0 picks a free one) and returns it
    /// running; its Urls hold the bound address.
    /// </summary>
    public static async Task<WebApplication> StartAsync(string url, string version, string file, string? notes = null)
    {
        var angeboten = Version.Parse(version);
        var fileName = Path.GetFileName(file);
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        var app = builder.Build();

        app.MapGet("/update/latest", (string? currentVersion, HttpRequest request) =>
            Version.TryParse(currentVersion, out var aktuell) && angeboten > aktuell
                ? Results.Json(new
                {
                    updateAvailable = true,
                    version,
                    fileName,
                    downloadUrl = $"{request.Scheme}://{request.Host}/update/download",
                    // Hashed at each request, so the answer fits the file as it is now.
                    sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file))).ToLowerInvariant(),
                    notes
                })
                : Results.Json(new { updateAvailable = false }));
        app.MapGet("/update/download", () => Results.File(Path.GetFullPath(file), "application/octet-stream", fileName));

        await app.StartAsync();
        return app;
    }
}
