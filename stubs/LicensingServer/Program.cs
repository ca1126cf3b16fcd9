// Stand-in for the three online services that chmetadata.json names (AuthUrl, LicensingUrl,
// UsageReportingRootUrl), which are the product's own servers and not rebuilt here. It listens on
// 127.0.0.1 at the port it is given. At the path of AuthUrl it is a plain sign-in stand-in that
// accepts any credentials and answers with a new access token; as a licence server it refuses
// every other request with 403 and a reason.
//
//   mono Fennetia.LicensingServer.exe <port> [auth path, default /oauth/token]
using System;
using System.Net;
using System.Text;

namespace Fennetia.LicensingServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("Usage: Fennetia.LicensingServer.exe <port> [auth path]");
                return 1;
            }

            var authPath = args.Length > 1 ? args[1] : "/oauth/token";
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"Listening on http://127.0.0.1:{port}/ (sign-in at {authPath}); every other request is refused.");

            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                var signIn = request.HttpMethod == "POST" && string.Equals(request.Url.AbsolutePath.TrimEnd('/'), authPath.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
                var body = signIn
                    ? $"{{\"access_token\":\"{Guid.NewGuid():N}\",\"token_type\":\"Bearer\"}}"
                    : "This licence server stand-in refuses every request.";
                Console.WriteLine($"{request.HttpMethod} {request.Url.AbsolutePath} -> {(signIn ? 200 : 403)}");
                Respond(context.Response, signIn ? 200 : 403, signIn ? "application/json" : "text/plain", body);
            }
        }

        private static void Respond(HttpListenerResponse response, int status, string contentType, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body);
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}
