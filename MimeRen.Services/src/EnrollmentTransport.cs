/*
 * Runs an HTTP send up to three times, retrying only when a TCP connection reset or abort appears
 * anywhere in the exception's inner chain. It waits 500 ms after the first failure and 1000 ms
 * after the second. Other exceptions and cancellation pass straight through.
 */
using System.Net.Sockets;

namespace MimeRen.Services;

public static class EnrollmentTransport
{
    public static bool IsConnectionReset(Exception error)
    {
        for (var current = error; current != null; current = current.InnerException)
            if (current is SocketException { SocketErrorCode: SocketError.ConnectionReset or SocketError.ConnectionAborted }) return true;
        return false;
    }
    public static async Task<HttpResponseMessage> SendAsync(Func<CancellationToken, Task<HttpResponseMessage>> send, CancellationToken token)
    {
        for (var attempt = 0; ; attempt++)
        {
            token.ThrowIfCancellationRequested();
            try { return await send(token).ConfigureAwait(false); }
            catch (HttpRequestException error) when (IsConnectionReset(error))
            {
                token.ThrowIfCancellationRequested();
                // The third reset is wrapped in an IOException that keeps the last error as its
                // inner exception.
                if (attempt == 2) throw new IOException("Cihaz doğrulama bağlantısı ağ tarafından kesildi. Üç deneme başarısız oldu. Biraz sonra tekrar deneyin veya farklı bir bağlantı kullanın.", error);
                await Task.Delay(TimeSpan.FromMilliseconds(500 * (attempt + 1)), token).ConfigureAwait(false);
            }
        }
    }
}
