/*
 * Probes reachability at several layers: a TCP connect with a timeout, averaged ICMP pings, HTTP
 * GETs to a fixed endpoint and to the license configuration's API URL, and a DNS lookup.
 * CheckPortsAsync combines the static port and ping probes into diagnostic text on a ScanResult.
 * CheckNetworkConnectivityAsync runs the instance checks one after another and throws one
 * exception listing every check that failed. Each check reports failure as false rather than
 * throwing, except that IsPortOpenAsync rethrows when the caller's own token is cancelled.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TeldeVia.Core.Exceptions;
using TeldeVia.Core.Models;
using TeldeVia.Core.Models.Keygen;
using TeldeVia.Core.Repositories.Keygen;
using TeldeVia.Core.Services;

namespace TeldeVia.Core.Networking;

public class NetworkTools
{
    private readonly ILicenseServiceConfigurationRepository _licenseServiceConfigurationRepository;
    private readonly IHttpClientFactoryService _httpClientFactoryService;

    public NetworkTools(
        ILicenseServiceConfigurationRepository licenseServiceConfigurationRepository,
        IHttpClientFactoryService httpClientFactoryService)
    {
        _licenseServiceConfigurationRepository = licenseServiceConfigurationRepository
            ?? throw new ArgumentNullException(nameof(licenseServiceConfigurationRepository));
        _httpClientFactoryService = httpClientFactoryService ?? throw new ArgumentNullException(nameof(httpClientFactoryService));
    }

    public static async Task<bool> IsPortOpenAsync(string host, int port, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        using var client = new TcpClient();
        using var timeoutSource = new CancellationTokenSource(timeout);
        // Either the caller's token or the timeout cancels the connect, and the filters below tell
        // the two apart by checking the caller's token.
        using var linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token);
        try
        {
            await client.ConnectAsync(host, port, linkedSource.Token).ConfigureAwait(false);
            return client.Connected;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only the timeout fired, so the port counts as closed rather than the call being
            // aborted.
            return false;
        }
        catch (OperationCanceledException)
        {
            // A cancellation requested by the caller is passed up instead of being reported as a
            // closed port.
            throw;
        }
        catch (SocketException)
        {
            // A refused connection, an unreachable host or a failed name lookup all read as a
            // closed port.
            return false;
        }
    }

    public static async Task<ScanResult> CheckPortsAsync(
        ScanResult scanResult,
        string host,
        int mainPort,
        List<int> otherPorts,
        TimeSpan timeout)
    {
        // Diagnostics are gathered only when the main port fails; messages are appended with += so
        // text already on the ScanResult is kept.
        var connectionResult = await IsPortOpenAsync(host, mainPort, timeout);
        if (!connectionResult)
        {
            scanResult.ScanMessage += $"Could not connect to {host} on port {mainPort}." + Environment.NewLine;

            // Uses the default of three pings; the latency shown is the average of the successful
            // replies only.
            var (pingSuccess, latency) = await PingHostAsync(host);
            if (pingSuccess)
            {
                scanResult.ScanMessage += $"Ping {host} successful: {latency:F2} ms{Environment.NewLine}";
            }
            else
            {
                scanResult.ScanMessage += $"Could not ping {host}." + Environment.NewLine;
            }

            // The other ports are probed concurrently, and Task.WhenAll returns results in input
            // order, so openOtherPorts[i] matches otherPorts[i].
            var openOtherPorts = await Task.WhenAll(otherPorts
                .Select(port => IsPortOpenAsync(host, port, timeout))
                .ToList());

            for (int i = 0; i < otherPorts.Count; i++)
            {
                if (openOtherPorts[i])
                {
                    scanResult.ScanMessage += $"Connection to {host} on port {otherPorts[i]} was successful.{Environment.NewLine}";
                }
                else
                {
                    scanResult.ScanMessage += $"Could not connect to {host} on port {otherPorts[i]}.{Environment.NewLine}";
                }
            }

            scanResult.ScanMessage += Environment.NewLine + "Confirm Hostname/IP and Check Firewall Settings" + Environment.NewLine;
        }
        else
        {
            // A reachable main port replaces any earlier message with an empty one.
            scanResult.ScanMessage = "";
        }
        return scanResult;
    }

    /// <summary>
    /// Sends pings one after another on a single Ping instance; a numPings of zero or less skips
    /// the loop and yields (false, -1).
    /// </summary>
    public static async Task<(bool isSuccessful, double averageLatency)> PingHostAsync(string nameOrAddress, int numPings = 3)
    {
        long totalLatency = 0;
        int successfulPings = 0;

        using var pingSender = new Ping();

        for (int i = 0; i < numPings; i++)
        {
            try
            {
                PingReply reply = await pingSender.SendPingAsync(nameOrAddress);
                if (reply.Status == IPStatus.Success)
                {
                    totalLatency += reply.RoundtripTime;
                    successfulPings++;
                }
            }
            catch (PingException)
            {
                // Ignore unsuccessful pings
            }
        }

        bool isSuccessful = successfulPings > 0;
        // Example: replies of 10 ms, a failure and 20 ms give 30 / 2 = 15; with no successful
        // reply, -1 marks the average as absent.
        double averageLatency = successfulPings > 0 ? (double)totalLatency / successfulPings : -1;

        return (isSuccessful, averageLatency);
    }

    public async Task<bool> CheckInternetConnectivityAsync()
    {
        try
        {
            var client = _httpClientFactoryService.CreateClient("RemoteResilient");
            var response = await client.GetAsync("https://api.netcheck.example");
            // A non-success status gives false, and so does any exception, timeouts included.
            return response.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> CheckDnsResolutionAsync()
    {
        try
        {
            // Caps the lookup at five seconds; the cancellation that follows falls into the catch
            // and gives false.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            var addresses = await System.Net.Dns.GetHostAddressesAsync("www.example.com", cts.Token);
            return addresses.Length > 0;
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> CheckApiEndpointReachabilityAsync()
    {
        try
        {
            // The repository may throw LicenseConfigurationException, which is caught below; a
            // missing config or an empty URL returns false without sending a request.
            var licenseServiceConfig = _licenseServiceConfigurationRepository.GetLicenseServiceConfiguration();

            if (licenseServiceConfig == null || string.IsNullOrEmpty(licenseServiceConfig.KeygenAPIURL))
            {
                return false;
            }

            var client = _httpClientFactoryService.CreateClient("RemoteResilient");
            var response = await client.GetAsync(licenseServiceConfig.KeygenAPIURL);
            return response.IsSuccessStatusCode;
        }
        catch (LicenseConfigurationException)
        {
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Every check runs even after an earlier one fails, so the exception lists all failures; the
    /// method returns normally only when all four pass.
    /// </summary>
    public async Task CheckNetworkConnectivityAsync()
    {
        var errorMessages = new List<string>();

        bool internetConnectivity = await CheckInternetConnectivityAsync();
        if (!internetConnectivity)
        {
            errorMessages.Add("No internet connectivity.");
        }

        bool dnsResolution = await CheckDnsResolutionAsync();
        if (!dnsResolution)
        {
            errorMessages.Add("Unable to resolve DNS.");
        }

        bool apiEndpointReachable = await CheckApiEndpointReachabilityAsync();
        if (!apiEndpointReachable)
        {
            errorMessages.Add("Unable to reach the API endpoint.");
        }

        bool port443Open = await IsPortOpenAsync("api.netcheck.example", 443, TimeSpan.FromSeconds(5));
        if (!port443Open)
        {
            errorMessages.Add("Port 443 is not open.");
        }

        // Example: if DNS and the API endpoint fail, the message is the header line followed by
        // those two lines, joined by newlines.
        if (errorMessages.Count > 0)
        {
            var errorMessage = string.Join(Environment.NewLine, errorMessages);
            throw new NetworkConnectivityException("Network connectivity issues detected:" + Environment.NewLine + errorMessage);
        }
    }
}
