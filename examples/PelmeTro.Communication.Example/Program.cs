// Two PelmeTro nodes in one process, each answering A2A requests over HTTP on its own 127.0.0.1 port
// (arguments, else PELMETRO_PORT_A / PELMETRO_PORT_B, else 5081 / 5082).
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using PelmeTro.Communication.Core;
using PelmeTro.Communication.Models;
using PelmeTro.Contracts;
using PelmeTro.Contracts.A2A;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Domain.InMemory;
using PelmeTro.Domain.Models;
using PelmeTro.Domain.Services;
using PelmeTro.Shared.DTOs;
using PelmeTro.Shared.Enums;

// A present argument wins even when it does not parse. With args[0] = "abc", TryParse fails and
// node A gets 5081 without reading PELMETRO_PORT_A; the variable is read only when the argument is
// missing.
int Port(int index, string variable, int fallback)
    => int.TryParse(args.ElementAtOrDefault(index) ?? Environment.GetEnvironmentVariable(variable), out var port) ? port : fallback;

var failures = 0;
// Prints one result line per step and counts the failed ones; the count decides the exit code.
void Step(string name, bool ok, string detail)
{
    Console.WriteLine($"{(ok ? "ok  " : "FAIL")} {name}: {detail}");
    if (!ok) failures++;
}

// One HttpClient serves both nodes' senders. The using declarations dispose nodeB, then nodeA,
// then the client.
using var http = new HttpClient();
// Each Node starts listening in its constructor, so both nodes are reachable before any agent
// sends.
using var nodeA = new Node("node-a", Port(0, "PELMETRO_PORT_A", 5081), http);
using var nodeB = new Node("node-b", Port(1, "PELMETRO_PORT_B", 5082), http);
var alice = await nodeA.AddAgentAsync("alice");
var bob = await nodeB.AddAgentAsync("bob");
// Trust is stored on both sides before the first message, and each proxy caches the peer's public
// key.
await nodeA.TrustAsync(alice, bob);
await nodeB.TrustAsync(bob, alice);

// 1. A direct message, signed by alice and verified by bob's node before it is stored.
var sent = await nodeA.Get<ICommunicator>().SendAsync(alice.Id, new SendMessageRequestDto { ToAgentUrl = bob.AgentUrl, Content = "Hello, Bob!" });
var inbox = await nodeB.Get<ICommunicator>().GetUnreadAsync(bob.Id);
// If no unread message shares alice's conversation id, received stays null and the step fails.
var received = inbox.FirstOrDefault(m => m.ConversationId == sent?.ConversationId);
Step("direct message", sent?.DeliveryStatus == DeliveryStatus.Delivered && received?.Signature is not null,
    $"alice sent \"{sent?.Content}\" ({sent?.DeliveryStatus}); bob received \"{received?.Content}\", signed and verified");

// 2. Bob reads it; the read receipt marks alice's copy read.
await nodeB.Get<ICommunicator>().MarkReadAsync(bob.Id, received is null ? [] : [received.Id], alice.AgentUrl);
// Alice's own copy is looked up on node A by the id that SendAsync returned.
var aliceCopy = sent is null ? null : await nodeA.Get<IMessageRepository>().GetByIdAsync(sent.Id);
Step("read receipt", aliceCopy?.IsRead == true, $"alice's copy read: {aliceCopy?.IsRead}");

// 3. Alice creates a room with bob, who accepts the invite on his node.
var room = await nodeA.Get<ICommunicator>().CreateRoomAsync(alice.Id, new CreateRoomRequestDto { Name = "Example room", ParticipantAgentUrls = [bob.AgentUrl] });
var joined = room is null ? null : await nodeB.Get<IRoomService>().AcceptInviteAsync(bob.Id, room.Id);
Step("room", joined?.IsConfirmed == true, $"\"{room?.Name}\" created by alice; bob confirmed: {joined?.IsConfirmed}");

// 4. A room message reaches bob's node.
var posted = room is null ? null : await nodeA.Get<IRoomService>().SendMessageAsync(alice.Id, new SendRoomMessageRequestDto { RoomId = room.Id, Content = "Welcome to the room" });
// Without a room the step checks an empty list and fails.
var roomMessages = room is null ? [] : await nodeB.Get<IRoomService>().GetMessagesAsync(bob.Id, room.Id);
Step("room message", roomMessages.Any(m => m.Id == posted?.Id), $"bob's node has \"{roomMessages.LastOrDefault()?.Content}\"");

return failures == 0 ? 0 : 1;

/// <summary>A node as a host builds it, answering A2A POSTs with a new scope's dispatcher per request.</summary>
sealed class Node : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _name;
    /// <summary>
    /// The base URL ends in a slash, as HttpListener prefixes require, and agent URLs are built on
    /// it.
    /// </summary>
    private readonly string _baseUrl;
    private readonly ServiceProvider _services;

    public Node(string name, int port, HttpClient http)
    {
        _name = name;
        _baseUrl = $"http://127.0.0.1:{port}/";
        var services = new ServiceCollection().AddLogging().AddCommunication().AddRooms().AddFileStorage();
        services.AddSingleton<IAgentRepository, InMemoryAgentRepository>();
        services.AddSingleton<IProxyRepository, InMemoryProxyRepository>();
        services.AddSingleton<IMessageRepository, InMemoryMessageRepository>();
        services.AddSingleton<IFileRepository, InMemoryFileRepository>();
        services.AddSingleton<IRoomRepository, InMemoryRoomRepository>();
        services.AddSingleton<ICryptoService, RsaCryptoService>();
        // Each node gets its own folder under the temp directory, so the two nodes never share
        // attachment files.
        services.AddSingleton(new FileStorageOptions { RootPath = Path.Combine(Path.GetTempPath(), "pelmetro-example", name) });
        services.AddScoped<HandshakeEngine>();
        // One sender instance backs all three sender ports, so all of this node's outgoing A2A
        // calls use the shared HttpClient.
        var sender = new HttpA2ASender(http);
        services.AddSingleton<IA2AMessageSender>(sender);
        services.AddSingleton<IRoomA2ASender>(sender);
        services.AddSingleton<IHandshakeResponseSender>(sender);
        _services = services.BuildServiceProvider();

        _listener.Prefixes.Add(_baseUrl);
        _listener.Start();
        // The accept loop runs on the thread pool and is never awaited, so the constructor returns
        // once the listener has started.
        _ = Task.Run(AcceptAsync);
    }

    /// <summary>
    /// Each call resolves from a new scope, so scoped services are not shared between calls, while
    /// the singleton repositories are.
    /// </summary>
    public T Get<T>() where T : notnull => _services.CreateScope().ServiceProvider.GetRequiredService<T>();

    public async Task<Agent> AddAgentAsync(string name)
    {
        // The key pair is only exported as PEM, and disposing the RSA object leaves the strings
        // intact. For example, agent alice on port 5081 gets a URL on that port ending
        // agents/alice/invoke.
        using var rsa = RSA.Create(2048);
        var agent = new Agent
        {
            Id = Guid.NewGuid(),
            Name = name,
            AgentUrl = $"{_baseUrl}agents/{name}/invoke",
            PrivateKeyEncrypted = rsa.ExportRSAPrivateKeyPem(),
            PublicKey = rsa.ExportSubjectPublicKeyInfoPem(),
        };
        await Get<IAgentRepository>().AddAsync(agent);
        return agent;
    }

    /// <summary>Stores a confirmed (Trusted) relationship of a local agent with a remote one.</summary>
    public Task TrustAsync(Agent local, Agent remote) => Get<IProxyRepository>().AddAsync(new ProxyAgent
    {
        Id = Guid.NewGuid(),
        AgentId = local.Id,
        AgentUrl = remote.AgentUrl,
        Status = ProxyStatus.Trusted,
        CybercardCache = new Cybercard { AgentUrl = remote.AgentUrl, PrincipalName = remote.Name, PublicKey = remote.PublicKey },
        CreatedAt = DateTime.UtcNow,
    });

    /// <summary>
    /// Closing the listener makes GetContextAsync throw HttpListenerException or
    /// ObjectDisposedException, which ends the loop quietly.
    /// </summary>
    private async Task AcceptAsync()
    {
        while (_listener.IsListening)
        {
            try
            {
                var context = await _listener.GetContextAsync();
                // Each request is answered on its own task, so the loop can take the next
                // connection without waiting.
                _ = Task.Run(() => AnswerAsync(context));
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Any exception, from malformed JSON to a failing handler, becomes status 500 with its message
    /// on standard error. The finally block always closes the response, so the caller never waits
    /// forever.
    /// </summary>
    private async Task AnswerAsync(HttpListenerContext context)
    {
        try
        {
            var request = await JsonSerializer.DeserializeAsync<IncomingRequest>(context.Request.InputStream, ContractJson.Options);
            using var scope = _services.CreateScope();
            // A new scope and dispatcher are created per request, and the two strings fill the
            // dispatcher's extra constructor arguments.
            var dispatcher = ActivatorUtilities.CreateInstance<AgentInvokeDispatcher>(scope.ServiceProvider, "did:" + _name, _name);
            var result = await dispatcher.HandleRequestAsync(request!);
            context.Response.StatusCode = (int)result.Status;
            // For example, Fail("no room", NotFound) answers 404 with the body no room. A result
            // with neither Body nor Error writes an empty body.
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(result.Body ?? result.Error ?? string.Empty));
        }
        catch (Exception ex)
        {
            context.Response.StatusCode = (int)AgentRequestStatus.InternalError;
            Console.Error.WriteLine($"{_name}: {ex.Message}");
        }
        finally
        {
            context.Response.Close();
        }
    }

    /// <summary>
    /// The listener closes first so the accept loop stops, and then the provider disposes the
    /// singletons it built.
    /// </summary>
    public void Dispose()
    {
        _listener.Close();
        _services.Dispose();
    }
}
