/*
 * Runs one private copy of the site for a whole test collection. The constructor copies the site
 * and Biz sources into a new temp folder, picks two free loopback ports, and starts start.sh with
 * them in environment variables. It then polls RuntimeReady until the site answers. Tests reach
 * the site only through NewClient and Call, and Dispose kills the script process and deletes the
 * temp folder. SiteCollection ties this class to xUnit, so every class marked [Collection("Site")]
 * gets the same instance and those classes do not run in parallel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace VALRELIO.AppFrame.WebSite.Tests
{
    /// <summary>
    /// Serves a temp copy of the site (Source/VALRELIO.AppFrame.WebSite and Source/Biz, with a fresh org.db)
    /// through the README's start.sh: fastcgi-mono-server4 behind nginx on 127.0.0.1.
    /// </summary>
    public class SiteHost : IDisposable
    {
        /// <summary>
        /// Each run gets a new GUID folder, so runs never share files. Field initializers run
        /// before the constructor body, so SiteDir can be built from this field there.
        /// </summary>
        public readonly string SourceDir = Path.Combine(Path.GetTempPath(), "valrelio-" + Guid.NewGuid().ToString("N"), "Source");
        public readonly string SiteDir;
        private readonly string sBaseUrl;
        private readonly Process process;

        public SiteHost()
        {
            // Walks up from the test binaries to the first folder holding start.sh. If no folder
            // holds it, GetDirectoryName gives null past the root and Path.Combine throws.
            string sRoot = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(sRoot, "start.sh")))
            {
                sRoot = Path.GetDirectoryName(sRoot);
            }
            SiteDir = Path.Combine(SourceDir, "VALRELIO.AppFrame.WebSite");
            Copy(Path.Combine(sRoot, "src", "Source", "VALRELIO.AppFrame.WebSite"), SiteDir);
            Copy(Path.Combine(sRoot, "src", "Source", "Biz"), Path.Combine(SourceDir, "Biz"));
            // The first free port serves HTTP, and a second one is taken for FastCGI.
            int iPort = FreePort();
            sBaseUrl = string.Format("http://127.0.0.1:{0}/", iPort);
            ProcessStartInfo info = new ProcessStartInfo("sh", Path.Combine(sRoot, "start.sh")) { UseShellExecute = false };
            info.EnvironmentVariables["SITE"] = SiteDir;
            info.EnvironmentVariables["PORT"] = iPort.ToString();
            info.EnvironmentVariables["FCGI_PORT"] = FreePort().ToString();
            info.EnvironmentVariables["NOBUILD"] = "1";
            process = Process.Start(info);
            // The first check runs before any sleep, and each failed check sleeps one second. The
            // check with i=120 fails the assertion, so the site gets about two minutes plus
            // request time.
            for (int i = 0; !Ready(); i++)
            {
                Assert.True(i < 120, "the site did not start");
                Thread.Sleep(1000);
            }
        }

        private bool Ready()
        {
            try
            {
                // Polls with a fresh client and answers true only on the exact text "true".
                return Call(NewClient(), "Function=RuntimeReady") == "true";
            }
            catch (AggregateException)
            {
                // Result wraps a failed request, such as a refused connection before the server
                // listens, in an AggregateException. Any other exception still escapes the
                // constructor.
                return false;
            }
        }

        private static void Copy(string sFrom, string sTo)
        {
            foreach (string sFile in Directory.GetFiles(sFrom, "*", SearchOption.AllDirectories))
            {
                // The relative path starts past the source folder and its separator. Paths
                // starting with obj are skipped, as are files ending in org.db or biz.config, so
                // the copy starts without them.
                string sRelative = sFile.Substring(sFrom.Length + 1);
                if (sRelative.StartsWith("obj") || sRelative.EndsWith("org.db") || sRelative.EndsWith("biz.config"))
                {
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(sTo, sRelative)));
                // File.Copy throws if the target exists, but the temp folder is new.
                File.Copy(sFile, Path.Combine(sTo, sRelative));
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port. The listener stops at once, so the
            // port is only known to be free at that moment.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int iPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return iPort;
        }

        /// <summary>A client with its own cookies, that is its own session; redirects are not followed.</summary>
        public HttpClient NewClient()
        {
            HttpClientHandler handler = new HttpClientHandler { CookieContainer = new CookieContainer(), AllowAutoRedirect = false };
            // BaseAddress ends in a slash, so relative paths such as Index.aspx resolve under the
            // site root.
            return new HttpClient(handler) { BaseAddress = new Uri(sBaseUrl) };
        }

        /// <summary>Posts the form fields, each "name=value", to Development1.ashx and answers its text.</summary>
        public string Call(HttpClient client, params string[] fields)
        {
            List<KeyValuePair<string, string>> form = new List<KeyValuePair<string, string>>();
            foreach (string sField in fields)
            {
                // Splits at the first '=', so values may contain '=', as SQL with F_ID=1 does. A
                // field without any '=' makes Substring throw.
                int iEqual = sField.IndexOf('=');
                form.Add(new KeyValuePair<string, string>(sField.Substring(0, iEqual), sField.Substring(iEqual + 1)));
            }
            // Blocks on the request and returns the body whatever the status code. A failed
            // connection surfaces as an AggregateException, which Ready relies on.
            return client.PostAsync("Development/Development1.ashx", new FormUrlEncodedContent(form)).Result.Content.ReadAsStringAsync().Result;
        }

        public void Dispose()
        {
            // Sends kill to the sh process running start.sh and waits for the kill command itself.
            // It then waits for the script to exit before removing the files.
            Process.Start("kill", process.Id.ToString()).WaitForExit();
            process.WaitForExit();
            // Deletes the valrelio-<guid> folder, the parent of SourceDir, not just Source.
            Directory.Delete(Path.GetDirectoryName(SourceDir), true);
        }
    }

    /// <summary>
    /// ICollectionFixture makes xUnit build one SiteHost before the first test of the Site
    /// collection and pass it to each class's constructor. xUnit disposes it after the last test.
    /// </summary>
    [CollectionDefinition("Site")]
    public class SiteCollection : ICollectionFixture<SiteHost>
    {
    }
}
