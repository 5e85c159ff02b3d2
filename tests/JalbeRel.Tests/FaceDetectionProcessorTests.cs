/*
 * Runs both events end to end against the Postgres database named in appsettings.json, a
 * face-recognition API started on a free port, and a temporary image folder. Each test starts from
 * empty tables, seeds rows with Dapper, sends one event through IFaceDetectionHandler, and then
 * reads UserFacemate, BatchParticipants and BatchFaceRecognition, or queries the API through
 * FaceRecognitionHelper. Face images are byte blocks built from a seeded Random, so the same seed
 * always gives the same face. A photo is one or more of these blocks joined together.
 */
using Dapper;
using IncidentReporter.DAL.Models;
using JalbeRel.DAL;
using JalbeRel.DAL.Interfaces;
using JalbeRel.Helpers;
using JalbeRel.Service;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Npgsql;

namespace JalbeRel.Tests;

/// <summary>
/// Both events through the handler, processor, helper and repositories joined as Program joins
/// them, on the test database, with the face-recognition stand-in on a free port.
/// </summary>
public class FaceDetectionProcessorTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own folder, and
    /// DisposeAsync deletes it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    private WebApplication _api = null!;
    private ServiceProvider _services = null!;
    private NpgsqlConnection _db = null!;

    private FaceRecognitionHelper Helper => _services.GetRequiredService<FaceRecognitionHelper>();

    public async Task InitializeAsync()
    {
        // The port is only free when it is checked, and the API binds to it a moment later.
        int port = Wait.FreePort();
        _api = FaceRecognitionApi.FaceApi.Create(["--urls", $"http://127.0.0.1:{port}"]);
        await _api.StartAsync();
        // The in-memory values are added after the JSON file, so they override its BaseUrl and
        // image folder.
        var configuration = new ConfigurationBuilder().AddJsonFile("appsettings.json")
            .AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["FaceRecognition:BaseUrl"] = $"http://127.0.0.1:{port}",
                ["ImageStorage:API_BASE_FOLDER"] = _folder,
            }).Build();
        // Handle resolves the scoped handler from the root provider, so it and its processor live
        // as long as _services does.
        _services = new ServiceCollection()
            .AddSingleton<IConfiguration>(configuration)
            .AddLogging()
            .AddHttpClient()
            .AddSingleton<FaceRecognitionHelper>()
            .AddScoped<IFaceDetectionProcessor, FaceDetectionProcessor>()
            .AddScoped<IFaceDetectionHandler, FaceDetectionHandler>()
            .BuildServiceProvider();
        _db = new NpgsqlConnection(configuration.GetConnectionString("IncidentReporterDB"));
        // RESTART IDENTITY makes the ids count from 1 again in each test, and CASCADE also empties
        // the tables that reference these ones.
        _db.Execute("TRUNCATE Users, UserMultiplePhotos, UserFacemate, CourseBatches, BatchParticipants, BatchFaceRecognition RESTART IDENTITY CASCADE");
    }

    public async Task DisposeAsync()
    {
        await _api.DisposeAsync();
        await _services.DisposeAsync();
        await _db.DisposeAsync();
        // The recursive delete also removes the annotated images written under the folder.
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task UserPhotosRegisterOneApiUserAndMapTheUserToIt()
    {
        int user = AddUser(1);
        int first = AddPhoto(user, Photo("a.jpg", Face(1))), second = AddPhoto(user, Photo("b.jpg", Face(2)));

        // The photo ids go in as a JSON array inside a string, for example "[1,2]".
        Handle("RECOGNIZE_USER_PHOTOS", ("UserId", user), ("StringUserPhotoIds", $"[{first},{second}]"));

        // Two different faces of one user become one API user, the first one, which holds both
        // faces.
        Assert.Equal(1, Mapping(user));
        Assert.Equal(2, JsonConvert.DeserializeObject<List<string>>((await Helper.GetUserPhotosAsync(1))!)!.Count);
    }

    [Fact]
    public async Task GroupPhotoRecordsParticipantsNewcomersAndUnknownFaces()
    {
        int member = AddUser(1), newcomer = AddUser(1);
        Map(member, await Register(Face(1)));
        Map(newcomer, await Register(Face(2)));
        // The photo holds face 1 with its last 100 bytes changed, face 2 exactly, and face 3,
        // which was never registered. They should give a linked existing participant, a newly
        // added participant, and an unrecognised face.
        int batch = AddBatch(1, Photo("group.jpg", Face(1, changed: 100), Face(2), Face(3)));
        int participant = _db.ExecuteScalar<int>(
            "INSERT INTO BatchParticipants (BatchId, UserId, BatchStatus, CreatedBy) VALUES (@batch, @member, 0, 1) RETURNING Id", new { batch, member });

        Handle("BATCH_GROUP_PHOTO_RECOGNITION", ("BatchId", batch));

        int added = _db.ExecuteScalar<int>("SELECT Id FROM BatchParticipants WHERE UserId = @newcomer AND BatchStatus = @status",
            new { newcomer, status = BatchStatus.Accepted });
        var faces = _db.Query<(int?, bool, string)>(
            "SELECT BatchParticipantId, IsRecognized, AnnotatedImagePath FROM BatchFaceRecognition WHERE BatchId = @batch ORDER BY Id", new { batch }).ToList();
        // ORDER BY Id keeps the rows in the same order as the faces in the photo.
        Assert.Equal([(participant, true), (added, true), (null, false)], faces.Select(face => (face.Item1, face.Item2)));
        // Annotated paths are relative to the image folder and must point at files that exist.
        Assert.All(faces, face => Assert.True(face.Item3.StartsWith("participants/") && File.Exists(Path.Combine(_folder, face.Item3))));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task MatchBelowMinScoreOrMappedToAnotherUserRegistersANewApiUser(bool mappedToAnotherUser)
    {
        int user = AddUser(1);
        int apiUser = await Register(Face(1));
        if (mappedToAnotherUser)
            Map(AddUser(1), apiUser);
        // 400 of 1000 bytes changed: the API still matches it, with a score of 0.6.
        int photo = AddPhoto(user, Photo("p.jpg", mappedToAnotherUser ? Face(1) : Face(1, changed: 400)));

        Handle("RECOGNIZE_USER_PHOTOS", ("UserId", user), ("StringUserPhotoIds", $"[{photo}]"));

        // In both cases the existing API user is not reused, so the new registration receives the
        // next API id.
        Assert.Equal(apiUser + 1, Mapping(user));
    }

    [Fact]
    public async Task FailedRecognitionStopsWithoutRegistering()
    {
        int user = AddUser(1);
        // The missing file comes first, so recognition fails before the present photo is reached.
        int missing = AddPhoto(user, "missing.jpg"), present = AddPhoto(user, Photo("p.jpg", Face(1)));

        Handle("RECOGNIZE_USER_PHOTOS", ("UserId", user), ("StringUserPhotoIds", $"[{missing},{present}]"));

        // No mapping row is read as 0, and API user 1 exists with no photos, shown as "[]".
        Assert.Equal(0, Mapping(user));
        Assert.Equal("[]", await Helper.GetUserPhotosAsync(1));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task BatchWritesNothingForAnotherOrganisationsFaceOrWithoutGroupPhoto(bool withGroupPhoto)
    {
        // The face is registered and mapped to a user of organisation 2, while the batch belongs
        // to organisation 1.
        Map(AddUser(2), await Register(Face(1)));
        int batch = AddBatch(1, withGroupPhoto ? Photo("group.jpg", Face(1)) : null);

        Handle("BATCH_GROUP_PHOTO_RECOGNITION", ("BatchId", batch));

        // Both tables must stay empty, so their counts added together must be 0.
        Assert.Equal(0, _db.ExecuteScalar<int>("SELECT (SELECT count(*) FROM BatchFaceRecognition) + (SELECT count(*) FROM BatchParticipants)"));
    }

    [Fact]
    public async Task GetUserPhotosReturnsThePageOfTheUsersFaces()
    {
        int apiUser = await Register(Face(1), Face(2));

        var all = JsonConvert.DeserializeObject<List<string>>((await Helper.GetUserPhotosAsync(apiUser))!)!;
        // Pages start at 1, so page 2 with size 1 is the second face of the full list.
        var second = JsonConvert.DeserializeObject<List<string>>((await Helper.GetUserPhotosAsync(apiUser, page: 2, size: 1))!)!;

        Assert.Equal(2, all.Count);
        Assert.Equal([all[1]], second);
    }

    /// <summary>Random bytes behind a JPEG start marker; the last bytes changed when asked.</summary>
    private static byte[] Face(int seed, int changed = 0)
    {
        // Every face is 1000 bytes long.
        var face = new byte[1000];
        new Random(seed).NextBytes(face);
        face[0] = 0xFF;
        face[1] = 0xD8;
        face[2] = 0xFF;
        // The loop flips the last `changed` bytes and does nothing when changed is 0. For example,
        // changed: 400 alters bytes 600 to 999.
        for (int i = face.Length - changed; i < face.Length; i++)
            face[i] ^= 0x55;
        return face;
    }

    private string Photo(string name, params byte[][] faces)
    {
        // Faces are written one after another into a single file in the order given. The bare name
        // is returned, which is what the database stores.
        File.WriteAllBytes(Path.Combine(_folder, name), faces.SelectMany(face => face).ToArray());
        return name;
    }

    /// <summary>
    /// The faces are saved under a random file name and registered by their absolute path. The API
    /// user id is then read from the JSON reply.
    /// </summary>
    private async Task<int> Register(params byte[][] faces) => JsonConvert.DeserializeObject<RegisterUserFacemateDBO>(
        (await Helper.RegisterFaceAsync(Path.Combine(_folder, Photo($"{Guid.NewGuid()}.jpg", faces)), "someone"))!)!.UserId;

    private int AddUser(int organisation) => _db.ExecuteScalar<int>(
        "INSERT INTO Users (DisplayName, OrganisationId) VALUES ('someone', @organisation) RETURNING Id", new { organisation });

    private int AddPhoto(int user, string path) => _db.ExecuteScalar<int>(
        "INSERT INTO UserMultiplePhotos (UserId, UserImagePath, CreatedBy) VALUES (@user, @path, 1) RETURNING Id", new { user, path });

    private int AddBatch(int organisation, string? groupPhoto) => _db.ExecuteScalar<int>(
        "INSERT INTO CourseBatches (OrganisationId, GroupPhotoPath, ModifiedBy) VALUES (@organisation, @groupPhoto, 1) RETURNING Id",
        new { organisation, groupPhoto });

    private void Map(int user, int apiUser) => _db.Execute(
        "INSERT INTO UserFacemate (TelmevoUserId, FacemateUserId, Status, CreatedBy, CreatedOn, ModifiedBy, ModifiedOn) VALUES (@user, @apiUser, 0, 1, now(), 1, now())",
        new { user, apiUser });

    /// <summary>
    /// Returns 0 when the user has no mapping row.
    /// </summary>
    private int Mapping(int user) =>
        _db.ExecuteScalar<int?>("SELECT FacemateUserId FROM UserFacemate WHERE TelmevoUserId = @user", new { user }) ?? 0;

    /// <summary>
    /// Serialises to the message shape the handler reads, for example
    /// {"EventName":"...","EventArgs":[{"Key":"BatchId","Value":1}]}.
    /// </summary>
    private void Handle(string eventName, params (string Key, object Value)[] args) =>
        _services.GetRequiredService<IFaceDetectionHandler>().HandleMessage(new FakeMessage(JsonConvert.SerializeObject(
            new { EventName = eventName, EventArgs = args.Select(arg => new { arg.Key, arg.Value }) })));
}
