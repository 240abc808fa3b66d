/*
 * Feeds raw HTTP/1.x response bytes through ControlAddressFallback.Read with a fixed local clock.
 * It checks status, body and server time for accepted framings, and expects InvalidDataException
 * for malformed ones.
 */
using System.IO; using System.Text; using Xunit;

public class ControlResponseReadTests {
    /// <summary>
    /// The clock is pinned at 1000 so results cannot depend on the real time.
    /// </summary>
    static ControlResponse Read(string raw) { return ControlAddressFallback.Read(new MemoryStream(Encoding.UTF8.GetBytes(raw)), () => 1000); }

    /// <summary>
    /// Content-Length 5 stops the body before EXTRA, and a repeated X-A header is accepted. An RFC
    /// 1123 Date becomes 784887151000 ms since the epoch. Chunk extensions and trailers are
    /// skipped. A non-RFC 1123 Date gives 0, and with no length header the body runs to the end of
    /// the stream.
    /// </summary>
    [Theory]
    [InlineData("HTTP/1.1 200 OK\r\nContent-Length: 5\r\nX-A: 1\r\nX-A: 2\r\nDate: Tue, 15 Nov 1994 08:12:31 GMT\r\n\r\nhelloEXTRA", 200, "hello", 784887151000L)]
    [InlineData("HTTP/1.1 202 Accepted\r\nTransfer-Encoding: chunked\r\n\r\n5;x=1\r\nhello\r\n6\r\n world\r\n0\r\nX-Trailer: a\r\n\r\n", 202, "hello world", 0L)]
    [InlineData("HTTP/1.0 503 Busy\r\nContent-Encoding: identity\r\nDate: 1994-11-15\r\n\r\nuntil close", 503, "until close", 0L)]
    public void ReadsFramedResponse(string raw, int status, string body, long serverNow) {
        var r = Read(raw);
        Assert.Equal(status, r.Status); Assert.Equal(body, r.Body); Assert.Equal(serverNow, r.ServerNowMs);
    }

    /// <summary>
    /// Refused cases: an interim 100, HTTP/2, bare LF line ends, Content-Length twice in different
    /// case, two Date headers, chunked plus Content-Length, a non-chunked transfer coding, gzip
    /// content, and a chunk longer than its declared size.
    /// </summary>
    [Theory]
    [InlineData("HTTP/1.1 100 Continue\r\n\r\n")]
    [InlineData("HTTP/2 200 OK\r\n\r\n")]
    [InlineData("HTTP/1.1 200 OK\n\r\n")]
    [InlineData("HTTP/1.1 200 OK\r\nX-A: 1\n\r\n")]
    [InlineData("HTTP/1.1 200 OK\r\nContent-Length: 2\r\ncontent-length: 2\r\n\r\nok")]
    [InlineData("HTTP/1.1 200 OK\r\nDate: Tue, 15 Nov 1994 08:12:31 GMT\r\nDate: Wed, 16 Nov 1994 08:12:31 GMT\r\n\r\n")]
    [InlineData("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\nContent-Length: 2\r\n\r\n0\r\n\r\n")]
    [InlineData("HTTP/1.1 200 OK\r\nTransfer-Encoding: gzip\r\n\r\n")]
    [InlineData("HTTP/1.1 200 OK\r\nContent-Encoding: gzip\r\n\r\n")]
    [InlineData("HTTP/1.1 200 OK\r\nTransfer-Encoding: chunked\r\n\r\n2\r\nokX\r\n0\r\n\r\n")]
    public void RefusesBadFraming(string raw) { Assert.Throws<InvalidDataException>(() => Read(raw)); }
}
