/*
 * Builds a short, multi-line explanation of why a call to a named service failed, choosing the
 * wording from the exception's type and details. For an HttpRequestException the switch guards are
 * tried in order: DNS failure, then a 401 or 403 status, then a refused or unreachable connection,
 * then a generic message. The two helpers walk the InnerException chain looking for a
 * SocketException. The requiresVpn flag only adds VPN hints, and only in the DNS, connection and
 * timeout cases.
 */
using System.Net;
using System.Net.Sockets;

namespace Tea.Deploy.Cli;

/// <summary>
/// Turns a raw <see cref="HttpRequestException"/> / <see cref="TaskCanceledException"/> into a
/// human-readable explanation. The most common cause when a user is off-VPN is a DNS lookup
/// failure for a TEA-internal host, which .NET surfaces as a <see cref="SocketException"/>
/// with <see cref="SocketError.HostNotFound"/> ("No such host is known").
/// </summary>
internal static class ConnectivityErrors
{
    public static string Describe(Exception ex, string serviceName, string url, bool requiresVpn = false)
    {
        var lines = new List<string>();

        switch (ex)
        {
            // This guard comes first, so a host-not-found error is reported as DNS even if a later
            // guard would also match.
            case HttpRequestException httpEx when IsDnsFailure(httpEx):
                lines.Add($"Cannot reach {serviceName} ({url}).");
                lines.Add("DNS lookup failed — the host name could not be resolved.");
                if (requiresVpn)
                {
                    lines.Add("This is the expected behavior when you are NOT connected to the TEA VPN.");
                    lines.Add("Connect to the TEA VPN and try again.");
                }
                else
                {
                    lines.Add("Check your internet connection and DNS settings.");
                }
                break;

            // StatusCode is null when no response arrived, so this case only matches failures that
            // carry an HTTP status.
            case HttpRequestException httpEx when httpEx.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden:
                lines.Add($"Authentication failed for {serviceName} ({url}).");
                lines.Add("Your API token, app password, or domain password may have expired or been revoked.");
                lines.Add("Re-issue the credential and update tea.env.json, then try again.");
                break;

            case HttpRequestException httpEx when IsConnectionFailure(httpEx):
                lines.Add($"Cannot connect to {serviceName} ({url}).");
                lines.Add("The server refused the connection or is not reachable on the network.");
                if (requiresVpn)
                {
                    lines.Add("If this is an internal TEA service, make sure you are connected to the TEA VPN.");
                }
                break;

            // This catches every HttpRequestException the earlier guards rejected, such as a 500
            // status or a TLS error, and shows its raw message.
            case HttpRequestException httpEx:
                lines.Add($"Could not reach {serviceName} ({url}).");
                lines.Add("Reason: " + httpEx.Message);
                break;

            // TaskCanceledException derives from OperationCanceledException, so both labels share
            // this body and any cancellation, including an HttpClient timeout, lands here.
            case TaskCanceledException:
            case OperationCanceledException:
                lines.Add($"Timed out reaching {serviceName} ({url}).");
                lines.Add("The network is slow, the server is not responding, or you are off-network.");
                if (requiresVpn)
                {
                    lines.Add("If you are off-VPN, the request will time out — connect to the TEA VPN and retry.");
                }
                break;

            default:
                lines.Add($"Unexpected error reaching {serviceName} ({url}).");
                lines.Add("Reason: " + ex.GetType().Name + ": " + ex.Message);
                break;
        }

        // Lines are joined with "\n" rather than Environment.NewLine, and there is no trailing
        // newline.
        return string.Join("\n", lines);
    }

    private static bool IsDnsFailure(HttpRequestException ex)
    {
        // The walk starts at the exception itself, so a SocketException at any depth of the chain
        // is found.
        for (Exception? inner = ex; inner is not null; inner = inner.InnerException)
        {
            if (inner is SocketException { SocketErrorCode: SocketError.HostNotFound })
            {
                return true;
            }
        }

        // As a fallback, only the outer exception's message is checked for the resolver phrases.
        var message = ex.Message;
        return message.Contains("no such host", StringComparison.OrdinalIgnoreCase)
               || message.Contains("name or service not known", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsConnectionFailure(HttpRequestException ex)
    {
        for (Exception? inner = ex; inner is not null; inner = inner.InnerException)
        {
            // The method returns on the first SocketException it meets, so a deeper one with a
            // matching code is never examined.
            if (inner is SocketException socketEx)
            {
                return socketEx.SocketErrorCode is SocketError.NetworkUnreachable
                    or SocketError.HostUnreachable
                    or SocketError.ConnectionRefused;
            }
        }
        return false;
    }
}
