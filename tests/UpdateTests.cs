/*
 * Checks the self-update path against a local HTTP server that stands in for the releases
 * endpoint: the constructor picks a free loopback port, starts an HttpListener on it, serves from
 * a background thread, and points the RECOMP_RELEASES environment variable at it. Release fills
 * the path-to-body table with a latest-release JSON and a three-byte asset. The tests then read
 * the latest tag and asset link, download and replace a file, and check when a release counts as
 * no update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

public class UpdateTests : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    // What the server answers, by path.
    readonly Dictionary<string, byte[]> answers = new Dictionary<string, byte[]>();
    readonly string url;

    public UpdateTests()
    {
        // Port 0 lets the system choose a free port, which is read and then released so the
        // HttpListener can bind it.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
        free.Stop();
        listener.Prefixes.Add(url);
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
        // Dispose clears this variable again so it does not carry over to other tests.
        Environment.SetEnvironmentVariable("RECOMP_RELEASES", url + "releases");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("RECOMP_RELEASES", null);
        listener.Close();
    }

    void Serve()
    {
        // The loop ends when Dispose closes the listener, which makes GetContext throw one of the
        // exceptions caught below.
        try
        {
            while (true)
            {
                HttpListenerContext c = listener.GetContext();
                byte[] body;
                // Unknown paths get 404 with an empty body, since TryGetValue leaves body null.
                c.Response.StatusCode = answers.TryGetValue(c.Request.Url.AbsolutePath, out body) ? 200 : 404;
                if (body != null) c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
        }
        catch (HttpListenerException) {}
        catch (ObjectDisposedException) {}
    }

    void Release(string tag, string asset)
    {
        // The asset's size of 3 matches the three bytes served at its download link.
        answers["/releases/latest"] = Encoding.UTF8.GetBytes("{\"tag_name\":\"" + tag + "\",\"html_url\":\"x\",\"assets\":[{\"name\":\"" + asset +
            "\",\"size\":3,\"browser_download_url\":\"" + url + "download/" + asset + "\"}]}");
        answers["/download/" + asset] = new byte[] { 1, 2, 3 };
    }

    [Fact]
    public void TheNewestInstallerReplacesTheRunningOne()
    {
        Release("v99.0.0", "ssx3-recomp.exe");
        string download;
        string tag = Install.LatestRelease(out download);
        Assert.Equal("v99.0.0", tag);
        Assert.Equal(url + "download/ssx3-recomp.exe", download);
        string target = Path.Combine(Path.GetTempPath(), "update-test-" + Guid.NewGuid().ToString("N") + ".exe");
        File.WriteAllBytes(target, new byte[] { 9 });
        try
        {
            Install.Replace(Install.DownloadUpdate(download, tag), target);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(target));
        }
        finally
        {
            File.Delete(target);
            // Both the target and any ".old" copy left beside it are removed.
            File.Delete(target + ".old");
        }
    }

    [Fact]
    public void AReleaseWithoutTheInstallerOrNotNewerIsNoUpdate()
    {
        Release("v99.0.0", "source.zip");
        string download;
        Assert.True(Install.IsNewer(Install.LatestRelease(out download)));
        // A newer tag whose assets lack the installer gives a null download link.
        Assert.Null(download);
        Release("v" + Install.AppVersion, "ssx3-recomp.exe");
        Assert.False(Install.IsNewer(Install.LatestRelease(out download)));
    }
}
