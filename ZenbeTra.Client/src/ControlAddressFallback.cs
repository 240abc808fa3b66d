/*
 * Sends control-service HTTPS requests straight to an IP address that ControlDirectory gives for
 * the host, over a hand-built TLS 1.2 connection, and parses the HTTP/1.1 reply itself instead of
 * using WebRequest. Recover passes a WebException on to this path, and Send and SendDiagnostic
 * both go through SendCore. SendCore connects, authenticates, writes one Connection: close request
 * and hands the stream to Read. One Stopwatch and timeout budget, checked through Remaining,
 * bounds the whole request, covering the connect, the handshake, the write and every read. Read
 * caps lines, headers and the body and rejects ambiguous framing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Threading;

public sealed class ControlEntry {
  public string url;
  public string address;
  public string role;
  public int priority;
  public string health = "unknown";
  public long healthValidForMs;
}

public static class ControlAddressFallback {
  /// <summary>
  /// Only a name-resolution failure for a URI with a directory address is retried this way. Any
  /// other error is thrown again as the same exception object.
  /// </summary>
  public static ControlResponse Recover(WebException error, Uri uri, string body, string auth, string version, int timeout) {
    if (error.Status != WebExceptionStatus.NameResolutionFailure || Address(uri) == null) throw error;
    return Send(uri, body, auth, version, timeout);
  }
  /// <summary>
  /// Non-https URIs get null, so SendCore refuses them with "Unsupported control identity".
  /// </summary>
  public static string Address(Uri uri) {
    if (uri.Scheme != "https") return null;
    return ControlDirectory.Address(uri);
  }
  public static ControlResponse Send(Uri uri, string body, string auth, string version, int timeout) { return SendCore(uri, body, auth, version, timeout, null); }
  public static ControlResponse SendDiagnostic(Uri uri, string body, string sessionHash, string loginHash, string version, int timeout) {
    var headers = new Dictionary<string,string>();
    if (!string.IsNullOrEmpty(sessionHash)) {
      // Each hash must be exactly 64 lowercase hex characters, so uppercase is rejected. A null or
      // empty hash just leaves its header out.
      if (!Regex.IsMatch(sessionHash, "^[a-f0-9]{64}$")) throw new InvalidDataException();
      headers["X-Atlas-Diagnostic-Session"] = sessionHash;
    }
    if (!string.IsNullOrEmpty(loginHash)) {
      if (!Regex.IsMatch(loginHash, "^[a-f0-9]{64}$")) throw new InvalidDataException();
      headers["X-Atlas-Diagnostic-Login"] = loginHash;
    }
    // Diagnostic requests carry no bearer token, because an empty auth skips the Authorization
    // header.
    return SendCore(uri, body, "", version, timeout, headers);
  }
  private static ControlResponse SendCore(Uri uri, string body, string auth, string version, int timeout, Dictionary<string,string> extra) {
    string address = Address(uri);
    if (address == null) throw new InvalidOperationException("Unsupported control identity");
    // The ordinal, case-sensitive check allows only paths under /api/client/ and the exact path
    // /api/health.
    if (!uri.AbsolutePath.StartsWith("/api/client/", StringComparison.Ordinal) && uri.AbsolutePath != "/api/health")
      throw new InvalidOperationException("Unsupported control operation");
    // The request is built by concatenating text, so a CR or LF in auth or version would start a
    // new header line. Such values are refused before anything is sent.
    if ((auth ?? "").IndexOfAny(new[] { '\r', '\n' }) >= 0 || (version ?? "").IndexOfAny(new[] { '\r', '\n' }) >= 0)
      throw new InvalidOperationException("Invalid request header");
    var validator = TrustedServerClock.CertificateCallback();
    var watch = Stopwatch.StartNew();
    using (var tcp = new TcpClient()) {
      // IPAddress.Parse throws if the directory value is not an IP literal. The host name is not
      // resolved here; it only goes into SNI and the Host header.
      var asyncConnect = tcp.BeginConnect(IPAddress.Parse(address), uri.Port, null, null);
      try {
        // The connect may use the full timeout. The stopwatch is already running, so every later
        // step gets only what is left.
        if (!asyncConnect.AsyncWaitHandle.WaitOne(timeout)) throw new WebException("Control connect timeout", WebExceptionStatus.Timeout);
        tcp.EndConnect(asyncConnect);
      } finally { asyncConnect.AsyncWaitHandle.Close(); }
      // The certificate check comes from TrustedServerClock.CertificateCallback. Because
      // leaveInnerStreamOpen is false, disposing ssl also closes the network stream.
      using (var ssl = new SslStream(tcp.GetStream(), false, validator)) {
        ssl.ReadTimeout = timeout; ssl.WriteTimeout = timeout;
        // uri.Host is the name sent for SNI and checked against the certificate. The handshake is
        // limited to TLS 1.2 with revocation checking on.
        var asyncAuth = ssl.BeginAuthenticateAsClient(uri.Host, null, SslProtocols.Tls12, true, null, null);
        try {
          if (!asyncAuth.AsyncWaitHandle.WaitOne(Remaining(watch, timeout))) throw new WebException("Control TLS timeout", WebExceptionStatus.Timeout);
          ssl.EndAuthenticateAsClient(asyncAuth);
        } finally { asyncAuth.AsyncWaitHandle.Close(); }
        // A null body makes a GET with no body headers. An empty string makes a POST with
        // Content-Length: 0.
        byte[] bodyBytes = body == null ? new byte[0] : Encoding.UTF8.GetBytes(body);
        var req = new StringBuilder((body == null ? "GET " : "POST ") + uri.PathAndQuery + " HTTP/1.1\r\nHost: " + uri.Authority +
          "\r\nUser-Agent: ZenbeTra-Windows/" + version + "\r\nX-Atlas-Continuity: v1\r\nAccept: application/json\r\nConnection: close\r\n");
        if (!string.IsNullOrEmpty(auth)) req.Append("Authorization: Bearer " + auth + "\r\n");
        if (extra != null) foreach (var kv in extra) req.Append(kv.Key + ": " + kv.Value + "\r\n");
        if (body != null) req.Append("Content-Type: application/json\r\nContent-Length: " + bodyBytes.Length + "\r\n");
        req.Append("\r\n");
        byte[] header = Encoding.ASCII.GetBytes(req.ToString());
        // The write timeout is recomputed so the write only gets the remaining budget.
        ssl.WriteTimeout = Remaining(watch, timeout);
        ssl.Write(header, 0, header.Length);
        if (bodyBytes.Length > 0) ssl.Write(bodyBytes, 0, bodyBytes.Length);
        ssl.Flush();
        // Read gets a delegate rather than a number so that each read re-derives its timeout from
        // the same budget.
        var fallback = Read(ssl, () => Remaining(watch, timeout));
        // A positive clock value replaces the time taken from the Date header. A value of zero or
        // less keeps the Date time.
        long serverNow = TrustedServerClock.NowMilliseconds();
        if (serverNow > 0) fallback.ServerNowMs = serverNow;
        return fallback;
      }
    }
  }
  /// <summary>
  /// For example, with timeout 5000 and 4200 ms elapsed this returns 800. At 5000 ms or more it
  /// throws a Timeout WebException.
  /// </summary>
  private static int Remaining(Stopwatch watch, int timeout) {
    long left = timeout - watch.ElapsedMilliseconds;
    if (left <= 0) throw new WebException("Control request timeout", WebExceptionStatus.Timeout);
    return (int)left;
  }
  /// <summary>
  /// Reads one byte at a time so no body bytes past the line are consumed. The line must end in
  /// CRLF, since a bare LF throws. The CR is stripped, and more than 8192 bytes or end of stream
  /// throws.
  /// </summary>
  private static string Line(Stream stream, Func<int> remaining) { List<byte> bytes = new List<byte>(); while (bytes.Count < 8192) { if (stream.CanTimeout) stream.ReadTimeout = remaining(); int b = stream.ReadByte(); if (b < 0) throw new EndOfStreamException(); if (b == 10) { if (bytes.Count == 0 || bytes[bytes.Count-1] != 13) throw new InvalidDataException("Invalid HTTP line"); bytes.RemoveAt(bytes.Count-1); return Encoding.ASCII.GetString(bytes.ToArray()); } bytes.Add((byte)b); } throw new InvalidDataException("HTTP line too large"); }
  /// <summary>
  /// Loops over short reads until exactly count bytes are read. A read of zero means the peer
  /// closed early and throws.
  /// </summary>
  private static byte[] Bytes(Stream stream, int count, Func<int> remaining) { byte[] buf = new byte[count]; int off = 0; while (off < count) { if (stream.CanTimeout) stream.ReadTimeout = remaining(); int n = stream.Read(buf, off, count-off); if (n <= 0) throw new EndOfStreamException(); off += n; } return buf; }
  public static ControlResponse Read(Stream stream, Func<int> remaining) {
    string[] parts = Line(stream, remaining).Split(' ');
    int status;
    // "HTTP/1.1 200 OK" splits to parts[1] = "200". Codes outside 200–599, including interim 1xx
    // replies, are rejected.
    if (parts.Length < 2 || (parts[0] != "HTTP/1.1" && parts[0] != "HTTP/1.0") || !int.TryParse(parts[1], out status) || status<200 || status>599) throw new InvalidDataException("Invalid HTTP status");
    var headers = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
    string line; int total=0;
    // Header text is capped at 32768 characters in total, and a line needs a name before its
    // colon. Repeated framing headers (Content-Length, Transfer-Encoding, Date, Content-Encoding)
    // throw. Other repeats are joined, so two Vary lines "a" and "b" become "a, b".
    while ((line=Line(stream,remaining)).Length>0) { total+=line.Length; if(total>32768) throw new InvalidDataException("HTTP headers too large"); int i=line.IndexOf(':'); if(i<1) throw new InvalidDataException("Invalid HTTP header"); string k=line.Substring(0,i), v=line.Substring(i+1).Trim(); if(headers.ContainsKey(k)) { if(k.Equals("Content-Length",StringComparison.OrdinalIgnoreCase) || k.Equals("Transfer-Encoding",StringComparison.OrdinalIgnoreCase) || k.Equals("Date",StringComparison.OrdinalIgnoreCase) || k.Equals("Content-Encoding",StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Duplicate HTTP framing header"); headers[k]+=", "+v; } else headers[k]=v; }
    // Only a missing header or exactly "identity" is accepted.
    string encoding; if(headers.TryGetValue("Content-Encoding", out encoding) && encoding != "identity") throw new InvalidDataException("Unexpected compressed response");
    byte[] payload;
    string value; string transfer;
    // Chunked framing must be exactly "chunked" with no Content-Length. Chunk extensions after ';'
    // are dropped and sizes are parsed as hex. The bound keeps the total at 1048576 bytes or less:
    // with 1048000 bytes stored, a 0x300 (768) chunk is rejected. Trailers are read, capped at
    // 8192 characters and discarded. A decimal Content-Length is limited to the same size.
    if (headers.TryGetValue("Transfer-Encoding", out transfer)) { if(transfer!="chunked" || headers.ContainsKey("Content-Length")) throw new InvalidDataException("Ambiguous HTTP length"); using(var ms=new MemoryStream()) { for(;;) { string size=Line(stream,remaining).Split(';')[0]; int n; if(!int.TryParse(size, System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture, out n) || n<0 || n>1048576-ms.Length) throw new InvalidDataException("Invalid HTTP chunk"); if(n==0){ int t=0; while((line=Line(stream,remaining)).Length>0){ t += line.Length; if(t>8192) throw new InvalidDataException("Trailer too large"); } break; } byte[] c=Bytes(stream,n,remaining); ms.Write(c,0,n); if(Line(stream,remaining)!="") throw new InvalidDataException("Invalid chunk ending"); } payload=ms.ToArray(); } } else if (headers.TryGetValue("Content-Length", out value)) { int n; if(!int.TryParse(value,out n) || n<0 || n>1048576) throw new InvalidDataException("Invalid HTTP length"); payload=Bytes(stream,n,remaining); }
    else { using(var ms=new MemoryStream()) { byte[] b=new byte[8192]; for(;;){ if(stream.CanTimeout) stream.ReadTimeout=remaining(); int n=stream.Read(b,0,b.Length); if(n==0) break; if(ms.Length+n>1048576) throw new InvalidDataException("Response too large"); ms.Write(b,0,n);} payload=ms.ToArray(); } }
    long serverNow = 0;
    string dateValue;
    DateTimeOffset parsed;
    // The Date header must be in RFC 1123 form. It is converted to Unix milliseconds, and a
    // missing or unparsable Date leaves 0.
    if (headers.TryGetValue("Date", out dateValue) &&
        DateTimeOffset.TryParseExact(dateValue, "r", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out parsed))
      serverNow = (long)(parsed.UtcDateTime - new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalMilliseconds;
    // The decoder throws on invalid UTF-8 rather than substituting characters.
    return new ControlResponse { Status = status, Body = new UTF8Encoding(false, true).GetString(payload), ServerNowMs = serverNow };
  }
}
