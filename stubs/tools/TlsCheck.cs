// Check used by stubs/setup.sh: a Mono HttpClient GET of the URL in args[0] must succeed over TLS,
// which shows Mono trusts the local CA (cert-sync --user) and /etc/hosts points at the stand-in.
using System;
using System.Net.Http;

static class TlsCheck
{
    static int Main(string[] args)
    {
        try
        {
            using (var http = new HttpClient())
            {
                var resp = http.GetAsync(args[0]).GetAwaiter().GetResult();
                Console.WriteLine(args[0] + " -> " + (int)resp.StatusCode);
                return resp.IsSuccessStatusCode ? 0 : 1;
            }
        }
        catch (Exception e) { Console.Error.WriteLine(args[0] + ": " + e); return 1; }
    }
}
