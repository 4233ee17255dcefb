// Stand-in for the EvvoVia portal, for running the till locally: sign-in, till page, receipts, booking/payment feeds.
// Run: dotnet Portal.dll --port 8443 --users users.json [--business "Salon Aurora"]
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Portal;

var builder = WebApplication.CreateBuilder(args);
var cfg = builder.Configuration; // --port, --users and --business arrive here from the command line
var port = int.Parse(cfg["port"] ?? "8443");
var store = new Store(Store.Load(cfg["users"] ?? Path.Combine(AppContext.BaseDirectory, "users.json")));
Pages.Business = cfg["business"] ?? "Salon Aurora";
builder.Logging.ClearProviders(); // stdout carries only the one-line request log below
builder.WebHost.ConfigureKestrel(k => k.ListenLocalhost(port, o => o.UseHttps(MakeCert())));
var app = builder.Build();
const string Cookie = "evv_session";
var cookie = new CookieOptions { HttpOnly = true, Secure = true, SameSite = SameSiteMode.Lax, Path = "/" };

IResult Html(string html) => Results.Content(html, "text/html; charset=utf-8");

app.Use(async (c, next) =>
{
    var r = c.Request;
    Console.WriteLine($"{r.Method} {r.Path}{r.QueryString} {r.Headers.UserAgent}");
    var user = store.Find(r.Cookies[Cookie]);
    c.Items["user"] = user;
    // Every signed-in page sends an anonymous visitor to sign in first, and back afterwards.
    if (user == null && r.Path.StartsWithSegments("/artist"))
        c.Response.Redirect("/login?next=" + Uri.EscapeDataString($"{r.Path}{r.QueryString}"));
    else await next();
});

app.MapGet("/", () => Results.Redirect("/artist/dashboard"));
app.MapGet("/login", (string? next) => Html(Pages.Login(null, "username", "", next ?? "")));
app.MapPost("/login", async (HttpContext c) =>
{
    var f = await c.Request.ReadFormAsync();
    string method = f["method"] == "email" ? "email" : "username", id = f["identifier"].ToString(), next = f["next"].ToString();
    var user = store.SignIn(method, id, f["password"].ToString());
    if (user == null) return Html(Pages.Login($"That {method} and password do not match.", method, id, next));
    // Ticking "remember" makes the cookie outlive the browser; otherwise it is a session cookie.
    var remember = !string.IsNullOrEmpty(f["remember"]);
    c.Response.Cookies.Append(Cookie, store.Open(user), new CookieOptions(cookie) { MaxAge = remember ? TimeSpan.FromDays(30) : null });
    // Only a local path is followed, so the form cannot be used to send someone off-site.
    var local = next.StartsWith('/') && !next.StartsWith("//") && !next.StartsWith("/\\");
    return Results.Redirect(local ? next : "/artist/dashboard");
});
app.MapGet("/logout", (HttpContext c) =>
{
    store.Close(c.Request.Cookies[Cookie]);
    c.Response.Cookies.Delete(Cookie, cookie);
    return Results.Redirect("/login");
});
app.MapGet("/favicon.ico", () => Results.NoContent()); // none, but no 404 in the browser's console either
app.MapGet("/forgot-password", () => Html(Pages.Forgot()));

app.MapGet("/artist/dashboard", (HttpContext c) => Html(Pages.Dashboard((User)c.Items["user"]!)));
app.MapGet("/artist/pos", (HttpContext c) => Html(Pages.Pos((User)c.Items["user"]!, store.Latest()?.Id)));
app.MapGet("/artist/popup", () => Html(Pages.Popup()));
app.MapGet("/artist/api/cards", () => Results.Json(store.Cards()));
app.MapPost("/artist/api/bookings/{id:int}/done", (int id) => store.Done(id) ? Results.NoContent() : Results.NotFound());
app.MapPost("/artist/api/sales", (SaleAsk a) => store.Sell(a.Payment, a.Cash) is { } s
    ? Results.Json(new { s.Id, s.Total, url = $"/artist/receipt/{s.Id}" }, statusCode: 201)
    : Results.NotFound());
app.MapGet("/artist/receipt/{id:int}", (int id, string? print) =>
    store.Get(id) is { } s ? Html(Pages.Receipt(s, print, false)) : Results.NotFound());
app.MapGet("/artist/receipt-test", (string? print) =>
    Html(Pages.Receipt(new Sale(0, "Sample customer", [Store.WalkIn, new("Trim", 20m)], true, DateTime.Now), print, true)));

// Fed by the online booking page and the door tablet, which do not sign in.
IResult Made(int id) => Results.Json(new { id }, statusCode: 201);
app.MapPost("/api/bookings", (BookingAsk a) => string.IsNullOrWhiteSpace(a.Customer)
    ? Results.BadRequest("customer is required") : Made(store.AddBooking(a.Customer, a.Service ?? "", a.Time ?? "")));
app.MapPost("/api/payments", (PaymentAsk a) => string.IsNullOrWhiteSpace(a.Customer) || a.Amount <= 0
    ? Results.BadRequest("customer and a positive amount are required") : Made(store.AddPayment(a.Customer, a.Amount)));

// Written once Kestrel listens: callers take this line as the sign that the portal is up.
app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"Portal stand-in for {Pages.Business} on https://localhost:{port}/"));
app.Run();

// Made fresh at each start so the stand-in needs no certificate files; the browser ignores certificate errors.
static X509Certificate2 MakeCert()
{
    using var key = RSA.Create(2048);
    var req = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var san = new SubjectAlternativeNameBuilder();
    san.AddDnsName("localhost");
    san.AddIpAddress(IPAddress.Loopback);
    req.CertificateExtensions.Add(san.Build());
    req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false)); // server auth
    using var made = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
    // Round trip through PFX: Windows' TLS refuses a certificate whose key is only ephemeral.
    return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
}

record SaleAsk(int? Payment, bool Cash);
record BookingAsk(string? Customer, string? Service, string? Time);
record PaymentAsk(string? Customer, decimal Amount);
