// Stand-in server for the Selbebex cloud API (/v1/*), its Supabase GoTrue sign-in (/auth/v1/*)
// and billing, so the app and the core's clients can run on one machine. No speech recogniser,
// language model or payment provider stands behind it: see README "Stand-in server".

using Selbebex.Stubs;

var builder = WebApplication.CreateBuilder(args);
// The address AppEnvironment.Local uses; --urls (or ASPNETCORE_URLS) may change it.
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://localhost:8000");
// Request logging would bury the sign-in codes printed to the console.
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

var state = new StubState(
    devToken: Environment.GetEnvironmentVariable("DEV_AUTH_TOKEN"),
    wordsLimit: builder.Configuration.GetValue("WordsLimit", 2000),
    accessTokenLifetime: TimeSpan.FromSeconds(builder.Configuration.GetValue("AccessTokenSeconds", 3600)),
    codeLifetime: TimeSpan.FromSeconds(builder.Configuration.GetValue("CodeSeconds", 600)));

var app = builder.Build();
ApiEndpoints.Map(app, state);
BillingEndpoints.Map(app, state);
GoTrueEndpoints.Map(app, state);
app.Run();
