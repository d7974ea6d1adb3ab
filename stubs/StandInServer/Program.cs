// Stand-in for the launcher's sign-in and party server, its download domain and S3, for a try or a
// test on this machine (not the real services). Started as `StandInServer <dataFolder> <port>`, it
// binds to 127.0.0.1 and serves, from the data folder:
//   users.json        [{ "Password", and the UserInfo fields that the login answers }]
//   parties.json      { "parties": [{ "partyID", "partyName", "arenaName", "players": "[Ann][Bob]", "status" }] }
//   sessions.json     { "<email>": { "<game name>": <sessions played> } }
//   games.json        the catalogue, a JSON array of GameDefinition (getgames.php)
//   compatibility.json { "<game name>": { "minlauncher", "maxlauncher" } } (getcompatibility.php)
//   files/            game archives and logos, as plain files (GET and HEAD, with Range)
// It keeps what the launcher sends: party changes in parties.json, session and round uploads as lines
// of received/<endpoint>.jsonl, and S3 objects (PUT /<bucket>/<key>) under s3/<bucket>/<key>.
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

// Requests are answered without checking any signature, unlike S3, which refuses a PUT whose
// Authorization header or aws-chunked chunk signatures do not match.
string dataFolder = Path.GetFullPath(args[0]);
int port = int.Parse(args[1]);
object stateLock = new object();

HttpListener listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Listening on http://127.0.0.1:{port}/ with data from {dataFolder}");

while (true)
{
    HttpListenerContext context = await listener.GetContextAsync();
    _ = Task.Run(() => Handle(context));
}

void Handle(HttpListenerContext context)
{
    HttpListenerRequest request = context.Request;
    HttpListenerResponse response = context.Response;
    try
    {
        byte[] body;
        using (MemoryStream buffer = new MemoryStream())
        {
            request.InputStream.CopyTo(buffer);
            body = buffer.ToArray();
        }
        string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
        Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery}");

        if (request.HttpMethod == "PUT")
        {
            PutObject(request, response, path, body);
            return;
        }

        JsonObject json = body.Length > 0 ? JsonNode.Parse(body) as JsonObject : null;
        switch (path)
        {
            case "/login":
                Login(response, json);
                break;
            case "/sessions":
                Sessions(response, json);
                break;
            case "/parties":
                Parties(response, json);
                break;
            case "/endparty":
            case "/leaveparty":
            case "/partyinprogress":
            case "/resetparty":
            case "/deleteparty":
                ChangeParty(response, path.Substring(1), json);
                break;
            case "/sessionform":
            case "/roundform":
                lock (stateLock)
                {
                    Directory.CreateDirectory(Path.Combine(dataFolder, "received"));
                    File.AppendAllText(Path.Combine(dataFolder, "received", path.Substring(1) + ".jsonl"), JsonNode.Parse(body).ToJsonString() + "\n");
                }
                Answer(response, 200, "{\"success\":true}");
                break;
            case "/getgames.php":
                Answer(response, 200, File.ReadAllText(Path.Combine(dataFolder, "games.json")));
                break;
            case "/getcompatibility.php":
                JsonNode bounds = ReadJson("compatibility.json")[request.QueryString["game"] ?? ""];
                Answer(response, bounds == null ? 404 : 200, bounds?.ToJsonString() ?? "{}");
                break;
            default:
                ServeFile(request, response, path);
                break;
        }
    }
    catch (Exception e)
    {
        Console.WriteLine("Error: " + e.Message);
        Answer(response, 400, JsonSerializer.Serialize(new { error = e.Message }));
    }
}

JsonNode ReadJson(string file)
{
    string fullPath = Path.Combine(dataFolder, file);
    return File.Exists(fullPath) ? JsonNode.Parse(File.ReadAllText(fullPath)) : new JsonObject();
}

void Answer(HttpListenerResponse response, int status, string text)
{
    byte[] bytes = Encoding.UTF8.GetBytes(text);
    response.StatusCode = status;
    response.ContentType = "application/json";
    response.ContentLength64 = bytes.Length;
    response.OutputStream.Write(bytes);
    response.Close();
}

JsonObject FindUser(Func<JsonObject, bool> match)
{
    return ReadJson("users.json").AsArray().OfType<JsonObject>().FirstOrDefault(match);
}

string Text(JsonNode node, string name)
{
    return node?[name]?.ToString();
}

void Login(HttpListenerResponse response, JsonObject json)
{
    JsonObject user = FindUser(u => Text(u, "Email") == Text(json, "email") && Text(u, "Password") == Text(json, "password"));
    if (user == null)
    {
        Answer(response, 401, "{\"error\":\"wrong email or password\"}");
        return;
    }
    user.Remove("Password");
    Answer(response, 200, user.ToJsonString());
}

void Sessions(HttpListenerResponse response, JsonObject json)
{
    string email = Text(json, "email");
    if (FindUser(u => Text(u, "Email") == email && Text(u, "SessionKey") == Text(json, "sessionkey")) == null)
    {
        Answer(response, 401, "{\"error\":\"unknown session\"}");
        return;
    }
    JsonNode count = ReadJson("sessions.json")[email]?[Text(json, "gamename") ?? ""];
    Answer(response, 200, "{\"sessions\":" + (count?.ToJsonString() ?? "0") + "}");
}

bool ArenaSession(JsonObject json)
{
    return FindUser(u => Text(u, "ArenaName") == Text(json, "arena") && Text(u, "SessionKey") == Text(json, "sessionkey")) != null;
}

void Parties(HttpListenerResponse response, JsonObject json)
{
    if (!ArenaSession(json))
    {
        Answer(response, 401, "{\"error\":\"unknown session\"}");
        return;
    }
    JsonArray parties = new JsonArray();
    lock (stateLock)
    {
        foreach (JsonNode party in ReadJson("parties.json")["parties"]?.AsArray() ?? new JsonArray())
        {
            if (Text(party, "arenaName") == Text(json, "arena") && Text(party, "status") != "ended")
            {
                parties.Add(party.DeepClone());
            }
        }
    }
    Answer(response, 200, new JsonObject { ["parties"] = parties }.ToJsonString());
}

/// End, leave (one player), in progress, reset (back to open) and delete change the party of that id
/// in the caller's arena.
void ChangeParty(HttpListenerResponse response, string change, JsonObject json)
{
    if (!ArenaSession(json))
    {
        Answer(response, 401, "{\"error\":\"unknown session\"}");
        return;
    }
    lock (stateLock)
    {
        JsonNode all = ReadJson("parties.json");
        JsonArray parties = all["parties"]?.AsArray() ?? new JsonArray();
        JsonNode party = parties.FirstOrDefault(p => Text(p, "partyID") == Text(json, "partyid") && Text(p, "arenaName") == Text(json, "arena"));
        if (party == null)
        {
            Answer(response, 404, "{\"error\":\"no such party\"}");
            return;
        }
        switch (change)
        {
            case "endparty":
                party["status"] = "ended";
                break;
            case "partyinprogress":
                party["status"] = "inprogress";
                break;
            case "resetparty":
                party["status"] = "open";
                break;
            case "leaveparty":
                party["players"] = (Text(party, "players") ?? "").Replace("[" + Text(json, "player") + "]", "");
                break;
            case "deleteparty":
                parties.Remove(party);
                break;
        }
        // Written aside and moved into place, so that a reader never sees a half-written file.
        File.WriteAllText(Path.Combine(dataFolder, "parties.json.new"), all.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        File.Move(Path.Combine(dataFolder, "parties.json.new"), Path.Combine(dataFolder, "parties.json"), true);
    }
    Answer(response, 200, "{\"success\":true}");
}

/// S3's PutObject: the body, aws-chunked when the client streams it signed, is kept as s3/<bucket>/<key>.
void PutObject(HttpListenerRequest request, HttpListenerResponse response, string path, byte[] body)
{
    if ((request.Headers["x-amz-content-sha256"] ?? "").StartsWith("STREAMING-") || (request.Headers["Content-Encoding"] ?? "").Contains("aws-chunked"))
    {
        body = DecodeAwsChunked(body);
    }
    string target = Path.GetFullPath(Path.Combine(dataFolder, "s3", path.TrimStart('/')));
    if (!target.StartsWith(Path.Combine(dataFolder, "s3") + Path.DirectorySeparatorChar))
    {
        Answer(response, 400, "{\"error\":\"bad key\"}");
        return;
    }
    // Any bucket name is accepted and its folder is created on the first PUT, whereas S3 answers
    // NoSuchBucket for a bucket that does not exist.
    Directory.CreateDirectory(Path.GetDirectoryName(target));
    File.WriteAllBytes(target, body);
    response.Headers["ETag"] = "\"" + Convert.ToHexStringLower(System.Security.Cryptography.MD5.HashData(body)) + "\"";
    Answer(response, 200, "");
}

/// Each chunk is "<hex size>;chunk-signature=...\r\n<data>\r\n", ending with a chunk of size 0.
byte[] DecodeAwsChunked(byte[] body)
{
    using MemoryStream data = new MemoryStream();
    int position = 0;
    while (position < body.Length)
    {
        int lineEnd = Array.IndexOf(body, (byte)'\n', position);
        string header = Encoding.ASCII.GetString(body, position, lineEnd - position).TrimEnd('\r');
        int size = Convert.ToInt32(header.Split(';')[0], 16);
        if (size == 0)
        {
            break;
        }
        data.Write(body, lineEnd + 1, size);
        position = lineEnd + 1 + size + 2;
    }
    return data.ToArray();
}

/// Plain files under files/, with HEAD and a "bytes=start-[end]" Range.
void ServeFile(HttpListenerRequest request, HttpListenerResponse response, string path)
{
    string filesFolder = Path.Combine(dataFolder, "files");
    string file = Path.GetFullPath(Path.Combine(filesFolder, path.TrimStart('/')));
    if (!file.StartsWith(filesFolder + Path.DirectorySeparatorChar) || !File.Exists(file) || (request.HttpMethod != "GET" && request.HttpMethod != "HEAD"))
    {
        Answer(response, 404, "{\"error\":\"not found\"}");
        return;
    }

    long length = new FileInfo(file).Length;
    long start = 0;
    long end = length - 1;
    string range = request.Headers["Range"];
    if (range != null && range.StartsWith("bytes="))
    {
        string[] bounds = range.Substring(6).Split('-');
        // A suffix range such as "bytes=-500" leaves the first bound empty, so long.Parse throws
        // and Handle answers 400, where an HTTP server following the range standard sends the last
        // 500 bytes. A list such as "bytes=0-1,5-6" throws the same way on "1,5".
        start = long.Parse(bounds[0]);
        end = bounds[1] == "" ? end : Math.Min(long.Parse(bounds[1]), end);
        if (start >= length)
        {
            response.Headers["Content-Range"] = $"bytes */{length}";
            Answer(response, 416, "");
            return;
        }
        response.StatusCode = 206;
        response.Headers["Content-Range"] = $"bytes {start}-{end}/{length}";
    }
    response.Headers["Accept-Ranges"] = "bytes";
    response.ContentType = "application/octet-stream";
    response.ContentLength64 = end - start + 1;
    if (request.HttpMethod == "GET")
    {
        using FileStream stream = File.OpenRead(file);
        stream.Position = start;
        byte[] buffer = new byte[81920];
        long left = end - start + 1;
        int read;
        while (left > 0 && (read = stream.Read(buffer, 0, (int)Math.Min(buffer.Length, left))) > 0)
        {
            response.OutputStream.Write(buffer, 0, read);
            left -= read;
        }
    }
    response.Close();
}
