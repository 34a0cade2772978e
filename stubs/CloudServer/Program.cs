// Stand-in for the cloud that the program shares files, links and QR codes through and takes its
// software updates from; the hosts in the program's code are placeholders and the real servers
// can't be had. It answers the calls the program makes: the share list, the cache check by hash,
// the file upload, the row settings, QR recognition, the version query and the package download.
// Each device's records and uploaded files are kept in a folder (cloud-data, or --data <folder>);
// the version query offers the newest package placed in its updates folder as <version>.exe.
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SkiaSharp;
using ZXing;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var data = Path.GetFullPath(builder.Configuration["data"] ?? "cloud-data");
var updates = Path.Combine(data, "updates");
var gate = new object();
const string ListKey = "YOUR_UPLOAD_KEY";
const string RowKey = "UPLOAD_SIGNING_KEY_PLACEHOLDER";
const string UpdaterKey = "UPDATER_SECRET_KEY";

// The share list, and the cache check, which carries the device after a double slash: /ul//<device>.
app.MapGet("/ul/{**device}", (HttpRequest req, string device) =>
{
    if (string.IsNullOrEmpty(device))
    {
        var list = Signed(req, ListKey);
        return list == null ? Results.Unauthorized() : Json(Records(list["d"]).Where(r => !Expired(r)).OrderBy(r => r.Index));
    }
    var p = Signed(req, RowKey);
    if (p == null)
        return Results.Unauthorized();
    var earlier = Path.Combine(Folder(p["d"]), "files", Path.GetFileName(p["h"]));
    var file = Directory.Exists(earlier) ? Directory.GetFiles(earlier).FirstOrDefault() : null;
    return file == null ? Results.NotFound() : Json(Keep(FileRecord(req, p, file)));
});

// The file upload, and the settings of a row, posted to /ul//<device>.
app.MapPost("/ul/{**device}", async (HttpRequest req, string device) =>
{
    var p = Signed(req, RowKey);
    if (p == null)
        return Results.Unauthorized();
    if (string.IsNullOrEmpty(device))
    {
        var form = await req.ReadFormAsync();
        var upload = form.Files["file"];
        if (upload == null || upload.Length == 0)
            return Results.BadRequest();
        using var content = new MemoryStream();
        await upload.CopyToAsync(content);
        var bytes = content.ToArray();
        // The hash the program sends: the first 8 bytes of MD5(vender and device, then the file).
        var hash = BinaryPrimitives.ReadUInt64BigEndian(MD5.HashData([.. Encoding.UTF8.GetBytes(p["v"] + p["d"]), .. bytes]));
        var folder = Directory.CreateDirectory(Path.Combine(Folder(p["d"]), "files", hash.ToString()));
        var file = Path.Combine(folder.FullName, Path.GetFileName(upload.FileName));
        await File.WriteAllBytesAsync(file, bytes);
        var record = FileRecord(req, p, file);
        record.Remark = form["remark"].ToString();
        return Json(Keep(record));
    }
    var row = await JsonSerializer.DeserializeAsync<CloudFile>(req.Body);
    row.Index = uint.Parse(p["i"]);
    Terms(row, p);
    // A password share keeps the 4-character code the user typed, or gets a pickup code.
    if (!row.Password)
        row.Code = "";
    else if (row.Code.Length != 4)
        row.Code = PickupCode();
    return Json(Keep(row));
});

// QR recognition: the text of the code in the uploaded image.
app.MapPost("/recognize/", async (HttpRequest req) =>
{
    var p = Signed(req, RowKey);
    if (p == null)
        return Results.Unauthorized();
    var image = (await req.ReadFormAsync()).Files["qrcode"];
    if (image == null)
        return Results.BadRequest();
    using var stream = image.OpenReadStream();
    using var bitmap = SKBitmap.Decode(stream);
    Result result = null;
    if (bitmap != null)
    {
        using var bgra = bitmap.Copy(SKColorType.Bgra8888);
        var source = new RGBLuminanceSource(bgra.Bytes, bgra.Width, bgra.Height, RGBLuminanceSource.BitmapFormat.BGRA32);
        result = new BarcodeReaderGeneric { Options = { TryHarder = true, PossibleFormats = [BarcodeFormat.QR_CODE] } }.Decode(source);
    }
    return Json(result == null
        ? new CloudFile { Index = uint.Parse(p["i"]), Error = 1, Message = "no QR code found" }
        : new CloudFile { Index = uint.Parse(p["i"]), Type = 2, Url = result.Text });
});

// The version query: the newest package in the updates folder, with its MD5 and where to get it.
app.MapGet("/updater/version", (HttpRequest req, string target) =>
{
    if (Signed(req, UpdaterKey) == null)
        return Results.Unauthorized();
    var newest = (Directory.Exists(updates) ? Directory.GetFiles(updates, "*.exe") : [])
        .Select(f => (File: f, Version: Version.TryParse(Path.GetFileNameWithoutExtension(f), out var v) && v.Revision >= 0 ? v : null))
        .Where(f => f.Version != null).MaxBy(f => f.Version);
    if (newest.File == null)
        return Results.NotFound();
    return Json(new
    {
        Target = target,
        Version = newest.Version.ToString(),
        MD5 = Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(newest.File))),
        Url = $"{req.Scheme}://{req.Host}/updates/{Path.GetFileName(newest.File)}",
        Description = "",
        Model = "",
        Vender = "",
    });
});

app.MapGet("/updates/{name}", (string name) =>
{
    var file = Path.Combine(updates, Path.GetFileName(name));
    return File.Exists(file) ? Results.File(file, "application/octet-stream") : Results.NotFound();
});

// A shared file, while a record that has not expired points at it.
app.MapGet("/f/{device}/{hash}/{name}", (string device, string hash, string name) =>
{
    var file = Path.Combine(Folder(device), "files", Path.GetFileName(hash), Path.GetFileName(name));
    var shared = Records(device).Any(r => r.Type == 0 && !Expired(r) && r.Name == name && r.Url.Contains($"/f/{device}/{hash}/"));
    return shared && File.Exists(file) ? Results.File(file, "application/octet-stream", name) : Results.NotFound();
});

app.Run("http://127.0.0.1:5280");

// The Authorization header: Base64 of the 20-byte HMAC-SHA1 of the parameters, then the parameters.
static Dictionary<string, string> Signed(HttpRequest req, string key)
{
    try
    {
        var token = Convert.FromBase64String(req.Headers.Authorization.ToString());
        var message = token[20..];
        if (!HMACSHA1.HashData(Encoding.UTF8.GetBytes(key), message).SequenceEqual(token[..20]))
            return null;
        return Encoding.UTF8.GetString(message).Split('&').Select(pair => pair.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair.Length > 1 ? pair[1] : "");
    }
    catch (Exception e) when (e is System.FormatException || e is ArgumentOutOfRangeException)
    {
        return null;
    }
}

static ulong Now() => (ulong)DateTimeOffset.UtcNow.ToUnixTimeSeconds();

// Only shared files expire.
static bool Expired(CloudFile record) => record.Type == 0 && record.Expired > 0 && record.Expired < Now();

static string PickupCode() => RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 4);

static IResult Json(object value) => Results.Text(JsonSerializer.Serialize(value), "application/json; charset=utf-8");

string Folder(string device) => Path.Combine(data, Path.GetFileName(device));

List<CloudFile> Records(string device)
{
    var file = Path.Combine(Folder(device), "records.json");
    lock (gate)
        return File.Exists(file) ? JsonSerializer.Deserialize<List<CloudFile>>(File.ReadAllText(file)) : [];
}

// Stores the record in its row's slot, in place of what the slot held.
CloudFile Keep(CloudFile record)
{
    lock (gate)
    {
        var records = Records(record.Device);
        records.RemoveAll(r => r.Index == record.Index);
        records.Add(record);
        Directory.CreateDirectory(Folder(record.Device));
        File.WriteAllText(Path.Combine(Folder(record.Device), "records.json"), JsonSerializer.Serialize(records));
    }
    return record;
}

// The row's record of a stored file, on the terms the request asks for.
CloudFile FileRecord(HttpRequest req, Dictionary<string, string> p, string file)
{
    var name = Path.GetFileName(file);
    var hash = Path.GetFileName(Path.GetDirectoryName(file));
    var record = new CloudFile
    {
        Index = uint.Parse(p["i"]),
        Name = name,
        Remark = Path.GetFileNameWithoutExtension(name),
        Size = (uint)new FileInfo(file).Length,
        Url = $"{req.Scheme}://{req.Host}/f/{Uri.EscapeDataString(p["d"])}/{hash}/{Uri.EscapeDataString(name)}",
    };
    Terms(record, p);
    record.Code = record.Password ? PickupCode() : "";
    return record;
}

// The device, expiry, password and share flags of the Authorization header.
static void Terms(CloudFile record, Dictionary<string, string> p)
{
    record.Device = p["d"];
    record.Duration = uint.Parse(p["e"]);
    record.Expired = record.Type == 0 ? Now() + record.Duration : 0;
    record.Password = p["p"] == "1";
    record.Share = p["s"] == "1";
    record.TimeStamp = Now();
}

// A share record, as the program's CloudFile reads and writes it.
class CloudFile
{
    public string Code { get; set; } = "";
    public string Device { get; set; } = "";
    public uint Duration { get; set; }
    public int Error { get; set; }
    public ulong Expired { get; set; }
    public uint Index { get; set; }
    public string Message { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Password { get; set; }
    public string Remark { get; set; } = "";
    public bool Share { get; set; }
    public uint Size { get; set; }
    public ulong TimeStamp { get; set; }
    public uint Type { get; set; }
    public string Url { get; set; } = "";
}
