using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Fenroria;

/// <summary>
/// Opens this PC's port on the router (NAT-PMP, then UPnP), finds the internet
/// address, keeps both up to date, and says why a transfer may not be able to reach this PC.
/// </summary>
public sealed class PortMapper
{
    public string Status { get; private set; } = "Checking…";
    public string? PublicAddress { get; private set; }
    public ushort? PublicPort { get; private set; }
    public Method? MappedBy { get; private set; }
    public Action? OnChange;

    /// <summary>Where this PC stands; see <see cref="Reachability"/>.</summary>
    public Reachability State { get; private set; } = Reachability.Checking;

    /// <summary>When a computer outside this network last reached this PC on it.</summary>
    public DateTime? ConfirmedAt { get; private set; }

    /// <summary>The internet address the router reported when it opened the port.</summary>
    public string? RouterAddress { get; private set; }

    /// <summary>Endpoints this PC can be reached at over IPv6, which needs a hole in the
    /// router's firewall rather than a port mapping.</summary>
    public List<string> IPv6Addresses { get; private set; } = new();

    /// <summary>Whether the router will let outside traffic in over IPv6.</summary>
    public bool? IPv6Open { get; private set; }

    /// <summary>A computer out there can reach this PC directly over IPv6, without the
    /// router in the middle, so NAT is no longer the question.</summary>
    private bool HasIPv6 => IPv6Addresses.Count > 0 && IPv6Open != false;

    /// <summary>Whether sending to this PC has any chance of working right now.</summary>
    public bool MightBeReachable => Callbacks.TestDir != null || State switch
    {
        Reachability.Checking or Reachability.Ready or Reachability.Confirmed or Reachability.NotOpened => PublicAddress != null || HasIPv6,
        Reachability.DoubleRouter or Reachability.ProviderShared => HasIPv6,
        _ => false,
    };

    /// <summary>Working or confirmed: this PC is as reachable as it can be.</summary>
    public bool IsGood => State is Reachability.Ready or Reachability.Confirmed;

    public enum Reachability
    {
        Checking,
        /// <summary>The port is open, but nothing outside has reached it yet.</summary>
        Ready,
        /// <summary>Confirmed by an outside one.</summary>
        Confirmed,
        /// <summary>On a home network on its own, but the router says no.</summary>
        NotOpened,
        /// <summary>Another router between this one and the internet.</summary>
        DoubleRouter,
        /// <summary>The address behind the router is not one the internet will route to.</summary>
        ProviderShared,
        Offline,
    }

    public string Headline => State switch
    {
        Reachability.Checking => "Checking your connection…",
        Reachability.Ready => "Ready — other computers can connect to this one directly",
        Reachability.Confirmed => "Working — a computer outside your network connected directly",
        Reachability.NotOpened => "Your router didn’t open Fenroria’s port",
        Reachability.DoubleRouter => "There are two routers between this PC and the internet",
        Reachability.ProviderShared => "Your internet provider shares your internet address",
        _ => "Not connected to the internet",
    };

    public enum Method { NatPmp, UPnP }

    /// <summary>Something reached this PC from outside, so it knows it works.</summary>
    public void ConfirmedFromOutside()
    {
        ConfirmedAt = DateTime.UtcNow;
        // The time is kept even without an address, so a later Refresh can still promote Ready or
        // NotOpened within a day.
        if (State != Reachability.Confirmed && PublicAddress != null)
            State = Reachability.Confirmed;
    }

    private ushort port = SyncConstants.DefaultPort;
    private IDisposable? timer;

    /// <summary>Start once, with the port this PC is listening on.</summary>
    public void Start(ushort port)
    {
        this.port = port;
        // This runs once straight away, so the first status doesn't wait for the timer.
        Refresh();
        // Disposing the earlier timer lets Start be called again without two timers refreshing.
        timer?.Dispose();
        timer = MainThread.Every(1200, Refresh);
    }

    /// <summary>Safe to call any time; re-opens the mapping and re-reads the address.</summary>
    public void Refresh() => MainThread.Run(async () =>
    {
        // Captured so every step of this pass uses one port, even if Start changes it during an
        // await.
        var port = this.port;
        var mapped = await Task.Run(() => Map(port));
        // NAT-PMP may grant a different external port. Without a mapping, or when no port came
        // back, the local port is what outsiders would use.
        var internetPort = mapped.Method == null ? port : (ushort)(mapped.Port ?? port);
        var address = await LookUpPublicAddress();
        address ??= mapped.Router != null && !IsSharedOrPrivate(mapped.Router) ? mapped.Router : null;
        // This is compared before the properties are overwritten below. Doing the assignments
        // first would make it always false.
        var changed = address != PublicAddress || internetPort != PublicPort;
        PublicAddress = address;
        PublicPort = internetPort;
        MappedBy = mapped.Method;
        RouterAddress = mapped.Router;
        // When the router's report is the fallback, router and internet match, so this can't come
        // out as DoubleRouter or ProviderShared.
        State = Classify(mapped.Method != null, mapped.Router, address);
        var v6 = await Task.Run(() => OpenIPv6(port));
        var v6Changed = !Enumerable.SequenceEqual(v6.Endpoints, IPv6Addresses);
        IPv6Addresses = v6.Endpoints;
        // No endpoints forces false, so HasIPv6 is false. Null stays null, meaning the router
        // couldn't be asked, and HasIPv6 still counts that as possibly open.
        IPv6Open = v6.Endpoints.Count == 0 ? false : v6.Open;

        // Already confirmed within a day: don't let a later guess take that back.
        if (State is Reachability.Ready or Reachability.NotOpened
            && ConfirmedAt is DateTime at && (DateTime.UtcNow - at).TotalSeconds < 86400 && !changed)
            State = Reachability.Confirmed;

        Status = address != null
            ? mapped.Method != null
                ? internetPort == port
                    ? $"Reachable at {address} (port {port} opened on your router by {(mapped.Method == Method.NatPmp ? "NAT-PMP" : "UPnP")})"
                    : $"Reachable at {address}, port {internetPort} (your router chose it; it leads to this PC’s port {port}, via {(mapped.Method == Method.NatPmp ? "NAT-PMP" : "UPnP")})"
                : $"Public address {address}. Your router didn’t open port {port} automatically."
            : "Couldn’t find this PC’s internet address.";
        // Classify returns these two only when address is non-null, so the text never ends blank.
        if (State is Reachability.ProviderShared or Reachability.DoubleRouter)
            Status = "Internet address " + address;
        // This is only mentioned when IPv4 hasn't already made this PC reachable.
        if (IPv6Open == true && !IsGood) Status += " · Open over IPv6";
        // This fires only on address, port or IPv6 list changes. A change of State alone raises
        // nothing.
        if (changed || v6Changed) OnChange?.Invoke();
    });

    /// <summary>How reachable this PC is, from what the router and the internet reported.</summary>
    private static Reachability Classify(bool mapped, string? router, string? internet)
    {
        // Without an internet address, nothing the router said matters.
        if (internet == null) return Reachability.Offline;
        // The router saw a different address than the internet did, so something else translates
        // between them.
        if (router != null && router != internet)
        {
            var parts = router.Split('.').Select(x => int.TryParse(x, out var n) ? n : -1).ToArray();
            if (parts.Length == 4 && parts[0] == 100 && parts[1] >= 64 && parts[1] <= 127)
                return Reachability.ProviderShared;
            // A private router address means a second home router sits upstream. A public but
            // different one means the provider translates.
            return NetworkInfo.IsPrivate(router) ? Reachability.DoubleRouter : Reachability.ProviderShared;
        }
        return mapped ? Reachability.Ready : Reachability.NotOpened;
    }

    private static bool IsSharedOrPrivate(string ip)
    {
        var p = ip.Split('.').Select(x => int.TryParse(x, out var n) ? n : -1).ToArray();
        // Anything that isn't four parts, an IPv6 address included, counts as unusable.
        if (p.Length != 4) return true;
        return NetworkInfo.IsPrivate(ip) || (p[0] == 100 && p[1] >= 64 && p[1] <= 127);
    }

    private static async Task<string?> LookUpPublicAddress()
    {
        foreach (var service in new[]
        {
            "https://api.ipify.org",
            "https://ifconfig.me/ip",
            "https://icanhazip.com",
        })
        {
            try
            {
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                var ip = (await Cloud.Http.GetStringAsync(service, cts.Token)).Trim();
                // Only a four-part dotted reply counts. An IPv6 answer or an error page moves on
                // to the next service. Each service gets 8 seconds, so all three failing takes up
                // to 24.
                if (ip.Split('.').Length == 4) return ip;
            }
            catch { /* try the next service */ }
        }
        return null;
    }

    /// <summary>
    /// Asks the router to open the port: NAT-PMP first, then UPnP.
    /// Returns the address the router reported.
    /// </summary>
    private static (string? Router, Method? Method, ushort? Port) Map(ushort port)
    {
        var gateway = NetworkInfo.DefaultGateway();
        if (gateway == null) return (null, null, null);

        // NAT-PMP is tried first. UPnP always asks for the same external port, so the requested
        // port is returned for it.
        if (NatPmpMap(gateway, port) is { } pmp)
            return (pmp.Router, Method.NatPmp, pmp.Port);
        if (UpnpMap(port) is { } ip)
            return (ip, Method.UPnP, port);
        return (null, null, null);
    }

    // --- NAT-PMP (RFC 6886): port 5351 on the router ---

    private static byte[]? Udp(byte[] payload, string host, int port, double timeout = 1.5)
    {
        try
        {
            // IPv4 only. A timeout, a send error or an unparsable host all come back as null, and
            // only the first datagram is read.
            using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // The timeout is in seconds here and in milliseconds on the socket: 1.5 becomes 1500.
            socket.ReceiveTimeout = (int)(timeout * 1000);
            socket.SendTo(payload, new IPEndPoint(IPAddress.Parse(host), port));
            var buffer = new byte[2048];
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            var n = socket.ReceiveFrom(buffer, ref from);
            return n > 0 ? buffer[..n] : null;
        }
        catch { return null; }
    }

    private static (string Router, ushort Port)? NatPmpMap(string gateway, ushort port)
    {
        // Ask for a TCP mapping with the same external port, for two hours.
        uint lifetime = 7200;
        // Twelve bytes, big-endian: version, opcode 2 (TCP), two reserved, internal port,
        // suggested external port, then lifetime in seconds.
        var req = new byte[]
        {
            0, 2, 0, 0,                                  // version 0, opcode TCP mapping
            (byte)(port >> 8), (byte)port, (byte)(port >> 8), (byte)port,
            (byte)(lifetime >> 24), (byte)(lifetime >> 16), (byte)(lifetime >> 8), (byte)lifetime,
        };
        var reply = Udp(req, gateway, 5351);
        // A mapping reply is 16 bytes with opcode 130 (128 + 2) and a zero result code in bytes
        // 2–3.
        if (reply == null || reply.Length < 16 || reply[1] != 130 || reply[2] != 0 || reply[3] != 0)
            return null;
        // This is the port the router actually granted. A value of 0 falls back to the requested
        // one.
        var assigned = (ushort)((reply[10] << 8) | reply[11]);

        // Opcode 0 asks for the external address. Its reply is opcode 128, with the address in
        // bytes 8–11.
        var ext = Udp(new byte[] { 0, 0 }, gateway, 5351);
        if (ext == null || ext.Length < 12 || ext[1] != 128 || ext[3] != 0) return null;
        return ($"{ext[8]}.{ext[9]}.{ext[10]}.{ext[11]}", assigned == 0 ? port : assigned);
    }

    // --- UPnP (IGD): SSDP discovery, then a SOAP call ---

    private static string? UpnpMap(ushort port)
    {
        // The router forwards to this address, so it has to be this PC's LAN address. The first
        // private one is taken.
        var lan = NetworkInfo.LocalIPv4Addresses().FirstOrDefault(NetworkInfo.IsPrivate);
        if (lan == null) return null;

        var location = SsdpDiscover();
        if (location == null) return null;

        var control = ControlURL(location);
        if (control == null) return null;

        var args = $"<NewRemoteHost></NewRemoteHost><NewExternalPort>{port}</NewExternalPort><NewProtocol>TCP</NewProtocol>" +
                   $"<NewInternalPort>{port}</NewInternalPort><NewInternalClient>{lan}</NewInternalClient>" +
                   "<NewEnabled>1</NewEnabled><NewPortMappingDescription>Fenroria</NewPortMappingDescription><NewLeaseDuration>0</NewLeaseDuration>";
        if (Soap(control.Value.Url, control.Value.Service, "AddPortMapping", args) == null) return null;

        var external = Soap(control.Value.Url, control.Value.Service, "GetExternalIPAddress", "");
        var ip = external == null ? null : Between(external, "<NewExternalIPAddress>", "</NewExternalIPAddress>");
        return ip != null && ip.Split('.').Length == 4 ? ip : null;
    }

    // --- IPv6, which has no NAT: the router keeps outside traffic out unless it is asked ---

    /// <summary>This PC's IPv6 addresses, and whether the router lets outside traffic
    /// reach them, asking it to open a pinhole for each if its firewall is on.</summary>
    private static (List<string> Endpoints, bool? Open) OpenIPv6(ushort port)
    {
        var addresses = NetworkInfo.GlobalIPv6Addresses();
        // Refresh turns this empty list into IPv6Open = false.
        if (addresses.Count == 0) return (addresses, null);

        var location = SsdpDiscover();
        if (location == null) return (addresses, null);

        string xml;
        try
        {
            using var cts = new CancellationTokenSource(4000);
            xml = Cloud.Http.GetStringAsync(location, cts.Token).GetAwaiter().GetResult();
        }
        catch { return (addresses, null); }

        // The controlURL taken is the first one after this service type, so it is assumed to
        // belong to that service.
        var at = xml.IndexOf("<serviceType>urn:schemas-upnp-org:service:WANIPv6FirewallControl:1</serviceType>", StringComparison.Ordinal);
        if (at < 0) return (addresses, null);
        var rest = xml[at..];
        var path = Between(rest, "<controlURL>", "</controlURL>");
        if (path == null || !Uri.TryCreate(location, path, out var url))
            return (addresses, null);

        var service = "urn:schemas-upnp-org:service:WANIPv6FirewallControl:1";
        var status = Soap(url, service, "GetFirewallStatus", "");
        // Only an explicit "0" means the firewall is off. Anything else, including no answer, goes
        // on to ask for pinholes.
        if (status != null && Between(status, "<FirewallEnabled>", "</FirewallEnabled>") == "0")
            return (addresses, true);

        // A pinhole for each address, from any remote host, leased for an hour.
        var opened = false;
        foreach (var ip in addresses)
        {
            // An empty RemoteHost and RemotePort 0 allow any remote peer. Protocol 6 is TCP, and
            // the lease is 3600 seconds.
            var args = $"<RemoteHost></RemoteHost><RemotePort>0</RemotePort><InternalClient>{ip}</InternalClient>"
                     + $"<InternalPort>{port}</InternalPort><Protocol>6</Protocol><LeaseTime>3600</LeaseTime>";
            var added = Soap(url, service, "AddPinhole", args);
            if (added != null && Between(added, "<UniqueID>", "</UniqueID>") != null)
                opened = true;
        }
        // When no pinhole is granted the result is null, not false, so the addresses still count
        // as possibly reachable.
        return (addresses, opened ? true : null);
    }

    private static Uri? SsdpDiscover()
    {
        // The gateway may be the first or the second version of the device.
        foreach (var target in new[]
        {
            "urn:schemas-upnp-org:device:InternetGatewayDevice:1",
            "urn:schemas-upnp-org:device:InternetGatewayDevice:2",
        })
        {
            var search =
                "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: " + target + "\r\n\r\n";
            // MX 2 lets devices wait up to two seconds before answering, hence the 2.5-second
            // wait. Only the first reply is read.
            var reply = Udp(Encoding.UTF8.GetBytes(search), "239.255.255.250", 1900, 2.5);
            if (reply == null) continue;
            // SSDP header names are matched without regard to case.
            foreach (var line in Encoding.UTF8.GetString(reply).Split("\r\n"))
                if (line.StartsWith("location:", StringComparison.OrdinalIgnoreCase) &&
                    Uri.TryCreate(line["location:".Length..].Trim(), UriKind.Absolute, out var located))
                    return located;
        }
        return null;
    }

    /// <summary>The control URL and service for the NAT that carries IPv4 traffic.</summary>
    private static (Uri Url, string Service)? ControlURL(Uri location)
    {
        string xml;
        try
        {
            using var cts = new CancellationTokenSource(4000);
            xml = Cloud.Http.GetStringAsync(location, cts.Token).GetAwaiter().GetResult();
        }
        catch { return null; }

        // The first connection service found, newest version first.
        foreach (var service in new[]
        {
            "urn:schemas-upnp-org:service:WANIPConnection:2",
            "urn:schemas-upnp-org:service:WANIPConnection:1",
            "urn:schemas-upnp-org:service:WANPPPConnection:1",
        })
        {
            var at = xml.IndexOf($"<serviceType>{service}</serviceType>", StringComparison.Ordinal);
            if (at < 0) continue;
            var rest = xml[at..];
            var path = Between(rest, "<controlURL>", "</controlURL>");
            // Relative control paths are resolved against the description's location.
            if (path != null && Uri.TryCreate(location, path, out var url))
                return (url, service);
        }
        return null;
    }

    private static string? Soap(Uri url, string service, string action, string args)
    {
        var envelope =
            "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>" +
            $"<u:{action} xmlns:u=\"{service}\">{args}</u:{action}></s:Body></s:Envelope>";
        try
        {
            var req = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(envelope, Encoding.UTF8, "text/xml"),
            };
            // UPnP expects the action as a quoted "service#action" value.
            req.Headers.TryAddWithoutValidation("SOAPAction", $"\"{service}#{action}\"");
            using var cts = new CancellationTokenSource(4000);
            var resp = Cloud.Http.SendAsync(req, cts.Token).GetAwaiter().GetResult();
            // An HTTP error status counts as a failure, just like an exception.
            return resp.IsSuccessStatusCode
                ? resp.Content.ReadAsStringAsync().GetAwaiter().GetResult()
                : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns the trimmed text between the first a and the next b after it, or null if either is
    /// missing.
    /// </summary>
    private static string? Between(string s, string a, string b)
    {
        var i = s.IndexOf(a, StringComparison.Ordinal);
        if (i < 0) return null;
        var j = s.IndexOf(b, i + a.Length, StringComparison.Ordinal);
        return j < 0 ? null : s[(i + a.Length)..j].Trim();
    }
}
