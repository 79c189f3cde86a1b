/*
 * Hands a 43-character ticket to the user's browser by serving a one-time page on a loopback port
 * that posts the ticket to one of four fixed handoff URLs. ResolveHandoffUri picks the target.
 * OpenAsync checks the ticket and target, then starts a listener under a random path and has the
 * caller's callback open that local URL. It answers only the first request whose request line and
 * Host header match, and returns 404 to anything else until the 45-second timeout.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TalneVio.App.Core;

public static class StudentPanelBrowserBridge
{
 public const string ProductionHandoffUrl = "https://panel.school-portal.example/api/Auth/CgaHandoff";
 public const string DevtestHandoffUrl = "https://devtest.panel.school-portal.example/api/Auth/CgaHandoff";
 public const string DevboxHandoffUrl = "http://localhost:7245/Auth/CgaHandoff";
 public const string PublicDevboxHandoffUrl = "https://devbox.school-portal.example/api/Auth/CgaHandoff";

 /// <summary>
 /// When candidate is false the override is ignored and production is returned. Otherwise the
 /// override, or the devtest default, must equal one of the three non-production constants exactly,
 /// so any other string throws.
 /// </summary>
 public static Uri ResolveHandoffUri(bool candidate, string? candidateOverride = null)
  => !candidate
   ? new Uri(ProductionHandoffUrl)
   : ((candidateOverride ?? DevtestHandoffUrl) is
    DevtestHandoffUrl or DevboxHandoffUrl or PublicDevboxHandoffUrl
      ? new Uri(candidateOverride ?? DevtestHandoffUrl)
      : throw new InvalidOperationException("PANEL_HANDOFF_ORIGIN_INVALID"));

 public static async Task OpenAsync(
  string ticket,
  Uri target,
  Func<Uri, Task> openBrowser,
  CancellationToken cancellationToken)
 {
  // The ticket alphabet has no quotes, angle brackets or ampersands, so the ticket cannot break
  // out of the HTML attribute it is later written into. The target is compared by exact
  // AbsoluteUri string, so an extra query or path fails.
  if (!Regex.IsMatch(ticket, "^[A-Za-z0-9_-]{43}$", RegexOptions.CultureInvariant)
   || target.AbsoluteUri is not (ProductionHandoffUrl or DevtestHandoffUrl or DevboxHandoffUrl or PublicDevboxHandoffUrl))
  {
   throw new ArgumentException("PANEL_HANDOFF_INVALID");
  }

  // 16 random bytes give 32 lowercase hex characters. Only a request that carries this path gets
  // the ticket page.
  var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
  // Port 0 lets the operating system pick a free port. The backlog of 1 queues a single pending
  // connection.
  using var listener = new TcpListener(IPAddress.Loopback, 0);
  listener.Start(1);
  var port = ((IPEndPoint)listener.LocalEndpoint).Port;
  var localUri = new Uri($"http://127.0.0.1:{port}/{nonce}");
  using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
  // The 45-second limit covers the browser launch and every accept, read and write below.
  // Cancelling the caller's token also cancels it.
  timeout.CancelAfter(TimeSpan.FromSeconds(45));
  // The browser is opened only after the listener is bound, so its first connection finds the port
  // open.
  await openBrowser(localUri);
  try
  {
   while (true)
   {
    using var client = await listener.AcceptTcpClientAsync(timeout.Token);
    await using var stream = client.GetStream();
    var header = new byte[8192];
    var read = 0;
    // Reading stops at the blank line that ends the headers, at end of stream, or once 8192 bytes
    // are read. A request body is never read.
    while (read < header.Length)
    {
     var count = await stream.ReadAsync(header.AsMemory(read), timeout.Token);
     if (count == 0) break;
     read += count;
     if (header.AsSpan(0, read).IndexOf("\r\n\r\n"u8) >= 0) break;
    }
    var request = Encoding.ASCII.GetString(header, 0, read);
    if (!request.StartsWith("GET /" + nonce + " HTTP/1.1\r\n", StringComparison.Ordinal)
     || !request.Split("\r\n", StringSplitOptions.None).Any(line => line.Equals($"Host: 127.0.0.1:{port}", StringComparison.OrdinalIgnoreCase)))
    {
     // A mismatched request gets an empty 404 and the loop accepts again, so a stray connection
     // does not end the wait.
     await stream.WriteAsync("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray(), timeout.Token);
     continue;
    }

    // The inline script submits the form on load, so the ticket travels in a POST body rather than
    // in a URL.
    var html = "<!doctype html><meta charset=\"utf-8\"><title>Panel Ucznia</title>"
      + $"<form id=\"handoff\" action=\"{target.AbsoluteUri}\" method=\"post\">"
      + $"<input type=\"hidden\" name=\"ticket\" value=\"{ticket}\"></form>"
      + "<script>document.getElementById('handoff').submit()</script>";
    var body = Encoding.UTF8.GetBytes(html);
    // form-action is limited to the target's scheme, host and port, and no-store keeps the page
    // out of caches.
    var response = Encoding.ASCII.GetBytes(
      "HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\n"
      + $"Content-Length: {body.Length}\r\n"
      + "Cache-Control: no-store, max-age=0\r\nPragma: no-cache\r\nReferrer-Policy: origin\r\n"
      + "Content-Security-Policy: default-src 'none'; script-src 'unsafe-inline'; form-action "
      + target.GetLeftPart(UriPartial.Authority) + "; base-uri 'none'\r\n"
      + "X-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n");
    await stream.WriteAsync(response, timeout.Token);
    await stream.WriteAsync(body, timeout.Token);
    await stream.FlushAsync(timeout.Token);
    // Returning disposes the listener, so the port closes after one page is served.
    return;
   }
  }
  catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
  {
   throw new InvalidOperationException("PANEL_BROWSER_TIMEOUT");
  }
 }
}
