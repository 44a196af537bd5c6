using System.Net;
using System.Net.Sockets;
using System.Text;

namespace AiWorker.Desktop;

/// <summary>
/// Jedna instancja pod Mono: tam nazwany Mutex i EventWaitHandle istnieją tylko w obrębie procesu, więc pierwsza
/// instancja trzyma abstrakcyjne gniazdo unix (znika razem z procesem), a druga łączy się z nim zamiast
/// sygnalizować zdarzenie „pokaż okno”.
/// </summary>
static class MonoSingleInstance
{
    public static bool IsMono => Type.GetType("Mono.Runtime") != null;

    /// <summary>True for the first instance; a later one wakes the first instance's show event and gets false.</summary>
    public static bool Claim(string showEventName)
    {
        var endPoint = new AbstractUnixEndPoint("AIWorkplaceAssistant.Single." + Environment.UserName);
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        try { socket.Bind(endPoint); }
        catch (SocketException e) when (e.SocketErrorCode == SocketError.AddressAlreadyInUse)
        {
            socket.Dispose();
            // Już działa – samo połączenie jest prośbą o pokazanie okna.
            using var client = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            try { client.Connect(endPoint); } catch (SocketException) { }
            return false;
        }
        catch (SocketException) { socket.Dispose(); return true; }   // no unix sockets here: no check, as before
        socket.Listen(4);
        new Thread(() =>
        {
            while (true)
            {
                using (socket.Accept()) { }
                // The show event is named within this process, so it opens here as on Windows.
                try { EventWaitHandle.OpenExisting(showEventName).Set(); } catch { }
            }
        }) { IsBackground = true }.Start();
        return true;
    }

    /// <summary>sockaddr_un with a name in Linux's abstract namespace (leading NUL, no file).</summary>
    sealed class AbstractUnixEndPoint(string name) : EndPoint
    {
        public override AddressFamily AddressFamily => AddressFamily.Unix;

        public override SocketAddress Serialize()
        {
            byte[] path = Encoding.UTF8.GetBytes("\0" + name);
            var address = new SocketAddress(AddressFamily.Unix, 2 + path.Length);
            for (int i = 0; i < path.Length; i++) address[2 + i] = path[i];
            return address;
        }

        public override EndPoint Create(SocketAddress address) => this;
    }
}
