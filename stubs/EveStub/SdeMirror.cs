// 替身 SDE 镜像：/dump/latest/mysql_tables/{表}.sql.gz，把 EveStubData/sde/ 里的 mysqldump 文本现场 gzip 后返回。
using System.IO.Compression;

namespace EveStub;

internal static class SdeMirror
{
    public static void Map(WebApplication app, string sdeDir)
    {
        app.MapMethods("/dump/latest/mysql_tables/{file}", ["GET", "HEAD"], (string file) =>
        {
            var path = Path.Combine(sdeDir, Path.GetFileName(file).Replace(".sql.gz", ".sql"));
            if (!file.EndsWith(".sql.gz", StringComparison.Ordinal) || !File.Exists(path)) return Results.NotFound();
            using var buffer = new MemoryStream();
            using (var gzip = new GZipStream(buffer, CompressionLevel.Optimal, leaveOpen: true))
                gzip.Write(File.ReadAllBytes(path));
            return Results.File(buffer.ToArray(), "application/gzip", lastModified: File.GetLastWriteTimeUtc(path));
        });
    }
}
