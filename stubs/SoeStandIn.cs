// Stand-in for the ArcGIS Server side that the query operation calls: not the real server, a
// small HttpListener on 127.0.0.1 that gives tokens for one account and answers as a Server
// Object Extension operation would.
// Start: dotnet run --file stubs/SoeStandIn.cs -- <prefix, e.g. http://127.0.0.1:8091/> <username> <password>
// <prefix>.../sharing/rest/generateToken: username, password -> {"token": ...}, a fresh random
//   token for the account given at start, an error JSON for any other.
// any other path: the SOE operation; with a token that it gave, a JSON object of the parameters
//   that it received (query string and form), else {"error": {"code": 499, "message": "Token Required"}}.
#:property PublishAot=false
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;

var listener = new HttpListener();
listener.Prefixes.Add(args[0]);
listener.Start();
Console.WriteLine("SOE stand-in listening on " + args[0]);
var tokens = new ConcurrentDictionary<string, bool>();
while (true)
{
    var ctx = listener.GetContext();
    var parametri = HttpUtility.ParseQueryString(ctx.Request.Url!.Query);
    if (ctx.Request.HasEntityBody)
        using (var reader = new StreamReader(ctx.Request.InputStream))
            parametri.Add(HttpUtility.ParseQueryString(reader.ReadToEnd()));
    object risposta;
    if (ctx.Request.Url.AbsolutePath.EndsWith("/sharing/rest/generateToken"))
    {
        if (parametri["username"] == args[1] && parametri["password"] == args[2])
        {
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            tokens[token] = true;
            risposta = new { token, expires = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeMilliseconds(), ssl = false };
        }
        else
            risposta = new { error = new { code = 400, message = "Unable to generate token.", details = new[] { "Invalid username or password." } } };
    }
    else if (parametri["token"] != null && tokens.ContainsKey(parametri["token"]!))
        risposta = parametri.AllKeys.Where(k => k != null && k != "token").ToDictionary(k => k!, k => parametri[k]);
    else
        risposta = new { error = new { code = 499, message = "Token Required", details = Array.Empty<string>() } };
    var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(risposta));
    ctx.Response.ContentType = "application/json; charset=utf-8";
    ctx.Response.OutputStream.Write(body);
    ctx.Response.Close();
}
