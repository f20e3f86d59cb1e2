// Shared by the stand-in servers of stubs/ (AlleraServer, PhantasmServer, SentryServer): an HTTP listener on
// 127.0.0.1 whose requests are answered one at a time on a background thread.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

public abstract class LocalHttpServer : IDisposable
{
    readonly HttpListener m_Listener = new HttpListener();

    /// <summary>Starts serving "http://127.0.0.1:port" + path (port 0: a free port) and returns that address.</summary>
    protected string Listen(int port, string path, string threadName)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        string url = "http://127.0.0.1:" + port + path;
        m_Listener.Prefixes.Add(url + "/");
        m_Listener.Start();
        new Thread(Serve) { IsBackground = true, Name = threadName }.Start();
        return url;
    }

    /// <summary>Answers one request; a request it fails on is aborted.</summary>
    protected abstract void Answer(HttpListenerContext context);

    public void Dispose()
    {
        m_Listener.Close();
    }

    void Serve()
    {
        while (m_Listener.IsListening)
        {
            HttpListenerContext context;
            try { context = m_Listener.GetContext(); }
            catch (Exception) { return; }
            try { Answer(context); }
            catch (Exception) { context.Response.Abort(); }
        }
    }
}
