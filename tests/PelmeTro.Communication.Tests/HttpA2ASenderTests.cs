/*
 * Runs HttpA2ASender against a real loopback HttpListener that answers three posts with 200, 409
 * and 500 in turn. The test then checks how each outcome maps to the sender's result, and what
 * request envelope the sender put on the wire.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using PelmeTro.Communication.Core;
using PelmeTro.Communication.Models;
using PelmeTro.Contracts;
using PelmeTro.Contracts.A2A;

namespace PelmeTro.Communication.Tests;

public class HttpA2ASenderTests
{
    /// <summary>
    /// Binding to port 0 lets the OS choose a free port, and the probe releases it at once. One
    /// such port is then used by the listener and the other is left closed.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    [Fact]
    public async Task PostsTheRequestAndReportsTheAnswer()
    {
        var (port, closedPort) = (FreePort(), FreePort());
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var received = new List<IncomingRequest>();
        // The server answers exactly three requests, in order. The fourth send targets closedPort
        // and never reaches this loop, so awaiting server does not hang.
        var server = Task.Run(async () =>
        {
            foreach (var status in new[] { 200, 409, 500 })
            {
                var context = await listener.GetContextAsync();
                received.Add((await JsonSerializer.DeserializeAsync<IncomingRequest>(context.Request.InputStream, ContractJson.Options))!);
                context.Response.StatusCode = status;
                context.Response.Close();
            }
        });
        var sender = new HttpA2ASender(new HttpClient());
        var url = $"http://127.0.0.1:{port}/agents/bob/invoke";

        // Status 200 gives true, 409 gives false, 500 throws HttpRequestException, and a refused
        // connection gives false.
        Assert.True(await sender.SendMessageAsync(url, new AgentMessageDto { Content = "hi" }));
        Assert.False(await sender.SendInviteAsync(url, new RoomInviteA2ADto()));
        await Assert.ThrowsAsync<HttpRequestException>(() => sender.SendReadReceiptAsync(url, new ReadReceiptDto()));
        Assert.False(await sender.SendMessageAsync($"http://127.0.0.1:{closedPort}/invoke", new AgentMessageDto()));
        await server;

        // Each send wraps its DTO in an IncomingRequest whose Type names the kind of request and
        // whose PayloadJson holds the serialized DTO.
        Assert.Equal([A2ARequestTypes.MessageRelay, A2ARequestTypes.RoomInvite, A2ARequestTypes.ReadReceipt], received.Select(r => r.Type));
        Assert.Equal("hi", JsonSerializer.Deserialize<AgentMessageDto>(received[0].PayloadJson!, ContractJson.Options)!.Content);
    }
}
