/*
 * Builds one node's dependency-injection container with the communication, room and file-storage
 * registrations and in-memory repositories. It also registers RSA crypto, a private temporary file
 * root and one HttpA2ASender whose HttpClient goes through Router. Router looks up the request's
 * authority in the shared Network dictionary and passes the envelope to that node's HandleAsync.
 * HandleAsync runs AgentInvokeDispatcher in a fresh scope and turns its result into the HTTP
 * status and body. Because the lookup happens at send time, removing or re-adding a dictionary
 * entry takes effect on the next request.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using PelmeTro.Communication.Core;
using PelmeTro.Contracts;
using PelmeTro.Contracts.A2A;
using PelmeTro.Domain.Abstractions;
using PelmeTro.Domain.Entities;
using PelmeTro.Domain.InMemory;
using PelmeTro.Domain.Models;
using PelmeTro.Domain.Services;
using PelmeTro.Shared.Enums;

namespace PelmeTro.Communication.Tests;

/// <summary>
/// One node built as a host builds it. Its HTTP sender is routed in memory: each request goes to the
/// addressed node's <see cref="AgentInvokeDispatcher"/>; a host that is not on the network is unreachable.
/// </summary>
internal sealed class TestNode
{
    public TestNode(string host, Dictionary<string, TestNode>? network = null, Action<IServiceCollection>? configure = null)
    {
        Host = host;
        Network = network ?? new Dictionary<string, TestNode>();
        // The node registers itself under its host, so any node sharing this dictionary can reach
        // it, whenever that node was built.
        Network[host] = this;
        // The N-format GUID gives each node its own folder under the temp path, so files from
        // different nodes and tests never collide.
        Root = Path.Combine(Path.GetTempPath(), "pelmetro-tests", Guid.NewGuid().ToString("N"));

        var services = new ServiceCollection().AddLogging().AddCommunication().AddRooms().AddFileStorage();
        services.AddSingleton<IAgentRepository, InMemoryAgentRepository>();
        services.AddSingleton<IProxyRepository, InMemoryProxyRepository>();
        services.AddSingleton<IMessageRepository, InMemoryMessageRepository>();
        services.AddSingleton<IFileRepository, InMemoryFileRepository>();
        services.AddSingleton<IRoomRepository, InMemoryRoomRepository>();
        services.AddSingleton<ICryptoService, RsaCryptoService>();
        services.AddSingleton(new FileStorageOptions { RootPath = Root });
        services.AddScoped<HandshakeEngine>();
        // One sender instance serves all three sender interfaces.
        var sender = new HttpA2ASender(new HttpClient(new Router(Network)));
        services.AddSingleton<IA2AMessageSender>(sender);
        services.AddSingleton<IRoomA2ASender>(sender);
        services.AddSingleton<IHandshakeResponseSender>(sender);
        // configure runs after every other registration, so a test can add or replace services
        // before the provider is built.
        configure?.Invoke(services);
        Services = services.BuildServiceProvider();
    }

    public string Host { get; }
    public string Root { get; }
    public Dictionary<string, TestNode> Network { get; }
    public ServiceProvider Services { get; }

    /// <summary>Resolves a service from a new scope, as a request of the host would.</summary>
    public T Get<T>() where T : notnull => Services.CreateScope().ServiceProvider.GetRequiredService<T>();

    public async Task<AgentRequestResult> HandleAsync(string type, string? payloadJson)
    {
        using var scope = Services.CreateScope();
        // ActivatorUtilities supplies "did:" + Host and Host as extra constructor arguments and
        // takes every other dependency from the scope.
        var dispatcher = ActivatorUtilities.CreateInstance<AgentInvokeDispatcher>(scope.ServiceProvider, "did:" + Host, Host);
        return await dispatcher.HandleRequestAsync(new IncomingRequest { Type = type, PayloadJson = payloadJson });
    }

    public async Task<Agent> AddAgentAsync(string name)
    {
        // Each agent gets a fresh 2048-bit key pair, and the PEM exports are stored as they are.
        using var rsa = RSA.Create(2048);
        var agent = new Agent
        {
            Id = Guid.NewGuid(),
            Name = name,
            AgentUrl = $"http://{Host}/agents/{name}/invoke",
            Type = new AgentType("person"),
            PrivateKeyEncrypted = rsa.ExportRSAPrivateKeyPem(),
            PublicKey = rsa.ExportSubjectPublicKeyInfoPem(),
        };
        await Get<IAgentRepository>().AddAsync(agent);
        return agent;
    }

    /// <summary>Stores <paramref name="owner"/>'s relationship with <paramref name="peer"/> on this node.</summary>
    public async Task<ProxyAgent> AddProxyAsync(Agent owner, Agent peer, ProxyStatus status = ProxyStatus.Trusted)
    {
        // The proxy is stored only on this node. The reverse relationship needs its own call on
        // the peer's node, as NodesAsync in the room tests shows.
        var proxy = new ProxyAgent
        {
            Id = Guid.NewGuid(),
            AgentId = owner.Id,
            AgentUrl = peer.AgentUrl,
            Status = status,
            CybercardCache = new Cybercard { AgentUrl = peer.AgentUrl, PrincipalName = peer.Name, PublicKey = peer.PublicKey },
            CreatedAt = DateTime.UtcNow,
        };
        await Get<IProxyRepository>().AddAsync(proxy);
        return proxy;
    }

    private sealed class Router(Dictionary<string, TestNode> network) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // An authority missing from the network throws HttpRequestException, as a refused
            // connection would. The room tests rely on this to simulate outages.
            if (!network.TryGetValue(request.RequestUri!.Authority, out var node))
                throw new HttpRequestException($"{request.RequestUri.Authority} is unreachable");

            var incoming = await request.Content!.ReadFromJsonAsync<IncomingRequest>(ContractJson.Options, ct);
            var result = await node.HandleAsync(incoming!.Type, incoming.PayloadJson);
            // The dispatcher's Status becomes the HTTP status. The body falls back from Body to
            // Error and then to an empty string.
            return new HttpResponseMessage((HttpStatusCode)result.Status) { Content = new StringContent(result.Body ?? result.Error ?? "") };
        }
    }
}
