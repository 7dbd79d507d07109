/*
 * Polls the handler URL until its usage text appears and stops the start.sh process on Dispose.
 * Post and PostText send alternating name/value strings as a URL-encoded form to that handler, and
 * OperationTests uses them for most requests.
 */
using System.Diagnostics;
using Xunit;

namespace ServiceEsri.Tests
{
    /// <summary>Starts the service with ./start.sh, as a user does, and stops it at the end.</summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// Found by walking up from the test binaries to the folder that holds ServiceEsri.csproj.
        /// OperationTests builds its web/ paths from it.
        /// </summary>
        public static readonly string Root = FindRoot();
        public readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        public readonly string Url = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("PORT") ?? "8080") + "/handlerFile.ashx";
        private readonly Process start;

        public ServiceFixture()
        {
            // start.sh inherits this process's environment, including PORT.
            start = Process.Start(new ProcessStartInfo(Path.Combine(Root, "start.sh")) { UseShellExecute = false });
            // Polls every 500 ms for up to three minutes. A refused connection surfaces from
            // .Result as an AggregateException and is ignored, and an early exit of start.sh ends
            // the wait.
            for (var fine = DateTime.Now.AddMinutes(3); DateTime.Now < fine; Thread.Sleep(500))
            {
                try
                {
                    if (Client.GetStringAsync(Url).Result.StartsWith("Possible values"))
                        return;
                }
                catch (AggregateException) { }
                if (start.HasExited)
                    break;
            }
            // The process is stopped before throwing, because a constructor that throws leaves no
            // fixture instance for xUnit to dispose.
            Dispose();
            throw new Exception("the service did not start");
        }

        /// <summary>
        /// nomiValori alternates names and values, and an odd count throws
        /// IndexOutOfRangeException.
        /// </summary>
        public HttpResponseMessage Post(params string[] nomiValori)
        {
            var campi = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < nomiValori.Length; i += 2)
                campi.Add(new KeyValuePair<string, string>(nomiValori[i], nomiValori[i + 1]));
            return Client.PostAsync(Url, new FormUrlEncodedContent(campi)).Result;
        }

        public string PostText(params string[] nomiValori) => Post(nomiValori).Content.ReadAsStringAsync().Result;

        public void Dispose()
        {
            if (start.HasExited)
                return;
            // Sends kill's default termination signal first, then waits up to 15 s before
            // Kill(true) ends the process and its descendants.
            Process.Start("kill", start.Id.ToString()).WaitForExit();
            if (!start.WaitForExit(15000))
                start.Kill(true);
        }

        private static string FindRoot()
        {
            var dir = AppContext.BaseDirectory;
            // If no ancestor holds the project file, GetDirectoryName eventually returns null and
            // Path.Combine throws.
            while (!File.Exists(Path.Combine(dir, "ServiceEsri.csproj")))
                dir = Path.GetDirectoryName(dir);
            return dir;
        }
    }

    /// <summary>
    /// Binds the "service" name used by OperationTests to one ServiceFixture shared by every class
    /// in the collection.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }
}
