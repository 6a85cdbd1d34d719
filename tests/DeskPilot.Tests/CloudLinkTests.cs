/*
 * Exercises the device's link to an in-process cloud server started fresh by each test: pairing by
 * a six-digit code, publishing commands and network info, answering cloud requests, and how the
 * link reacts to a refused credential or a missing server. Each test starts the cloud with
 * ServiceTestHost.StartCloudAsync and builds a service host pointed at its address. The returned
 * HttpClient acts as the panel side, confirming codes, reading device state and sending requests.
 * StartPairedAsync returns only once CloudConnectionWorker reports a connection, so later calls in
 * a test can assume a live link.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using DeskPilot.Contracts.Errors;
using DeskPilot.Contracts.Protocol;
using DeskPilot.Service.Cloud;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace DeskPilot.Tests;

public class CloudLinkTests
{
    /// <summary>
    /// Shared typed JSON metadata for every payload these tests serialize or read back.
    /// </summary>
    private static readonly DeskPilotJsonContext Json = DeskPilotJsonContext.Default;

    [Fact]
    public async Task Pairing_ConfirmedCodeStoresTheCredentialsAndTheLinkConnects()
    {
        var (cloud, panel) = await ServiceTestHost.StartCloudAsync();
        // Declared before the host, so the host is disposed first and the cloud it talks to is
        // disposed last.
        await using var _ = cloud;
        using var host = await ServiceTestHost.BuildAsync(serverUrl: panel.BaseAddress!.ToString());
        await host.StartAsync();
        var pairing = host.Services.GetRequiredService<PairingWorker>();

        // The session stays in ActiveSession until pairing completes, which the next two asserts
        // and the later null check rely on.
        var session = await pairing.StartAsync(CancellationToken.None);
        Assert.Matches("^[0-9]{6}$", session.Code);
        Assert.Same(session, pairing.ActiveSession);
        // After the panel confirms the code, the test calls nothing else on the service; storing
        // credentials and connecting are expected to follow on their own.
        await ConfirmAsync(panel, session.Code);
        var worker = host.Services.GetRequiredService<CloudConnectionWorker>();
        await ServiceTestHost.WaitUntilAsync(() => worker.IsCloudConnected);

        // The account email checked here is the one ConfirmAsync sends in its query string.
        var identity = host.Services.GetRequiredService<DeviceCredentialStore>().Load()!;
        Assert.Equal("maria@example.com", identity.AccountEmail);
        Assert.Equal(identity.DeviceId, worker.DeviceId);
        Assert.Null(pairing.ActiveSession);
        // The cloud's own view of the device must also report the link as connected, not just the
        // worker.
        Assert.True((await DeviceAsync(panel, identity.DeviceId)).GetProperty("connected").GetBoolean());
        await host.StopAsync();
    }

    [Fact]
    public async Task Publish_CommandsAndNetworkInfoReachTheCloudOnlyWhenPaired()
    {
        var (cloud, panel) = await ServiceTestHost.StartCloudAsync();
        await using var _ = cloud;
        // Built but never started and never paired, so the worker has no credentials.
        using var unpaired = await ServiceTestHost.BuildAsync(serverUrl: panel.BaseAddress!.ToString());
        var idle = unpaired.Services.GetRequiredService<CloudConnectionWorker>();
        // Publishing commands without a link throws.
        await Assert.ThrowsAsync<DeskPilotException>(() => idle.PublishCommandsAsync([], CancellationToken.None));
        // Network detection without a link does not throw; it reports an error and a false
        // published flag.
        var unpublished = await idle.DetectAndPublishNetworkAsync(CancellationToken.None);
        Assert.False(unpublished.PublishedToServer);
        Assert.NotNull(unpublished.ErrorMessage);

        using var host = await StartPairedAsync(panel);
        var worker = host.Services.GetRequiredService<CloudConnectionWorker>();
        var command = new PublishCommandItem { Id = Guid.NewGuid(), Name = "Bloco de notas", RemoteAlias = "bloco" };
        await worker.PublishCommandsAsync([command], CancellationToken.None);
        var network = await worker.DetectAndPublishNetworkAsync(CancellationToken.None);

        var device = await DeviceAsync(panel, worker.DeviceId!.Value);
        Assert.Equal("Bloco de notas", device.GetProperty("commands")[0].GetProperty("name").GetString());
        // Publishing follows detection, so on a machine where detection fails neither flag is set
        // and the MAC comparison below is skipped.
        Assert.Equal(network.Success, network.PublishedToServer);
        if (network.Success)
        {
            Assert.Equal(network.MacAddress, device.GetProperty("network").GetProperty("macAddress").GetString());
        }

        await host.StopAsync();
    }

    [Fact]
    public async Task CloudRequests_AreAnsweredThroughTheDispatcherAndWakeOnLanAndRevokeEndsTheLink()
    {
        var (cloud, panel) = await ServiceTestHost.StartCloudAsync();
        await using var _ = cloud;
        using var host = await StartPairedAsync(panel);
        var worker = host.Services.GetRequiredService<CloudConnectionWorker>();
        var deviceId = worker.DeviceId!.Value;
        // Gives the device a known MAC on the cloud so the wake request below has a target whose
        // bytes the test can check.
        await PublishMacAsync(panel, host.Services.GetRequiredService<DeviceCredentialStore>().Load()!, "01-23-45-67-89-AB");
        // Bound before the wake request is sent so the packet, addressed to the loopback broadcast
        // given in the query, is not missed.
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 9));

        // A random command id with no agent connected comes back as CommandFailed carrying
        // AgentUnavailable.
        var execute = await AnswerAsync(panel, $"api/devices/{deviceId}/execute/{Guid.NewGuid()}");
        // The power status travels in the ErrorMessage field of the completed payload.
        var status = await AnswerAsync(panel, $"api/devices/{deviceId}/actions/GetPowerStatus");
        var wake = await AnswerAsync(panel, $"api/devices/{deviceId}/wake/{deviceId}?broadcast=127.0.0.1");
        // The five-second bound makes a missing packet fail the test instead of hanging it.
        var packet = (await listener.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(5))).Buffer;

        Assert.Equal(MessageType.CommandFailed, execute.Type);
        Assert.Equal(nameof(ErrorCode.AgentUnavailable), execute.Payload!.Value.Deserialize(Json.CommandCompletedPayload)!.ErrorCode);
        Assert.Equal(MessageType.SystemActionCompleted, status.Type);
        Assert.Equal("Idle", status.Payload!.Value.Deserialize(Json.CommandCompletedPayload)!.ErrorMessage);
        Assert.Equal(MessageType.WakeResult, wake.Type);
        Assert.True(wake.Payload!.Value.Deserialize(Json.WakeResultPayload)!.Success);
        // A wake packet is 6 bytes of 0xFF followed by the 6-byte MAC repeated 16 times: 6 + 16 ×
        // 6 = 102.
        Assert.Equal(102, packet.Length);
        Assert.All(packet[..6], b => Assert.Equal(0xFF, b));
        // Repetition i covers bytes 6 + 6i up to 12 + 6i, so i = 0 checks bytes 6 to 11 and i = 15
        // checks bytes 96 to 101.
        Assert.All(Enumerable.Range(0, 16), i => Assert.Equal(new byte[] { 0x01, 0x23, 0x45, 0x67, 0x89, 0xAB }, packet[(6 + (i * 6))..(12 + (i * 6))]));

        (await panel.PostAsync($"api/devices/{deviceId}/revoke", null)).EnsureSuccessStatusCode();
        // A revoke must drop the link, report NeedsRepairing and erase the stored credentials.
        await ServiceTestHost.WaitUntilAsync(() => worker.CloudIssue == "NeedsRepairing");
        Assert.False(worker.IsCloudConnected);
        Assert.False(host.Services.GetRequiredService<DeviceCredentialStore>().HasCredentials);
        await host.StopAsync();
    }

    [Fact]
    public async Task Link_RefusedCredentialNeedsRepairingAndNoServerIsUnavailable()
    {
        var (cloud, panel) = await ServiceTestHost.StartCloudAsync();
        await using var _ = cloud;

        // The same made-up credential meets two outcomes: the running cloud refuses it
        // (NeedsRepairing), and a port where nothing listens gives Unavailable.
        foreach (var (url, issue) in new[] { (panel.BaseAddress!.ToString(), "NeedsRepairing"), (ServiceTestHost.UnusedLoopbackUrl(), "Unavailable") })
        {
            using var host = await ServiceTestHost.BuildAsync(serverUrl: url);
            // Saved before StartAsync so the worker finds a credential and tries to connect as
            // soon as it starts.
            host.Services.GetRequiredService<DeviceCredentialStore>().Save(new DeviceIdentity(Guid.NewGuid(), "wrong", null));
            var worker = host.Services.GetRequiredService<CloudConnectionWorker>();
            await host.StartAsync();
            // Waits for any issue at all and then checks which one, so a wrong issue fails on the
            // assert rather than timing out.
            await ServiceTestHost.WaitUntilAsync(() => worker.CloudIssue != "None");
            Assert.Equal(issue, worker.CloudIssue);
            Assert.False(worker.IsCloudConnected);
            await host.StopAsync();
        }
    }

    /// <summary>
    /// Returns a started, connected host; the caller owns it and must dispose it.
    /// </summary>
    private static async Task<IHost> StartPairedAsync(HttpClient panel)
    {
        var host = await ServiceTestHost.BuildAsync(serverUrl: panel.BaseAddress!.ToString());
        await host.StartAsync();
        await ConfirmAsync(panel, (await host.Services.GetRequiredService<PairingWorker>().StartAsync(CancellationToken.None)).Code);
        var worker = host.Services.GetRequiredService<CloudConnectionWorker>();
        await ServiceTestHost.WaitUntilAsync(() => worker.IsCloudConnected);
        return host;
    }

    /// <summary>
    /// EnsureSuccessStatusCode turns a refused code into an exception, failing the calling test.
    /// </summary>
    private static async Task ConfirmAsync(HttpClient panel, string code) =>
        (await panel.PostAsJsonAsync("api/pairing/confirm?account=maria@example.com", new PairingConfirmRequest { Code = code }, Json.PairingConfirmRequest))
            .EnsureSuccessStatusCode();

    private static async Task<JsonElement> DeviceAsync(HttpClient panel, Guid deviceId) =>
        JsonDocument.Parse(await panel.GetStringAsync($"api/devices/{deviceId}")).RootElement;

    /// <summary>
    /// Posts with no body; the cloud relays the request to the device and returns the device's
    /// reply envelope.
    /// </summary>
    private static async Task<MessageEnvelope> AnswerAsync(HttpClient panel, string path)
    {
        using var response = await panel.PostAsync(path, null);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync(Json.MessageEnvelope))!;
    }

    /// <summary>
    /// Publishes a known MAC for the device, as its own service would, so the wake has a target.
    /// </summary>
    private static async Task PublishMacAsync(HttpClient panel, DeviceIdentity identity, string mac)
    {
        // Exchanges the device id and credential for an access token, which the network post then
        // sends as a bearer header.
        using var tokenResponse = await panel.PostAsJsonAsync("api/devices/token",
            new DeviceTokenRequest { DeviceId = identity.DeviceId, DeviceCredential = identity.DeviceCredential }, Json.DeviceTokenRequest);
        var token = (await tokenResponse.Content.ReadFromJsonAsync(Json.DeviceTokenResponse))!;
        using var request = new HttpRequestMessage(HttpMethod.Post, "api/devices/network")
        {
            Content = JsonContent.Create(new DeviceNetworkInfoPayload { DeviceId = identity.DeviceId, MacAddress = mac }, Json.DeviceNetworkInfoPayload),
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
        (await panel.SendAsync(request)).EnsureSuccessStatusCode();
    }
}
