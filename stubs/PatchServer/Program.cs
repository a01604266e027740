// Patch server replacement (stub): the real patch server can't be had here. Serves the manifest of a
// folder as it is at each request, and the folder's files under /files/.
// Usage: PatchServer <folder> <version> --urls http://127.0.0.1:5080
using System.Security.Cryptography;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.FileProviders.Physical;

var root = Path.GetFullPath(args[0]);
var version = args[1];
var app = WebApplication.CreateBuilder(args[2..]).Build();

app.MapGet("/manifest.json", (HttpRequest request) => new
{
    version,
    base_url = $"{request.Scheme}://{request.Host}/files",
    launch_exe = "TantraEternal.exe",
    files = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Select(file => new
    {
        path = Path.GetRelativePath(root, file).Replace(Path.DirectorySeparatorChar, '/'),
        size = new FileInfo(file).Length,
        sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file))),
    }),
});

app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(root, ExclusionFilters.None),
    RequestPath = "/files",
    ServeUnknownFileTypes = true,
});

app.Run();
