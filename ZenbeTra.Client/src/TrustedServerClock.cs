/*
 * Gets a signed UTC time from a fixed list of authorities, keeps it against the monotonic tick
 * count, and uses it as the verification time when checking TLS certificates for selected HTTPS
 * addresses. Configure checks Applies and then asks CertificateCallback for a delegate.
 * CertificateCallback calls Ensure, which races Fetch (and so Verify) across all authorities
 * whenever no fresh sample exists. NowMilliseconds extrapolates the stored sample, and the
 * delegate passes that time to ValidateAt, which builds a fresh chain. utcMs, sampledAt and
 * retryAfter are shared state and are only touched under gate.
 */
using System;
using System.Collections.Generic;

static class TrustedServerClock {
    internal const string Path = "/atlas-time/v1";
    /// <summary>
    /// ProofTimeoutMs bounds each fetch and the whole race, LifetimeMs is how long one sample is
    /// reused, and RetryDelayMs is the pause after every authority has failed.
    /// </summary>
    const int ProofTimeoutMs = 2200, LifetimeMs = 300000, RetryDelayMs = 3000;
    /// <summary>
    /// utcMs of zero means no sample yet; sampledAt is the tick when utcMs was stored; retryAfter
    /// is the tick before which Ensure will not try the network again.
    /// </summary>
    static readonly object gate = new object(); static long utcMs, sampledAt, retryAfter;
    [System.Runtime.InteropServices.DllImport("kernel32.dll")] static extern ulong GetTickCount64();
    /// <summary>
    /// GetTickCount64 counts milliseconds since system start and ignores wall-clock changes, so
    /// intervals cannot be skewed by resetting the system time.
    /// </summary>
    static long MonotonicMilliseconds() { return (long)GetTickCount64(); }
    /// <summary>
    /// 32 random bytes become 64 lowercase hex characters, the exact nonce length that Verify
    /// demands.
    /// </summary>
    static string Challenge() {
        byte[] bytes = new byte[32];
        using (var random = System.Security.Cryptography.RandomNumberGenerator.Create()) random.GetBytes(bytes);
        return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }
    /// <summary>
    /// Splitting on newline must give three pieces: a 13-digit timestamp, a base64 signature and an
    /// empty last piece, so the body must end in exactly one newline.
    /// </summary>
    internal static long Verify(string nonce, string proof, System.Security.Cryptography.RSAParameters key) {
        if (string.IsNullOrEmpty(proof) || proof.Length > 1024 || nonce.Length != 64) throw new System.IO.InvalidDataException("Invalid clock response");
        string[] lines = proof.Split('\n');
        // Rejecting CR, space and plus, together with NumberStyles.None below, lets only plain
        // digits through.
        if (lines.Length != 3 || lines[2] != "" || lines[0].Length != 13 || lines[0].IndexOfAny(new[] { '\r', ' ', '+' }) >= 0) throw new System.IO.InvalidDataException("Invalid clock response");
        long time;
        if (!long.TryParse(lines[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out time) || time < 1704067200000 || time >= 4102444800000) throw new System.IO.InvalidDataException("Invalid clock timestamp");
        // Malformed base64 throws FormatException, which Ensure's task counts as a failed
        // authority.
        byte[] signature = Convert.FromBase64String(lines[1]);
        // An RSA signature is as long as the modulus, so a 2048-bit key needs exactly 256
        // signature bytes.
        if (key.Modulus == null || signature.Length != key.Modulus.Length) throw new System.IO.InvalidDataException("Invalid clock signature");
        // The signed text binds a fixed label, this request's nonce and the exact timestamp text,
        // so a proof made for another nonce does not verify.
        byte[] message = System.Text.Encoding.ASCII.GetBytes("atlas-time/v1\n" + nonce + "\n" + lines[0] + "\n");
        if (!DynamicPolicyModule.VerifySha256Signature(message, signature, key)) throw new System.IO.InvalidDataException("Invalid clock signature");
        return time;
    }
    /// <summary>
    /// Each call makes a new nonce and turns off redirects, proxy use and keep-alive.
    /// </summary>
    internal static long Fetch(System.Uri endpoint, System.Security.Cryptography.RSAParameters key, int timeout) {
        string nonce = Challenge();
        System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(new System.Uri(endpoint, Path + "?nonce=" + nonce));
        request.AllowAutoRedirect = false; request.Proxy = null;
        request.Timeout = timeout;
        request.ReadWriteTimeout = timeout;
        request.KeepAlive = false;
        System.Diagnostics.Stopwatch elapsed = System.Diagnostics.Stopwatch.StartNew();
        using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse()) {
            // A missing Content-Length reads as -1 and is rejected, and the 1024 cap matches
            // Verify's limit.
            if (response.StatusCode != System.Net.HttpStatusCode.OK || response.ContentLength < 1 || response.ContentLength > 1024) throw new System.IO.InvalidDataException("Invalid clock response");
            byte[] body = new byte[(int)response.ContentLength]; int filled = 0;
            using (System.IO.Stream stream = response.GetResponseStream()) while (filled < body.Length) {
                // Reads share one time budget: with a timeout of 2200 and 1500 ms already spent,
                // the next read gets 700 ms, and at zero it throws a Timeout WebException.
                int remaining = timeout - (int)elapsed.ElapsedMilliseconds; if (remaining <= 0) throw new System.Net.WebException("Trusted clock timed out", System.Net.WebExceptionStatus.Timeout);
                if (stream.CanTimeout) stream.ReadTimeout = remaining;
                // A read of zero before the buffer is full means the connection closed early.
                int read = stream.Read(body, filled, body.Length - filled); if (read <= 0) throw new System.IO.EndOfStreamException(); filled += read;
            }
            return Verify(nonce, System.Text.Encoding.ASCII.GetString(body), key);
        }
    }
    /// <summary>
    /// Holding gate for the whole race means other callers wait up to about ProofTimeoutMs.
    /// </summary>
    internal static bool Ensure() {
        lock (gate) {
            // A sample taken at tick 10000 and checked at 200000 is 190000 ms old, under
            // LifetimeMs, so it is reused with no network traffic.
            long observed = MonotonicMilliseconds(); if (utcMs > 0 && observed - sampledAt < LifetimeMs) return true; if (observed < retryAfter) return false;
            var tasks = new System.Collections.Generic.List<System.Threading.Tasks.Task<long>>();
            // The listed exception types become 0, meaning failure; any other exception faults the
            // task, and the Status check below skips it.
            foreach (var authority in TrustedClockSources.Authorities) {
                // Never block certificate validation for an unbounded time on a single unresponsive authority.
                tasks.Add(System.Threading.Tasks.Task.Run(() => { try { return Fetch(authority.Key, authority.Value, ProofTimeoutMs); } catch (System.IO.IOException) { return 0L; } catch (System.Net.WebException e) { if (e.Response != null) e.Response.Close(); return 0L; } catch (FormatException) { return 0L; } catch (System.Security.Cryptography.CryptographicException) { return 0L; } }));
            }
            var racing = System.Diagnostics.Stopwatch.StartNew();
            while (tasks.Count > 0 && racing.ElapsedMilliseconds < ProofTimeoutMs) {
                // The array is rebuilt from tasks on each pass, so the returned index matches the
                // list, and -1 means the remaining time ran out.
                int completed = System.Threading.Tasks.Task.WaitAny(tasks.ToArray(), Math.Max(1, ProofTimeoutMs - (int)racing.ElapsedMilliseconds)); if (completed < 0) break;
                var task = tasks[completed]; tasks.RemoveAt(completed);
                // The first valid proof wins and is paired with the tick at which it arrived; the
                // tasks still running are not waited for.
                if (task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion && task.Result > 0) { utcMs = task.Result; sampledAt = MonotonicMilliseconds(); return true; }
            }
            // After all authorities fail or time out, calls over the next RetryDelayMs return
            // false at once.
            retryAfter = MonotonicMilliseconds() + RetryDelayMs; return false;
        }
    }
    /// <summary>
    /// With sampledAt 10000 and a tick of 13500 it returns utcMs + 3500. It returns 0 when no
    /// sample exists or the tick count is below sampledAt, and it never checks LifetimeMs.
    /// </summary>
    internal static long NowMilliseconds() { lock (gate) { long elapsed = MonotonicMilliseconds() - sampledAt; return utcMs > 0 && elapsed >= 0 ? utcMs + elapsed : 0; } }
    internal static bool Applies(System.Uri address) { return address.Scheme == System.Uri.UriSchemeHttps && (address.GetLeftPart(System.UriPartial.Authority) == "https://ip.service.example" || ControlDirectory.Address(address) != null); }
    /// <summary>
    /// With no matching address or no trusted time, the request keeps its default validation.
    /// </summary>
    internal static void Configure(System.Net.HttpWebRequest request) {
        if (!Applies(request.RequestUri)) return;
        var callback = CertificateCallback(); if (callback != null) request.ServerCertificateValidationCallback = callback;
    }
    internal static System.Net.Security.RemoteCertificateValidationCallback CertificateCallback() {
        // Ensure's result is ignored and only NowMilliseconds decides. The captured time and tick
        // let each later callback add the real time elapsed since then.
        Ensure(); long sampled = NowMilliseconds(); if (sampled <= 0) return null; long started = MonotonicMilliseconds();
        return delegate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors errors) {
            return ValidateAt(certificate, chain, errors, DateTimeOffset.FromUnixTimeMilliseconds(sampled + MonotonicMilliseconds() - started).UtcDateTime);
        };
    }
    internal static bool ValidateAt(System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain supplied, System.Net.Security.SslPolicyErrors errors, DateTime time) {
        // Any error besides chain errors rejects the certificate; chain errors are ignored because
        // the chain is rebuilt below at the trusted time.
        if (certificate == null || (errors & ~System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors) != 0) return false;
        using (System.Security.Cryptography.X509Certificates.X509Certificate2 certificate2 = new System.Security.Cryptography.X509Certificates.X509Certificate2(certificate))
        using (System.Security.Cryptography.X509Certificates.X509Chain chain = new System.Security.Cryptography.X509Certificates.X509Chain()) {
            var policy = chain.ChainPolicy;
            policy.VerificationTime = time;
            policy.VerificationFlags = System.Security.Cryptography.X509Certificates.X509VerificationFlags.NoFlag;
            policy.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.Online;
            policy.RevocationFlag = System.Security.Cryptography.X509Certificates.X509RevocationFlag.ExcludeRoot;
            policy.UrlRetrievalTimeout = TimeSpan.FromSeconds(2);
            policy.ApplicationPolicy.Add(new System.Security.Cryptography.Oid("1.3.6.1.5.5.7.3.1"));
            // The supplied chain's non-leaf certificates go into ExtraStore only as candidate
            // intermediates for the new build.
            if (supplied != null) foreach (var element in supplied.ChainElements) if (!element.Certificate.Equals(certificate2)) policy.ExtraStore.Add(element.Certificate);
            // Build returns false if any status problem remains under this policy, including
            // revocation checks that cannot finish within the URL timeout.
            return chain.Build(certificate2);
        }
    }
}
/// <summary>
/// Each entry pairs an HTTP base address with the RSA public key that must have signed that
/// authority's proof.
/// </summary>
static class TrustedClockSources {
    internal static readonly KeyValuePair<System.Uri, System.Security.Cryptography.RSAParameters> [] Authorities = new[] {
        new KeyValuePair<System.Uri, System.Security.Cryptography.RSAParameters>(new System.Uri("http://203.0.113.10"), new System.Security.Cryptography.RSAParameters {
            Modulus = Convert.FromBase64String("rPyflC5xd/hCjx1ANCizHQfTsn9ki4iGEtwTJp6ws6DqX8ev4HkA1OXjUJ/7ZGJo8nPw70AjTxPQQZA9P7Qo1h3dbAl+xK1a3drLM8Dk8Mpir5d4BOQ0WNNYTAe7KJU6VtvZ+YTbDoI51M+Mp4mdEzY3Ji6Y5hgJyvEEjb44l5a62+y//x9lWq3ZYLztdRT0WBTyFvKoy6VlhJXpKBnUlOJKu5MPrlL4jenkikivXE6TS7liyLDye1L8U7IJzXz9xGGXe86uCmlKXX5ZXoQJajo+yl38hI/YnXYgxpOgMz/RWrZPgor4dh3s6L7WotceRce1aqBENT/0O6f3YV7hFw=="),
            Exponent = Convert.FromBase64String("AQAB")
        }),
        new KeyValuePair<System.Uri, System.Security.Cryptography.RSAParameters>(new System.Uri("http://203.0.113.20"), new System.Security.Cryptography.RSAParameters {
            Modulus = Convert.FromBase64String("ztVUEiDxRzUNrXuKwbvx4pSdcZIe2Q9KkB61qMydPt/DXZflPdUcuKx0Zl4utNKu9xV0x2PQAhpCNw9IOxfmrmuFW2tSfA1Ht+Vc01b8tRMZX5HBTMK8ht7bHb9wIRAs/EFqsltSN4q7yLz1XwOZf8mB+36E6w8J3fQGBcAduMr18yw1Y8HaHJAWl2vhV40+rnDKNMKgBA5ThSpwezOrG3mz/ZF47H0xccexqPoUi0w+LM5cd/fFhLHRUTuRW0OYsNi4OuI66LhfLN1WPUivynVNtEQpG/fHCscsu/h2h+JmotLtKsAwQal3RcuhAnzemVik4HbeBeMw+6lzEUdLRQ=="),
            Exponent = Convert.FromBase64String("AQAB")
        })
    };
}
