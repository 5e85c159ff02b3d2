// Stand-in for the external face-recognition HTTP API, which can't be had here; real face
// recognition would outgrow its callers. It keeps in memory what it is sent and computes every
// answer from it: an upload is cut into faces before each JPEG start marker (FF D8 FF), each face
// is named from its content, and two faces are alike by the share of equal bytes at equal
// positions, over the longer of the two. Every request must carry the header x-api-key.
using System.Security.Cryptography;

namespace FaceRecognitionApi;

public static class FaceApi
{
    private const double MinLikeness = 0.5;

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        if (builder.Configuration["urls"] == null)
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        var app = builder.Build();
        var faces = new Dictionary<string, byte[]>();
        var users = new Dictionary<int, List<string>>();

        app.Use(async (context, next) =>
        {
            if (string.IsNullOrEmpty(context.Request.Headers["x-api-key"]))
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            else
                await next();
        });

        // Adds the image's faces to the user, or to a new user when no userId is sent.
        app.MapPost("/register", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form.Files["image"] is not { } image)
                return Results.BadRequest("image is missing");
            var names = Keep(faces, await Cut(image));
            lock (faces)
            {
                int userId = int.TryParse(form["userId"], out int id) ? id : users.Keys.DefaultIfEmpty().Max() + 1;
                if (!users.TryGetValue(userId, out var userFaces))
                    users[userId] = userFaces = new List<string>();
                userFaces.AddRange(names);
                return Results.Json(new { userId });
            }
        });

        // For each face, the registered user with the likest face, when alike enough.
        app.MapPost("/recognize", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            if (form.Files["groupPhoto"] is not { } groupPhoto)
                return Results.BadRequest("groupPhoto is missing");
            var identifiedUsers = new List<object>();
            var unidentifiedUsers = new List<string>();
            var names = Keep(faces, await Cut(groupPhoto));
            lock (faces)
            {
                foreach (string name in names)
                {
                    var best = users
                        .SelectMany(user => user.Value.Select(known => (UserId: user.Key, Score: Likeness(faces[name], faces[known]))))
                        .DefaultIfEmpty().MaxBy(match => match.Score);
                    if (best.UserId > 0 && best.Score >= MinLikeness)
                        identifiedUsers.Add(new { userId = best.UserId, score = best.Score, image = name });
                    else
                        unidentifiedUsers.Add(name);
                }
            }
            return Results.Json(new { identifiedUsers, unidentifiedUsers });
        });

        app.MapGet("/images/{name}", (string name) =>
        {
            lock (faces)
                return faces.TryGetValue(name, out var face) ? Results.File(face, "image/jpeg") : Results.NotFound();
        });

        app.MapGet("/user-photos/{userId}", (int userId, int? page, int? size) =>
        {
            lock (faces)
            {
                var names = users.GetValueOrDefault(userId) ?? new List<string>();
                int pageSize = size ?? 10;
                return Results.Json(names.Skip(((page ?? 1) - 1) * pageSize).Take(pageSize).ToList());
            }
        });
        return app;
    }

    private static async Task<List<byte[]>> Cut(IFormFile file)
    {
        using var stream = new MemoryStream();
        await file.CopyToAsync(stream);
        byte[] data = stream.ToArray();
        var starts = Enumerable.Range(1, Math.Max(0, data.Length - 3))
            .Where(i => data[i] == 0xFF && data[i + 1] == 0xD8 && data[i + 2] == 0xFF)
            .Prepend(0).Append(data.Length).ToList();
        return starts.Zip(starts.Skip(1), (start, end) => data[start..end]).ToList();
    }

    private static List<string> Keep(Dictionary<string, byte[]> faces, List<byte[]> cut)
    {
        lock (faces)
            return cut.Select(face =>
            {
                string name = Convert.ToHexString(SHA256.HashData(face))[..16].ToLowerInvariant() + ".jpg";
                faces[name] = face;
                return name;
            }).ToList();
    }

    private static double Likeness(byte[] a, byte[] b) =>
        (double)a.Zip(b).Count(pair => pair.First == pair.Second) / Math.Max(a.Length, b.Length);
}
