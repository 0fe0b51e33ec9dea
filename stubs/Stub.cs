// A plain stand-in for the community's account service and release site, so that the launcher can
// run and be tested on this machine; it is not the real service. Accounts, codes and sessions live
// in memory and are gone when it stops; each code the service would email is printed on the
// console instead. Releases are read from a folder and signed with the project's private key.
//
//     mono cydeza-stub.exe <port> [<releases folder>]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

internal static class Stub
{
    private sealed class Account
    {
        internal string Id, Email, Password, RequestId, Code, ResetCode;
        internal bool Verified;
    }

    private static readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Account> sessions = new Dictionary<string, Account>();
    private static readonly RandomNumberGenerator random = RandomNumberGenerator.Create();
    private static readonly JavaScriptSerializer json = new JavaScriptSerializer();
    private static string releases;

    private static int Main(string[] arguments)
    {
        int port;
        if (arguments.Length < 1 || arguments.Length > 2 || !int.TryParse(arguments[0], out port)) { Console.Error.WriteLine("usage: cydeza-stub.exe <port> [<releases folder>]"); return 2; }
        releases = arguments.Length == 2 ? Path.GetFullPath(arguments[1]) : null;
        var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        Console.WriteLine("stand-in listening on http://127.0.0.1:" + port + "/");
        // One request at a time keeps the in-memory state free of locks.
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            try { Handle(context); }
            catch (Exception error) { Console.Error.WriteLine(error.Message); }
            finally { context.Response.Close(); }
        }
    }

    private static void Handle(HttpListenerContext context)
    {
        string path = context.Request.Url.AbsolutePath;
        if (context.Request.HttpMethod == "POST" && path.StartsWith("/api/launcher/v1/", StringComparison.Ordinal))
        {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            Dictionary<string, object> fields;
            try { fields = json.Deserialize<Dictionary<string, object>>(body); }
            catch (ArgumentException) { fields = null; }
            string bearer = context.Request.Headers["Authorization"];
            bearer = bearer != null && bearer.StartsWith("Bearer ", StringComparison.Ordinal) ? bearer.Substring(7) : null;
            Dictionary<string, object> answer = fields == null ? Error("invalid_input") : Operate(path.Substring(17), fields, bearer);
            if (answer == null) { context.Response.StatusCode = 404; return; }
            context.Response.StatusCode = (bool)answer["ok"] ? 200 : (string)answer["error"] == "unauthorized" ? 401 : 400;
            Send(context, "application/json", Encoding.UTF8.GetBytes(json.Serialize(answer)));
        }
        else if (context.Request.HttpMethod == "GET" && path.StartsWith("/launcher/releases/", StringComparison.Ordinal))
        {
            FileInfo newest = Newest();
            string name = path.Substring(19);
            if (newest == null) context.Response.StatusCode = 404;
            else if (name == "manifest.json") Send(context, "application/json", Encoding.UTF8.GetBytes(Manifest(newest)));
            else if (name == newest.Name) Send(context, "application/octet-stream", File.ReadAllBytes(newest.FullName));
            else context.Response.StatusCode = 404;
        }
        else context.Response.StatusCode = 404;
    }

    /// <summary>
    /// Answers one account operation, or null for an operation the service does not have.
    /// </summary>
    private static Dictionary<string, object> Operate(string operation, Dictionary<string, object> fields, string bearer)
    {
        Account account;
        switch (operation)
        {
        case "register":
            string email = Text(fields, "email"), password = Text(fields, "password");
            if (!ValidEmail(email) || !ValidPassword(password)) return Error("invalid_input");
            if (accounts.TryGetValue(email, out account) && account.Verified) return Error("invalid_input");
            if (account == null) accounts[email] = account = new Account { Id = Hex(8), Email = email };
            account.Password = password;
            account.RequestId = Hex(16);
            account.Code = Mail(email);
            return Ok("requestId", account.RequestId);
        case "verify":
        case "resend":
            string code = Text(fields, "code"), request = Text(fields, "requestId");
            if (!ValidEmail(Text(fields, "email")) || request == null || (operation == "verify" && !ValidCode(code))) return Error("invalid_input");
            if (!accounts.TryGetValue(Text(fields, "email"), out account) || account.RequestId == null || account.RequestId != request || (operation == "verify" && account.Code != code)) return Error("invalid_code");
            if (operation == "resend") { account.Code = Mail(account.Email); return Ok(null, null); }
            account.Verified = true;
            account.RequestId = account.Code = null;
            return Ok(null, null);
        case "forgot":
            if (!ValidEmail(Text(fields, "email"))) return Error("invalid_input");
            // The answer is the same whether or not the account exists.
            if (accounts.TryGetValue(Text(fields, "email"), out account)) account.ResetCode = Mail(account.Email);
            return Ok(null, null);
        case "reset":
            if (!ValidEmail(Text(fields, "email")) || !ValidCode(Text(fields, "code")) || !ValidPassword(Text(fields, "password"))) return Error("invalid_input");
            if (!accounts.TryGetValue(Text(fields, "email"), out account) || account.ResetCode == null || account.ResetCode != Text(fields, "code")) return Error("invalid_code");
            account.Password = Text(fields, "password");
            account.ResetCode = null;
            return Ok(null, null);
        case "login":
            if (!ValidEmail(Text(fields, "email")) || Text(fields, "password") == null) return Error("invalid_input");
            if (!accounts.TryGetValue(Text(fields, "email"), out account) || account.Password != Text(fields, "password")) return Error("invalid_credentials");
            if (!account.Verified) return Error("not_verified");
            string token = Hex(32);
            sessions[token] = account;
            Dictionary<string, object> signedIn = Ok("token", token);
            signedIn["account"] = new Dictionary<string, object> { { "id", account.Id }, { "email", account.Email } };
            return signedIn;
        case "join-ticket":
            if (bearer == null || !sessions.ContainsKey(bearer)) return Error("unauthorized");
            return Ok("ticket", Hex(16).ToUpperInvariant());
        case "logout":
            if (bearer == null || !sessions.Remove(bearer)) return Error("unauthorized");
            return Ok(null, null);
        default:
            return null;
        }
    }

    private static string Text(Dictionary<string, object> fields, string name)
    {
        object value;
        return fields.TryGetValue(name, out value) ? value as string : null;
    }

    private static bool ValidEmail(string email) { return email != null && email.Length <= 254 && Regex.IsMatch(email, @"\A[^@\s]+@[^@\s]+\z"); }

    private static bool ValidPassword(string password) { return password != null && password.Length >= 10 && Encoding.UTF8.GetByteCount(password) <= 128; }

    private static bool ValidCode(string code) { return code != null && Regex.IsMatch(code, @"\A[0-9]{6}\z"); }

    /// <summary>
    /// Stands in for the email: the code is printed with the address it would go to.
    /// </summary>
    private static string Mail(string email)
    {
        byte[] bytes = new byte[4];
        random.GetBytes(bytes);
        string code = (BitConverter.ToUInt32(bytes, 0) % 1000000).ToString("D6");
        Console.WriteLine("mail to " + email + ": code " + code);
        return code;
    }

    private static string Hex(int length)
    {
        byte[] bytes = new byte[length];
        random.GetBytes(bytes);
        return string.Concat(bytes.Select(value => value.ToString("x2")));
    }

    private static Dictionary<string, object> Ok(string name, object value)
    {
        var answer = new Dictionary<string, object> { { "ok", true } };
        if (name != null) answer[name] = value;
        return answer;
    }

    private static Dictionary<string, object> Error(string error) { return new Dictionary<string, object> { { "ok", false }, { "error", error } }; }

    private static void Send(HttpListenerContext context, string type, byte[] body)
    {
        context.Response.ContentType = type;
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body, 0, body.Length);
    }

    /// <summary>
    /// The release with the highest version among the folder's CYDEZA-UA-Setup-&lt;version&gt;.exe files.
    /// </summary>
    private static FileInfo Newest()
    {
        if (releases == null || !Directory.Exists(releases)) return null;
        return new DirectoryInfo(releases).GetFiles("CYDEZA-UA-Setup-*.exe")
            .Select(file => new { file, match = Regex.Match(file.Name, @"\ACYDEZA-UA-Setup-([0-9]{1,4}\.[0-9]{1,4}\.[0-9]{1,4})\.exe\z") })
            .Where(release => release.match.Success)
            .OrderByDescending(release => new Version(release.match.Groups[1].Value))
            .Select(release => release.file).FirstOrDefault();
    }

    /// <summary>
    /// The signed manifest: the base64 of the release's JSON, and the RSA SHA-256 signature of
    /// those bytes.
    /// </summary>
    private static string Manifest(FileInfo release)
    {
        string sha256;
        using (SHA256 sha = SHA256.Create()) using (Stream file = release.OpenRead()) sha256 = string.Concat(sha.ComputeHash(file).Select(value => value.ToString("x2")));
        string version = release.Name.Substring(16, release.Name.Length - 20);
        byte[] payload = Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, object> { { "version", version }, { "file", release.Name }, { "sha256", sha256 }, { "size", release.Length } }));
        byte[] signature;
        using (Stream key = Assembly.GetExecutingAssembly().GetManifestResourceStream("release-private.xml"))
        using (var reader = new StreamReader(key))
        using (var rsa = new RSACryptoServiceProvider())
        {
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(reader.ReadToEnd());
            signature = rsa.SignData(payload, CryptoConfig.MapNameToOID("SHA256"));
        }
        return json.Serialize(new Dictionary<string, object> { { "payload", Convert.ToBase64String(payload) }, { "signature", Convert.ToBase64String(signature) } });
    }
}
