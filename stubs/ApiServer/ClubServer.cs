// Replacement for the club's server, which can't be reached from here: the API the app calls at
// ApiUrl and the member web pages at BaseUrl, on ASP.NET Core's own server bound to 127.0.0.1.
// Its data lives in memory, loaded from a seed file; the e-mails it would send are printed and
// kept in Outbox.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace ApiServer;

public class Club
{
    public string Id { get; set; }
    public string UrlName { get; set; }
    public string Name { get; set; }
    public string Logo { get; set; }
    public string BackColour { get; set; }
    public string TextColour { get; set; }
    public List<string> LinkWhitelist { get; set; } = new();
    public string Parent { get; set; }
}

public class Membership
{
    public string ClubId { get; set; }
    public string MemberId { get; set; }
    public string MembershipNo { get; set; }
    public bool HasMembership { get; set; }
    public decimal AmountDue { get; set; }
}

public class Member
{
    public string Email { get; set; }
    public string Password { get; set; }
    public string OneTimePassword { get; set; }
    public string Title { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Phone { get; set; }
    public List<Membership> Memberships { get; set; } = new();
    public string FullName => $"{Title} {FirstName} {LastName}".Trim();
}

public class Seed
{
    public List<Club> Clubs { get; set; } = new();
    public List<Member> Members { get; set; } = new();

    public static Seed Load(string path) =>
        JsonSerializer.Deserialize<Seed>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
}

public record Token(string Access, string Refresh, string Email, string ClubId, DateTime ValidTo);
public record Mail(string To, string Subject, string Body);
public record DebugLine(string ClubId, string Code, string Message);
public record Registration(string FirstName, string LastName, string Email, string Phone, string ClubUrlName, string Password);

public class ClubServer : IAsyncDisposable
{
    readonly WebApplication app;
    readonly object sync = new();

    public Seed Data { get; }
    public TimeSpan TokenLifetime { get; set; }
    public List<Token> Tokens { get; } = new();
    public List<Mail> Outbox { get; } = new();
    public List<DebugLine> DebugLog { get; } = new();
    /// <summary>Device installations sent with a login or refresh, by installation id, with the member's e-mail.</summary>
    public Dictionary<string, (string Email, JsonElement Device)> Installations { get; } = new();
    public Dictionary<string, Registration> Registrations { get; } = new();
    public string ApiUrl { get; private set; }
    public string BaseUrl { get; private set; }

    ClubServer(Seed data, TimeSpan tokenLifetime, string apiUrl, string webUrl)
    {
        Data = data;
        TokenLifetime = tokenLifetime;
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        // Answers keep the property names as the app's data objects spell them.
        builder.Services.ConfigureHttpJsonOptions(options => options.SerializerOptions.PropertyNamingPolicy = null);
        builder.WebHost.UseUrls(apiUrl, webUrl);
        app = builder.Build();
        MapApi();
        MapPages();
    }

    /// <summary>Starts the server on the two 127.0.0.1 addresses given (port 0 picks free ports).</summary>
    public static async Task<ClubServer> StartAsync(Seed data, TimeSpan tokenLifetime, string apiUrl = "http://127.0.0.1:0", string webUrl = "http://127.0.0.1:0")
    {
        var server = new ClubServer(data, tokenLifetime, apiUrl, webUrl);
        await server.app.StartAsync();
        var addresses = server.app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.ToList();
        server.ApiUrl = addresses[0];
        server.BaseUrl = addresses[1];
        foreach (var club in data.Clubs)
            club.LinkWhitelist = club.LinkWhitelist.Select(link => link.Replace("{api}", server.ApiUrl)).ToList();
        return server;
    }

    /// <summary>Completes when the host shuts down (Ctrl+C or SIGTERM).</summary>
    public Task WaitForShutdownAsync() => app.WaitForShutdownAsync();

    public ValueTask DisposeAsync() => app.DisposeAsync();

    static string NewSecret(int bytes = 32) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    static string NewPassword() => NewSecret(6);

    Member FindMember(string email) => Data.Members.FirstOrDefault(m => string.Equals(m.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));

    Club FindClub(string urlName) => Data.Clubs.FirstOrDefault(c => c.UrlName == urlName);

    void SendMail(string to, string subject, string body)
    {
        lock (sync) Outbox.Add(new Mail(to, subject, body));
        Console.WriteLine($"[mail to {to}] {subject}: {body}");
    }

    static string Bearer(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ") ? header.Substring(7) : null;
    }

    static string RegistrationKey(string email, string clubUrlName) => email?.ToLowerInvariant() + "|" + clubUrlName;

    /// <summary>A valid access token from the Authorization header or the CRAuth cookie, or null.</summary>
    Token ValidToken(HttpRequest request)
    {
        var access = Bearer(request) ?? request.Cookies["CRAuth"];
        lock (sync) return Tokens.FirstOrDefault(t => t.Access == access && t.ValidTo > DateTime.UtcNow);
    }

    /// <summary>Issues tokens for the member at a club (the branded app's, else their first) and keeps the device sent.</summary>
    IResult IssueTokens(Member member, IFormCollection form)
    {
        var branded = FindClub(form["brandedAppUrl"]);
        var membership = member.Memberships.FirstOrDefault(m => m.ClubId == branded?.Id) ?? member.Memberships.FirstOrDefault();
        var club = Data.Clubs.FirstOrDefault(c => c.Id == membership?.ClubId);
        var token = new Token(NewSecret(), NewSecret(), member.Email, club?.Id, DateTime.UtcNow.Add(TokenLifetime));
        lock (sync)
        {
            Tokens.Add(token);
            if (!string.IsNullOrEmpty(form["device"]))
            {
                var device = JsonDocument.Parse(form["device"].ToString()).RootElement.Clone();
                Installations[device.GetProperty("InstallationId").GetString()] = (member.Email, device);
            }
        }
        return Results.Json(new Dictionary<string, object>
        {
            ["access_token"] = token.Access,
            ["valid_to"] = token.ValidTo.ToString("yyyy-MM-ddTHH:mm:ssZ"),
            ["refresh_token"] = token.Refresh,
            ["clubId"] = token.ClubId,
            ["link_whitelist"] = club?.LinkWhitelist ?? new List<string>(),
        });
    }

    static IResult Messages(string text) => Results.Json(new { messages = text });

    void MapApi()
    {
        app.MapPost("/api/token/remotelogin", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var member = FindMember(form["username"]);
            string password = form["password"];
            if (member == null || string.IsNullOrEmpty(password) || (password != member.Password && password != member.OneTimePassword))
                return Messages("Sorry that username and password cannot be found.");
            // A one-time password works once.
            if (password == member.OneTimePassword) member.OneTimePassword = null;
            return IssueTokens(member, form);
        });

        app.MapPost("/api/token/refreshloginsecure", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var refresh = Bearer(request);
            Token old;
            lock (sync)
            {
                old = Tokens.FirstOrDefault(t => t.Refresh == refresh);
                if (old != null) Tokens.Remove(old);
            }
            if (old == null) return Results.StatusCode(401);
            // A refresh token whose member is gone, or is not the one named, gets no new tokens.
            var member = FindMember(old.Email);
            if (member == null || !string.Equals(member.Email, form["username"], StringComparison.OrdinalIgnoreCase))
                return Messages("Sorry that username cannot be found.");
            return IssueTokens(member, form);
        });

        app.MapPost("/api/token/remotelogout", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            string email = form["username"];
            lock (sync)
            {
                Tokens.RemoveAll(t => string.Equals(t.Email, email, StringComparison.OrdinalIgnoreCase));
                Installations.Remove(form["deviceInstallationId"].ToString() ?? "");
            }
            return Results.Json(new { success = true });
        });

        app.MapGet("/api/club/settings", (HttpRequest request, string clubId) =>
        {
            var club = Data.Clubs.FirstOrDefault(c => c.Id == clubId);
            if (ValidToken(request) == null) return Results.StatusCode(401);
            if (club == null) return Results.Json(new { messages = "Unknown club" }, statusCode: 404);
            return Results.Json(new { data = new { ClubId = club.Id, ClubLogo = club.Logo, ClubBackColour = club.BackColour, ClubTextColour = club.TextColour } });
        });

        app.MapGet("/api/member/clubs", (HttpRequest request) =>
        {
            var token = ValidToken(request);
            if (token == null) return Results.StatusCode(401);
            var member = FindMember(token.Email);
            var clubs = member.Memberships.Select(m => new
            {
                ClubId = m.ClubId,
                ClubName = Data.Clubs.First(c => c.Id == m.ClubId).Name,
                m.MemberId,
                member.Title,
                member.FirstName,
                member.LastName,
                m.MembershipNo,
                Photo = (string)null,
                m.HasMembership,
                m.AmountDue,
            });
            return Results.Json(new { clubs });
        });

        app.MapPost("/api/club/debuglog", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            lock (sync) DebugLog.Add(new DebugLine(form["clubId"], form["code"], form["message"]));
            return Results.Json(new { success = true });
        });

        app.MapPost("/api/club/childclubs", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var parent = FindClub(form["clubUrlName"]);
            var clubs = Data.Clubs.Where(c => parent != null && c.Parent == parent.Id)
                .Select(c => new { c.Id, c.UrlName, c.Name, c.Logo });
            return Results.Json(new { clubs });
        });

        app.MapPost("/api/account/remoteregister", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var club = FindClub(form["clubUrlName"]);
            string email = form["email"];
            if (club == null) return Messages("Sorry, that club cannot be found.");
            if (new[] { "firstName", "lastName", "email", "phone" }.Any(f => string.IsNullOrWhiteSpace(form[f])))
                return Messages("Please enter all of your details.");
            if (FindMember(email)?.Memberships.Any(m => m.ClubId == club.Id) == true)
                return Messages("This email address is already registered with " + club.Name + ".");
            var registration = new Registration(form["firstName"], form["lastName"], email, form["phone"], club.UrlName, NewPassword());
            lock (sync) Registrations[RegistrationKey(email, club.UrlName)] = registration;
            SendMail(email, "Confirm your registration with " + club.Name, "Your confirmation password is " + registration.Password);
            return Results.Json(new { success = true });
        });

        app.MapPost("/api/account/remoteregisterconfirm", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var club = FindClub(form["clubUrlName"]);
            string email = form["email"];
            Registration registration;
            lock (sync) Registrations.TryGetValue(RegistrationKey(email, club?.UrlName), out registration);
            if (registration == null) return Messages("Sorry, no registration was found for this email address.");
            if (registration.Password != form["password"]) return Messages("Sorry, the confirmation password is not correct.");
            lock (sync)
            {
                Registrations.Remove(RegistrationKey(email, club.UrlName));
                var member = FindMember(email);
                if (member == null)
                {
                    member = new Member { Email = email.Trim().ToLowerInvariant(), FirstName = registration.FirstName, LastName = registration.LastName, Phone = registration.Phone };
                    Data.Members.Add(member);
                }
                member.Password = registration.Password;
                var number = Data.Members.SelectMany(m => m.Memberships).Count() + 1;
                member.Memberships.Add(new Membership { ClubId = club.Id, MemberId = (1000 + number).ToString(), MembershipNo = "N-" + number });
            }
            return Results.Json(new { success = true });
        });

        app.MapPost("/Account/GetUser", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var member = FindMember(form["username"]);
            if (member == null) return Results.Json(new { userId = "", hasPassword = false });
            var hasPassword = !string.IsNullOrEmpty(member.Password);
            // A one-time password still pending (from a reset, say) is kept, not replaced.
            if (!hasPassword && member.OneTimePassword == null) SendOneTimePassword(member);
            return Results.Json(new { userId = member.Memberships.FirstOrDefault()?.MemberId ?? member.Email, hasPassword });
        });

        app.MapPost("/Account/ResetPassword", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var member = FindMember(form["username"]);
            if (member == null) return Results.NotFound();
            member.Password = null;
            SendOneTimePassword(member);
            return Results.Json(new { success = true });
        });
    }

    void SendOneTimePassword(Member member)
    {
        member.OneTimePassword = NewPassword();
        SendMail(member.Email, "Your one-time password", "Your one-time password is " + member.OneTimePassword);
    }

    static IResult Page(string title, string body) =>
        Results.Content($"<html><head><title>{WebUtility.HtmlEncode(title)}</title></head><body><h1>{WebUtility.HtmlEncode(title)}</h1>{body}</body></html>", "text/html");

    static string Encode(string text) => WebUtility.HtmlEncode(text);

    void MapPages()
    {
        app.MapGet("/MemberArea", (HttpRequest request) =>
        {
            var token = ValidToken(request);
            if (token == null) return Results.Text("Not authorized", statusCode: 401);
            var member = FindMember(token.Email);
            var club = Data.Clubs.First(c => c.Id == token.ClubId);
            var links = $"<a href=\"/c/{club.UrlName}/terms\">Club terms</a> <a href=\"https://www.example.org/\">Club website</a>"
                + string.Concat(club.LinkWhitelist.Select(l => $" <a href=\"{Encode(l)}\">Payments</a>"))
                + " <a href=\"mailto:secretary@example.org\">E-mail the secretary</a> <a href=\"whatsapp://send?text=hello\">Share on WhatsApp</a>";
            return Page("Member Area", $"<p>Welcome {Encode(member.FullName)}</p><p>{Encode(club.Name)}</p><p>{links}</p>");
        });

        app.MapGet("/Member/MobileIndex", (HttpRequest request, string code) =>
        {
            var token = ValidToken(request);
            if (token == null) return Results.Text("Not authorized", statusCode: 401);
            var found = Data.Members.SelectMany(m => m.Memberships.Where(s => s.ClubId == token.ClubId && string.Equals(s.MembershipNo, code?.Trim(), StringComparison.OrdinalIgnoreCase))
                .Select(s => $"<li>{Encode(m.FullName)} ({Encode(s.MembershipNo)})</li>")).ToList();
            return Page("Member Search", found.Count == 0 ? "<p>No member found for " + Encode(code) + "</p>" : "<ul>" + string.Concat(found) + "</ul>");
        });

        app.MapGet("/payments", (HttpRequest request) =>
        {
            var token = ValidToken(request);
            if (token == null) return Results.Text("Not authorized", statusCode: 401);
            var due = FindMember(token.Email).Memberships.FirstOrDefault(m => m.ClubId == token.ClubId)?.AmountDue ?? 0;
            return Page("Payments", "<p>Amount due: " + due.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "</p>");
        });

        app.MapGet("/c/{club}/terms", (string club) =>
            FindClub(club) is Club found ? Page(found.Name + " terms and conditions", "<p>The terms of " + Encode(found.Name) + ".</p>") : Results.NotFound());

        app.MapGet("/c/{club}/privacy", (string club) =>
            FindClub(club) is Club found ? Page(found.Name + " privacy policy", "<p>How " + Encode(found.Name) + " keeps your data.</p>") : Results.NotFound());
    }
}
