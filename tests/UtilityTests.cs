using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using Obneza;
using Obneza.Properties;
using Xunit;

// The jobs share the process's registry, environment and WinForms.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class UtilityTests
{
    /// <summary>
    /// Runs once, before any test touches Registry.LocalMachine, so the variable is already set
    /// when Mono first opens HKLM.
    /// </summary>
    static UtilityTests()
    {
        // Mono reads this at the first use of HKLM: a fresh folder, never the machine's store.
        string registry = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(registry);
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
    }

    public UtilityTests()
    {
        // xUnit builds a new instance for each test. Passing false means a missing JavaSoft key is
        // not an error.
        Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\JavaSoft", false);
    }

    [Theory]
    [InlineData(3500L, 2048L)]
    [InlineData(1000L, 1000L)]
    [InlineData(null, 0L)]
    public void FreeMem2048_CapsAvailableMemoryAndGivesZeroWhenWmiFails(long? availableMB, long expected)
    {
        string meminfo = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        if (availableMB.HasValue)
            File.WriteAllText(meminfo, $"MemTotal: 8388608 kB\nMemAvailable: {availableMB * 1024} kB\n");
        Environment.SetEnvironmentVariable("WMI_MEMINFO", meminfo);

        Assert.Equal(expected, Utility.FreeMem2048());
    }

    [Fact]
    public void InitJavaPath_SavesJavawPathAndSaysJavaFound()
    {
        // A random suffix keeps the expected path different from any value saved by an earlier
        // run.
        string home = "/opt/jre-" + Path.GetRandomFileName();
        JavaSoft(@"Java Runtime Environment\1.8", home);

        Assert.Equal(new[] { "JavaFound" }, CloseBoxes(Utility.InitJavaPath));
        // Reload throws away unsaved in-memory values, so the next assertion passes only if
        // InitJavaPath saved the setting.
        Settings.Default.Reload();
        Assert.Equal(home + @"\bin\javaw.exe", Settings.Default.javaPath);
    }

    [Fact]
    public void InitJavaPath_WarnsOfKeyWithoutJavaHomeThenTakesLaterLocation()
    {
        // Creates the version key with no JavaHome value.
        JavaSoft(@"Java Runtime Environment\1.8", null);
        JavaSoft(@"JDK\17", "/opt/jdk17");

        Assert.Equal(new[] { "BadJavaInformation", "JavaFound" }, CloseBoxes(Utility.InitJavaPath));
        Assert.Equal(@"/opt/jdk17\bin\javaw.exe", Settings.Default.javaPath);
    }

    [Fact]
    public void InitJavaPath_WithoutJavaSaysNoJavaInstalledAndKeepsSetting()
    {
        Settings.Default.javaPath = "kept";

        Assert.Equal(new[] { "NoJavaInstalled" }, CloseBoxes(Utility.InitJavaPath));
        Assert.Equal("kept", Settings.Default.javaPath);
    }

    [Fact]
    public void B64En_EncodesUtf8()
    {
        // The UTF-8 bytes of these two characters encode to this Base64 text.
        Assert.Equal("5Lit5paH", Utility.B64En("中文"));
    }

    [Fact]
    public void HttpGet_AppendsQueryOnlyWhenGiven()
    {
        var withQuery = Exchange(200, "pong", url => Utility.HttpGet(url + "p", "a=1&b=%E4"));

        Assert.Equal("pong", withQuery.result);
        // The trailing space ends the request target, so the query must arrive exactly as given,
        // with %E4 not re-encoded.
        Assert.StartsWith("GET /p?a=1&b=%E4 ", withQuery.seen);
        Assert.StartsWith("GET /p ", Exchange(200, "", url => Utility.HttpGet(url + "p", "")).seen);
    }

    [Fact]
    public void HttpGet_GivesEmptyStringWhenNothingListens()
    {
        // FreePort has already released the port, so the connection is refused.
        Assert.Equal("", Utility.HttpGet($"http://127.0.0.1:{FreePort()}/", ""));
    }

    [Fact]
    public void PostJson_SendsJsonAndGivesReply()
    {
        var (result, seen) = Exchange(200, "{\"ok\":true}", url => Utility.PostJson(url, "{\"名\":1}"));

        Assert.Equal("POST / application/json {\"名\":1}", seen);
        Assert.Equal("{\"ok\":true}", result);
    }

    [Theory]
    [InlineData(403, "#ERR+403denied")]
    [InlineData(500, "#ERR+500")]
    public void PostJson_ErrorStatusGivesCodeAndOnlyForbiddenGivesBody(int status, string expected)
    {
        // Body "denied" appears only for 403, as in "#ERR+403denied". For 500 only the code
        // follows "#ERR+".
        Assert.Equal(expected, Exchange(status, "denied", url => Utility.PostJson(url, "{}")).result);
    }

    static void JavaSoft(string versionKey, string javaHome)
    {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\JavaSoft\" + versionKey))
            if (javaHome != null)
                key.SetValue("JavaHome", javaHome);
    }

    // Runs the job, closing each message box it opens; gives their captions in order.
    static List<string> CloseBoxes(Action job)
    {
        var captions = new List<string>();
        // This is the WinForms timer. Its Tick fires through the message loop that a modal box
        // runs while job is blocked.
        using (var timer = new Timer { Interval = 200 })
        {
            timer.Tick += (s, e) =>
            {
                // ToList takes a copy first, because closing a form changes OpenForms during the
                // loop.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.Visible).ToList())
                {
                    captions.Add(box.Text);
                    box.Close();
                }
            };
            timer.Start();
            job();
        }
        return captions;
    }

    // Answers one request on 127.0.0.1; gives what the call returned and "METHOD url type body".
    static (string result, string seen) Exchange(int status, string reply, Func<string, string> call)
    {
        string url = $"http://127.0.0.1:{FreePort()}/";
        using (var listener = new HttpListener())
        {
            listener.Prefixes.Add(url);
            listener.Start();
            // GetContext blocks until a request arrives, so the server runs on the thread pool
            // while call runs on the test thread.
            Task<string> server = Task.Run(() =>
            {
                HttpListenerContext context = listener.GetContext();
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                byte[] answer = Encoding.UTF8.GetBytes(reply);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
                return $"{context.Request.HttpMethod} {context.Request.RawUrl} {context.Request.ContentType} {body}";
            });
            // call(url) completes first; only then does Result wait for the server's summary of
            // the request.
            return (call(url), server.Result);
        }
    }

    static int FreePort()
    {
        // Port 0 lets the OS choose a free port. It is read, then released so the caller can bind
        // to it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }
}
