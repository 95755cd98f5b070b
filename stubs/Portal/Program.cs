// Stand-in for the MibeRen portal, the server that commands the agents: the SignalR hub that the
// agent connects to, the endpoints that the agent and the settings window post to (each body is
// printed on one line after its path), and POST /agent/command, whose body (a command's JSON) the
// hub sends to every connected agent. It listens where --urls says.
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.AddSignalR();
var app = builder.Build();

app.MapHub<AgentHub>("/adAgentHub");

async Task<string> Print(HttpRequest request)
{
    string body = await new StreamReader(request.Body).ReadToEndAsync();
    Console.WriteLine($"{request.Path.Value.TrimStart('/')} {body.ReplaceLineEndings(" ")}");
    return body;
}

foreach (string path in new[] { "ADJobs/LdapResponse", "ADJobs/AddLdapUsers", "ADJobs/AddUpdateWorkStaion" })
{
    app.MapPost("/" + path, async (HttpRequest request) => { await Print(request); return Results.Ok(); });
}

app.MapPost("/SaveLdapDirectory", async (HttpRequest request) =>
{
    await Print(request);
    return Results.Json(new { response_code = 1, response_subcode = 0, response_text = "Directory saved", response_data = "" });
});

app.MapPost("/agent/command", async (HttpRequest request, IHubContext<AgentHub> hub) =>
{
    string command = await new StreamReader(request.Body).ReadToEndAsync();
    await hub.Clients.All.SendAsync("ReceiveCommand", command);
    return Results.Accepted();
});

app.Run();

class AgentHub : Hub
{
}
