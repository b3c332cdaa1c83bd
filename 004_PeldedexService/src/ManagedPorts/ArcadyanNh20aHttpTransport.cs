/*
 * Drives an NH20A router's web interface over plain HTTP at one fixed IPv4 origin. It signs in,
 * reads the port-map page and scripts as evidence, and submits port-map and DHCP
 * static-reservation changes through the router's form endpoint. Network operations take the
 * single-slot semaphore, so they never interleave on the shared cookie session or the sign-in
 * flags. Reads go through ReadCoreAsync, which signs in when needed and rejects routers that fail
 * the fingerprint. Mutations re-read and check the reviewed state, submit once, then poll up to
 * six times until the router shows the expected values. Failures surface as messages that say
 * whether a submission may already have happened.
 */
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Runtime.Versioning;
using Peldedex.Core.Networking;
using Peldedex.Core.ManagedPorts;
using Peldedex.Service.Activity;
namespace Peldedex.Service.ManagedPorts;

internal sealed partial class ArcadyanNh20aHttpTransport : IArcadyanNh20aEvidenceSource, IDisposable
{
    private readonly Uri origin;
    /// <summary>
    /// One client for the object's lifetime. With the default handler, its cookies carry the router
    /// session between calls.
    /// </summary>
    private readonly HttpClient http;
    /// <summary>
    /// Decides whether an IPv4 string belongs to this machine. Port-map targets must pass it before
    /// any plan is built.
    /// </summary>
    private readonly Func<string,bool> isLocalHost;
    /// <summary>
    /// Allows one operation at a time, so sign-in state, cookies and read-then-submit sequences are
    /// never shared by two callers.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Set only after LoginAsync posts its form. SendAsync clears it and authenticatedUser when the
    /// router redirects or serves its sign-in page, and LogoutAsync clears it in its finally block.
    /// </summary>
    private bool authenticated;
    private string authenticatedUser;
    /// <summary>
    /// Model list handed to the fingerprint check on every read; settable, so a caller can widen or
    /// narrow what counts as a match.
    /// </summary>
    internal IReadOnlyList<string> AcceptedModels { get; set; } = RouterDefinitionSet.BuiltIn.For("arcadyan-nh20a").Models;
    internal ArcadyanNh20aHttpTransport(string routerAddress, HttpMessageHandler handler = null, Func<string,bool> isLocalHost = null) {
        // The parsed address must print back as the exact input string, so only the canonical
        // dotted IPv4 form is accepted and IPv6 is rejected.
        if (!IPAddress.TryParse(routerAddress,out var parsed) || parsed.AddressFamily != AddressFamily.InterNetwork || parsed.ToString()!=routerAddress) throw new ArgumentException("Configure one exact IPv4 router origin.");
        // The default handler does not follow redirects, so a 3xx reaches SendAsync as the sign-in
        // or session-end signal. The default local-host test compares the string with the unicast
        // addresses of interfaces that are up.
        origin=new($"http://{routerAddress}/"); handler??=new HttpClientHandler { AllowAutoRedirect=false, UseCookies=true, UseProxy=false }; http=new HttpClient(handler){Timeout=TimeSpan.FromSeconds(12)}; this.isLocalHost=isLocalHost??(address=>NetworkInterface.GetAllNetworkInterfaces().Where(n=>n.OperationalStatus==OperationalStatus.Up).SelectMany(n=>n.GetIPProperties().UnicastAddresses).Any(a=>a.Address.ToString()==address));
    }
    /// <summary>
    /// Holds the gate for the whole read and returns only the evidence part of ReadCoreAsync's
    /// result.
    /// </summary>
    public async Task<ArcadyanNh20aEvidence> ReadAsync(ManagedPortsConfiguration configuration,string password,CancellationToken cancellationToken) { await gate.WaitAsync(cancellationToken).ConfigureAwait(false); try { return (await ReadCoreAsync(configuration,password,cancellationToken).ConfigureAwait(false)).Evidence; } finally { gate.Release(); } }
    /// <summary>
    /// Takes the gate through ReadAsync, then parses the port-map script from the returned
    /// evidence.
    /// </summary>
    internal async Task<ArcadyanPortMapTable> ReadTableAsync(ManagedPortsConfiguration configuration,string password,CancellationToken cancellationToken)
        => ArcadyanPortMapTable.Parse((await ReadAsync(configuration,password,cancellationToken).ConfigureAwait(false)).PortMapScript);
    /// <summary>
    /// The plan delegate runs inside MutateAsync on the freshly read table, after the digest check.
    /// The target must be this host, and the new ports must not overlap any existing row.
    /// </summary>
    internal Task<ArcadyanPortMapTable> CreateAsync(ManagedPortsConfiguration configuration,string password,ArcadyanPortMapRuleSpec spec,string expectedDigest,CancellationToken cancellationToken)
        => MutateAsync(configuration,password,expectedDigest,table => { RequireLocalTarget(spec.TargetIpv4); RequireUnusedPorts(table,spec,null); return table.PlanCreate(spec,expectedDigest); },cancellationToken);
    /// <summary>
    /// Both the current and the new target must be this host. The overlap test skips the row's own
    /// slot, so an update that keeps its ports does not collide with itself.
    /// </summary>
    internal Task<ArcadyanPortMapTable> UpdateAsync(ManagedPortsConfiguration configuration,string password,ArcadyanPortMapRow expectedRow,ArcadyanPortMapRuleSpec spec,string expectedDigest,CancellationToken cancellationToken)
        => MutateAsync(configuration,password,expectedDigest,table => { RequireLocalTarget(expectedRow.TargetIpv4); RequireLocalTarget(spec.TargetIpv4); RequireUnusedPorts(table,spec,expectedRow.Slot); return table.PlanUpdate(expectedRow,spec,expectedDigest); },cancellationToken);
    /// <summary>
    /// Deleting needs only the existing row's target to be this host.
    /// </summary>
    internal Task<ArcadyanPortMapTable> DeleteAsync(ManagedPortsConfiguration configuration,string password,ArcadyanPortMapRow expectedRow,string expectedDigest,CancellationToken cancellationToken)
        => MutateAsync(configuration,password,expectedDigest,table => { RequireLocalTarget(expectedRow.TargetIpv4); return table.PlanDelete(expectedRow,expectedDigest); },cancellationToken);
    internal void RequireLocalTarget(string address) { if (!isLocalHost(address)) throw new InvalidOperationException("The reviewed target is not this test host. No router rule was changed."); }
    /// <summary>
    /// Port ranges are inclusive: each start must not exceed the other's end. A row on 8000-8010
    /// and a spec on 8010-8020 overlap (8000≤8020 and 8010≤8010), while 8011-8020 does not.
    /// Protocols clash when they are equal or either side is Both. With exceptSlot null, every row
    /// is checked.
    /// </summary>
    internal static void RequireUnusedPorts(ArcadyanPortMapTable table,ArcadyanPortMapRuleSpec spec,int? exceptSlot) {
        if (table.Rows.Any(row=>row.Slot!=exceptSlot && row.PublicStartPort<=spec.PublicEndPort && spec.PublicStartPort<=row.PublicEndPort && (row.Protocol==spec.Protocol || row.Protocol==Peldedex.Service.ArcadyanPortMapProtocol.Both || spec.Protocol==Peldedex.Service.ArcadyanPortMapProtocol.Both))) throw new InvalidOperationException("The requested external ports overlap an existing row. No router rule was changed.");
    }
    /// <summary>
    /// Read, check the digest, plan, submit and verify, all under one hold of the gate, so no other
    /// call can change the table between the check and the post.
    /// </summary>
    private async Task<ArcadyanPortMapTable> MutateAsync(ManagedPortsConfiguration configuration,string password,string expectedDigest,Func<ArcadyanPortMapTable,ArcadyanPortMapChange> plan,CancellationToken token) {
        await gate.WaitAsync(token).ConfigureAwait(false);
        // Flips just before the POST, so the catch blocks can tell whether the router may already
        // have applied the change.
        var submitted=false;
        try {
            var read=await ReadCoreAsync(configuration,password,token).ConfigureAwait(false);
            // The caller's digest describes the table the user reviewed. Any difference aborts
            // before anything is sent.
            if (read.Table.EvidenceDigest()!=expectedDigest) throw new InvalidOperationException("The router table changed since review. No router rule was changed.");
            // The expected snapshot is computed before submitting. It is the whole flattened table
            // with the plan's changed fields applied.
            var change=plan(read.Table); var expected=ExpectedValues(read.Table,change);
            // The codec built from the page supplies the form token and the value encoding the
            // router expects.
            using var codec=ArcadyanNh20aWireCodec.FromPage(read.Page);
            var fields=new List<KeyValuePair<string,string>> { new("action",codec.Encode(change.Command)), new("action_params",codec.Encode(change.CommandParameter)), new("httoken",codec.Token), new("submit_button","nat_port_map.htm") };
            fields.AddRange(change.ChangedFields.Select(field=>new KeyValuePair<string,string>(field.Id,codec.Encode(field.Value))));
            using var content=new FormUrlEncodedContent(fields);
            using var request=new HttpRequestMessage(HttpMethod.Post,new Uri(origin,"apply_abstract.cgi")){Content=content};
            // Referer and Origin present the POST as coming from the port-map page on the router
            // itself.
            request.Headers.Referrer=new(origin,"nat_port_map.htm"); request.Headers.TryAddWithoutValidation("Origin",origin.GetLeftPart(UriPartial.Authority));
            // A send that throws still counts as submitted, because the router may have acted
            // before the failure.
            submitted=true; await SendAsync(request,false,token).ConfigureAwait(false);
            // Up to six reads with 500 ms between them, five waits in all. allowLogin is false, so
            // a session lost after submitting is reported rather than silently renewed. Success
            // needs every slot's raw value to equal the snapshot.
            for(var attempt=0; attempt<6; attempt++) { read=await ReadCoreAsync(configuration,password,token,false).ConfigureAwait(false); if (AllValues(read.Table).SequenceEqual(expected)) return read.Table; if(attempt<5) await Task.Delay(TimeSpan.FromMilliseconds(500),token).ConfigureAwait(false); }
            // Six mismatched reads end here. This exception and ReadCoreAsync's expired-session
            // one fall outside the filtered catch below and propagate as they are.
            throw new InvalidOperationException("The submitted router change could not be verified. Inspect the test row before any retry.");
        } catch (OperationCanceledException) when(token.IsCancellationRequested) { if(submitted) throw new OperationCanceledException("Router submission may have completed; inspect the test row before any retry.",token); throw; }
        catch (Exception exc) when(exc is HttpRequestException or TaskCanceledException or InvalidDataException) { throw new InvalidOperationException(submitted?"Router submission may have completed, but verification failed. Inspect the exact test row before any retry.":"Router authentication or inspection failed. No router rule was changed."); }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Flattens the table slot by slot: all fields of slot 0, then all of slot 1, and so on. The
    /// length is capacity times field count.
    /// </summary>
    private static string[] AllValues(ArcadyanPortMapTable table)=>Enumerable.Range(0,table.Capacity).SelectMany(slot=>ArcadyanPortMapTable.Fields.Select(field=>table.RawValue(field.Id,slot))).ToArray();
    /// <summary>
    /// Uses the same ordering as AllValues, so the two arrays compare element by element.
    /// ToDictionary throws if the change lists one field id twice.
    /// </summary>
    private static string[] ExpectedValues(ArcadyanPortMapTable table,ArcadyanPortMapChange change)
    {
        var fields=change.ChangedFields.ToDictionary(field=>field.Id,field=>field.Value,StringComparer.Ordinal);
        // A changed value is looked up by the slot-qualified id from FieldId. Any slot or field
        // the change doesn't name keeps its current raw value.
        return Enumerable.Range(0,table.Capacity).SelectMany(slot=>ArcadyanPortMapTable.Fields.Select(field=>fields.TryGetValue(ArcadyanPortMapTable.FieldId(field.Id,slot),out var value)?value:table.RawValue(field.Id,slot))).ToArray();
    }
    private async Task<(ArcadyanNh20aEvidence Evidence,ArcadyanPortMapTable Table,string Page)> ReadCoreAsync(ManagedPortsConfiguration configuration,string password,CancellationToken token,bool allowLogin=true) {
        // A configuration for another router, or one with no user name, is refused before any
        // request.
        if(configuration.RouterAddress!=origin.Host || string.IsNullOrWhiteSpace(configuration.RouterUserName)) throw new InvalidOperationException("Router configuration does not match this session's configured origin.");
        var signedInNow=false;
        // Signs in when there is no session or a different user is configured. During post-submit
        // verification, signing in again is refused instead.
        if(!authenticated || authenticatedUser!=configuration.RouterUserName){ if(!allowLogin) throw new InvalidOperationException("Router session expired after submission; inspect the test row."); await LoginAsync(configuration.RouterUserName,password,token).ConfigureAwait(false); signedInNow=true; }
        // If sign-in just happened and the first page read found the sign-in form, SendAsync has
        // cleared the flag. That case is reported as rejected credentials. Other
        // InvalidDataExceptions pass through unchanged.
        string page; try { page=await GetAsync("nat_port_map.htm",token).ConfigureAwait(false); }
        catch(InvalidDataException) when(signedInNow && !authenticated) { throw new RouterSignInRejectedException("The NH20A router rejected the user name or password."); }
        // The page's token and one millisecond timestamp build the query for both script requests.
        // The timestamp appears twice.
        using var codec=ArcadyanNh20aWireCodec.FromPage(page); var stamp=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var query="?_tn="+Uri.EscapeDataString(codec.Token)+"&_t="+stamp+"&_="+stamp;
        var script=await GetAsync("cgi/cgi_nat_port_map.js"+query,token).ConfigureAwait(false);
        var status=await GetAsync("cgi/cgi_router_status.js"+query,token).ConfigureAwait(false);
        // Each inline base64 GIF data URI is replaced with a fixed marker in the page kept as
        // evidence. The unmodified page is still returned for codec use.
        var portable=Regex.Replace(page,@"data:image/gif;base64,[^""'<>\s]+","SESSION_IMAGE_REMOVED");
        var evidence=new ArcadyanNh20aEvidence("/nat_port_map.htm",portable,script,status);
        // Anything short of a Match stops the read with InvalidDataException, which the mutation
        // methods turn into their "no rule was changed" message.
        if(ArcadyanNh20aFingerprint.Evaluate(evidence,AcceptedModels).Outcome!=RouterFingerprintOutcome.Match) throw new InvalidDataException("The router did not match the supported NH20A model, firmware and complete table.");
        return (evidence,ArcadyanPortMapTable.Parse(script),page);
    }
    private async Task LoginAsync(string user,string password,CancellationToken token)
    {
        // Both hashes come from LoginHash before the form is fetched, so the plain values are
        // never posted.
        var userHash=ArcadyanNh20aWireCodec.LoginHash(user); var passwordHash=ArcadyanNh20aWireCodec.LoginHash(password);
        var page=await GetAsync("login.htm",token).ConfigureAwait(false);
        // Without both markers of the expected sign-in form, nothing is posted.
        if(!page.Contains("document.tF2.action=\"login.cgi\"",StringComparison.Ordinal) || !page.Contains("name=\"ui_pws\"",StringComparison.Ordinal)) throw new InvalidDataException("The supported NH20A sign-in form was not found.");
        using var codec=ArcadyanNh20aWireCodec.FromPage(page);
        using var content=new FormUrlEncodedContent(new Dictionary<string,string> { ["usr"]=userHash,["pws"]=passwordHash,["httoken"]=codec.Token });
        using var request=new HttpRequestMessage(HttpMethod.Post,new Uri(origin,"login.cgi")){Content=content}; request.Headers.Referrer=new(origin,"login.htm");
        // The login POST accepts a redirect as its answer, and the flag is then set without
        // checking the result. A rejection only shows up on the next page read, which
        // ReadCoreAsync's catch interprets.
        await SendAsync(request,true,token).ConfigureAwait(false);
        authenticated=true; authenticatedUser=user;
    }
    /// <summary>
    /// Paths under cgi/ get XMLHttpRequest-style headers with the port-map page as Referer.
    /// ReadDhcpResourceAsync builds its own request because its Referer differs.
    /// </summary>
    private async Task<string> GetAsync(string relativePath,CancellationToken token) {
        using var request=new HttpRequestMessage(HttpMethod.Get,new Uri(origin,relativePath)); request.Headers.TryAddWithoutValidation("Cache-Control","no-cache");
        if(relativePath.StartsWith("cgi/",StringComparison.Ordinal)) { request.Headers.TryAddWithoutValidation("X-Requested-With","XMLHttpRequest"); request.Headers.Referrer=new(origin,"nat_port_map.htm"); request.Headers.TryAddWithoutValidation("Accept","text/javascript, application/javascript, */*; q=0.01"); }
        return await SendAsync(request,false,token).ConfigureAwait(false);
    }
    /// <summary>
    /// One exchange with the router. Sign-in and sign-out answer with a redirect, which
    /// <paramref name="redirectExpected"/> accepts; anywhere else a redirect, or the sign-in form
    /// served in place of the page asked for, means the session ended, and it is marked signed out.
    /// </summary>
    private async Task<string> SendAsync(HttpRequestMessage request,bool redirectExpected,CancellationToken token)
    {
        // ResponseContentRead buffers the whole body before the status is examined.
        using var response=await http.SendAsync(request,HttpCompletionOption.ResponseContentRead,token).ConfigureAwait(false);
        var status=(int)response.StatusCode;
        if(status is >= 300 and < 400)
        {
            // For sign-in and sign-out, a redirect is the normal answer and yields an empty body.
            if(redirectExpected) return string.Empty;
            authenticated=false; authenticatedUser=null;
            throw new InvalidDataException("The router sent the request back to its sign-in page.");
        }
        // Other non-success statuses throw without touching the sign-in flags.
        if(!response.IsSuccessStatusCode) throw new InvalidDataException($"The router answered HTTP {status}.");
        var body=await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
        // The sign-in form inside a normal page means the session ended. The check is skipped for
        // login.htm itself and when a redirect was expected.
        if(!redirectExpected && request.RequestUri?.AbsolutePath!="/login.htm" && body.Contains("document.tF2.action=\"login.cgi\"",StringComparison.Ordinal))
        {
            authenticated=false; authenticatedUser=null;
            throw new InvalidDataException("The router showed its sign-in page; the session ended.");
        }
        return body;
    }
    /// <summary>
    /// After disposal the gate is unusable, so every later call fails.
    /// </summary>
    public void Dispose() { http.Dispose(); gate.Dispose(); }
    /// <summary>
    /// Returns at once, without waiting for the gate, if no session is known. Otherwise it fetches
    /// the port-map page for a fresh token and posts sign-out, expecting a redirect.
    /// </summary>
    internal async Task LogoutAsync(CancellationToken token) {
        if(!authenticated) return;
        await gate.WaitAsync(token).ConfigureAwait(false);
        try { var page=await GetAsync("nat_port_map.htm",token).ConfigureAwait(false); using var codec=ArcadyanNh20aWireCodec.FromPage(page); using var content=new FormUrlEncodedContent(new Dictionary<string,string>{["httoken"]=codec.Token}); using var request=new HttpRequestMessage(HttpMethod.Post,new Uri(origin,"logout.cgi")){Content=content}; request.Headers.Referrer=new(origin,"index.htm"); await SendAsync(request,true,token).ConfigureAwait(false); }
        finally { authenticated=false; authenticatedUser=null; gate.Release(); }
    }

    /// <summary>
    /// When set, its answer for (mac, ip) replaces the network-adapter lookup in
    /// RequireReservationHost.
    /// </summary>
    internal Func<string,string,bool> ReservationHostOverride
    {
        get;
        init;
    }

    /// <summary>
    /// The MAC must be canonical and the IP a host IPv4 address. Then either the override approves
    /// the pair, or the adapter facing the router must use DHCP, hold this exact IPv4 and MAC, and
    /// list the router as its DHCP server.
    /// </summary>
    private void RequireReservationHost(ManagedPortsConfiguration configuration,string mac,string ip)
    {
        if(!ManagedPortsHardwareAddress.IsCanonical(mac)
            || !ManagedPortsHardwareAddress.IsHostIpv4(ip)
            || !(ReservationHostOverride?.Invoke(mac,ip)
                ?? (HostNetworkAdapterResolver.TryDescribe(configuration.RouterAddress) is { } host
                    && host.IsDhcp
                    && host.Ipv4==ip
                    && host.HardwareAddress==mac
                    && host.DhcpServerIpv4==configuration.RouterAddress)))
        {
            throw new InvalidOperationException("Peldedex reserves only this PC's current DHCP address and hardware address.");
        }
    }

    /// <summary>
    /// Loads the page for its token, then requests the named cgi script with that token, a
    /// timestamp and the page as Referer. Returns both bodies.
    /// </summary>
    private async Task<(string Page,string Resource)> ReadDhcpResourceAsync(string pageName,string cgiName,CancellationToken token)
    {
        var page=await GetAsync(pageName,token).ConfigureAwait(false);
        using var codec=ArcadyanNh20aWireCodec.FromPage(page);
        var stamp=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        using var request=new HttpRequestMessage(HttpMethod.Get,new Uri(origin,"cgi/"+cgiName
            +"?_tn="+Uri.EscapeDataString(codec.Token)+"&_t="+stamp+"&_="+stamp));
        request.Headers.Referrer=new(origin,pageName);
        request.Headers.TryAddWithoutValidation("X-Requested-With","XMLHttpRequest");
        request.Headers.TryAddWithoutValidation("Cache-Control","no-cache");
        request.Headers.TryAddWithoutValidation("Accept","text/javascript, application/javascript, */*; q=0.01");
        return (page,await SendAsync(request,false,token).ConfigureAwait(false));
    }

    /// <summary>
    /// The ReadCoreAsync call is for sign-in and fingerprinting only; its result is discarded.
    /// </summary>
    internal async Task<(ArcadyanNh20aDhcpTable Table,string Page)> ReadDhcpTableAsync(
        ManagedPortsConfiguration configuration,string password,CancellationToken token)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            await ReadCoreAsync(configuration,password,token).ConfigureAwait(false);
            var (page,resource)=await ReadDhcpResourceAsync("lan_dhcp_static.htm","cgi_lan_dhcp_static.js",token)
                .ConfigureAwait(false);
            return (ArcadyanNh20aDhcpTable.Parse(resource),page);
        }
        finally { gate.Release(); }
    }

    private const string DhcpPage="lan_dhcp_static.htm";

    /// <summary>
    /// True only when DHCP is enabled, the LAN address and mask from cgi_lan.js match those on the
    /// static-reservation listing, and the host IPv4 lies in that subnet.
    /// </summary>
    internal async Task<ManagedPortsDhcpInventory> ReadDhcpInventoryAsync(
        ManagedPortsConfiguration configuration,string password,string hostIpv4,CancellationToken token)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            await ReadCoreAsync(configuration,password,token).ConfigureAwait(false);
            var (_,resource)=await ReadDhcpResourceAsync(DhcpPage,"cgi_lan_dhcp_static.js",token)
                .ConfigureAwait(false);
            var reviewed=ArcadyanNh20aDhcpTable.Parse(resource);
            var lanResponse=await ReadDhcpResourceAsync("lan.htm","cgi_lan.js",token).ConfigureAwait(false);
            var lan=ArcadyanNh20aDhcpTable.ReadFields(lanResponse.Resource);
            var subnetWasReviewed=lan.TryGetValue("dhcp_enable0",out var enabled)
                && enabled.Value=="1"
                && lan.TryGetValue("lan_ip0",out var subnetAddress)
                && subnetAddress.Value==reviewed.Fields["lan_ip"].Value
                && lan.TryGetValue("lan_mask0",out var subnetMask)
                && subnetMask.Value==reviewed.Fields["lan_mask"].Value
                && IPAddress.TryParse(hostIpv4,out var host)
                && IPAddress.TryParse(subnetAddress.Value,out var subnetHost)
                && IPAddress.TryParse(subnetMask.Value,out var mask)
                && LocalLanIpv4Resolver.SameSubnet(subnetHost,host,mask);
            // Reservations come from the listing's rows. The lease list is always empty here.
            return new(
                subnetWasReviewed,
                reviewed.Rows.Select(row=>row.Reservation).ToArray(),
                Array.Empty<ManagedPortsDhcpLease>());
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Returns the raw field map from cgi_lan.js after the usual sign-in and fingerprint read.
    /// </summary>
    internal async Task<Dictionary<string,(string Id,string Value)>> ReadLanSettingsAsync(
        ManagedPortsConfiguration configuration,string password,CancellationToken token)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            await ReadCoreAsync(configuration,password,token).ConfigureAwait(false);
            return ArcadyanNh20aDhcpTable.ReadFields(
                (await ReadDhcpResourceAsync("lan.htm","cgi_lan.js",token).ConfigureAwait(false)).Resource);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// The host check runs before the gate is taken. The row's host name is stored through the
    /// Marker form of hostName.
    /// </summary>
    internal Task<ArcadyanNh20aDhcpTable> AddDhcpReservationAsync(
        ManagedPortsConfiguration configuration,string password,string hostName,string mac,string ip,
        CancellationToken token)
    {
        RequireReservationHost(configuration,mac,ip);
        return MutateDhcpAsync(configuration,password,
            table=>table.PlanAdd(mac,ip,ArcadyanNh20aDhcpTable.Marker(hostName)),add:true,token);
    }

    /// <summary>
    /// The same host check applies to removal, so only a reservation for this PC's current MAC and
    /// address can be removed.
    /// </summary>
    internal Task<ArcadyanNh20aDhcpTable> RemoveDhcpReservationAsync(
        ManagedPortsConfiguration configuration,string password,ManagedPortsDhcpReservation reservation,
        CancellationToken token)
    {
        RequireReservationHost(configuration,reservation.HardwareAddress,reservation.Ipv4);
        return MutateDhcpAsync(configuration,password,
            table=>table.PlanRemove(reservation),add:false,token);
    }

    /// <summary>
    /// Unlike the port-map path, there is no caller digest. Safety comes from comparing LAN
    /// settings before and after, and from sending only static_ fields.
    /// </summary>
    private async Task<ArcadyanNh20aDhcpTable> MutateDhcpAsync(
        ManagedPortsConfiguration configuration,string password,
        Func<ArcadyanNh20aDhcpTable,Dictionary<string,string>> plan,bool add,CancellationToken token)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        var submitted=false;
        try
        {
            await ReadCoreAsync(configuration,password,token).ConfigureAwait(false);
            // This LAN snapshot is compared in full with a fresh read once the reservation is
            // confirmed.
            var lanBefore=ArcadyanNh20aDhcpTable.ReadFields(
                (await ReadDhcpResourceAsync("lan.htm","cgi_lan.js",token).ConfigureAwait(false)).Resource);
            // Adding needs the DHCP server on. Removal proceeds either way.
            if(add && (!lanBefore.TryGetValue("dhcp_enable0",out var dhcpEnabled) || dhcpEnabled.Value!="1"))
                throw new InvalidOperationException(
                    "The NH20A's DHCP server is off; no reservation was added.");
            var reviewed=await ReadDhcpResourceAsync(DhcpPage,"cgi_lan_dhcp_static.js",token)
                .ConfigureAwait(false);
            var before=ArcadyanNh20aDhcpTable.Parse(reviewed.Resource);
            // For an add, cgi_lan.js and the listing page must agree on address and mask,
            // otherwise the two reads saw different states.
            if(add && (!lanBefore.TryGetValue("lan_ip0",out var subnetReviewed)
                        || !lanBefore.TryGetValue("lan_mask0",out var maskReviewed)
                        || subnetReviewed.Value!=before.Fields["lan_ip"].Value
                        || maskReviewed.Value!=before.Fields["lan_mask"].Value))
                throw new InvalidOperationException(
                    "The NH20A's LAN address changed while Peldedex was checking it; no reservation was added.");
            // The plan returns the complete desired field map. Every key in before.Fields is
            // looked up in it.
            var expected=plan(before);
            var listing=reviewed.Page;
            var referer=DhcpPage;
            if(add)
            {
                ReservationProgress.Report(ReservationPhase.NewEntry);
                using var listingCodec=ArcadyanNh20aWireCodec.FromPage(listing);
                // Adding goes through the editor page, as the router's own UI does. entryIndex is
                // the current row count, so a table with 3 rows opens entry 3. The token comes
                // from the listing page.
                referer="lan_dhcp_static_edit.htm?isAdd=1&entryIndex="+before.Rows.Count
                    +"&_tn="+Uri.EscapeDataString(listingCodec.Token)
                    +"&_t="+DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                listing=await GetAsync(referer,token).ConfigureAwait(false);
                // The editor's token and page then drive the POST below.
                if(!listing.Contains("id_dhcp_static_active",StringComparison.Ordinal)
                    || !listing.Contains("id_hostname",StringComparison.Ordinal))
                    throw new InvalidDataException("The NH20A reservation editor page was not recognized.");
            }
            using var codec=ArcadyanNh20aWireCodec.FromPage(listing);
            var fields=new List<KeyValuePair<string,string>>
            {
                new("action",codec.Encode("ui_dhcp_static")),
                new("httoken",codec.Token),
                new("submit_button",DhcpPage),
            };
            // Only fields whose value changes are sent. One changed field outside the static_
            // prefix aborts the save before anything reaches the router.
            foreach(var changed in before.Fields.Where(p=>p.Value.Value!=expected[p.Key]))
            {
                if(!changed.Key.StartsWith("static_",StringComparison.Ordinal))
                    throw new InvalidOperationException(
                        "Saving this reservation would change another NH20A setting, so Peldedex did not save it.");
                fields.Add(new(changed.Value.Id,codec.Encode(expected[changed.Key])));
            }
            using var content=new FormUrlEncodedContent(fields);
            using var request=new HttpRequestMessage(HttpMethod.Post,new Uri(origin,"apply_abstract.cgi"))
            {
                Content=content,
            };
            request.Headers.Referrer=new(origin,referer);
            request.Headers.TryAddWithoutValidation("Origin",origin.GetLeftPart(UriPartial.Authority));
            // Progress phases: NewEntry before the editor opens, FillIn just before the POST, Save
            // once the POST has returned.
            if(add) ReservationProgress.Report(ReservationPhase.FillIn);
            submitted=true;
            await SendAsync(request,false,token).ConfigureAwait(false);
            ReservationProgress.Report(ReservationPhase.Save);
            // Up to six reads 500 ms apart. A matching table is accepted only if the LAN settings
            // are also unchanged.
            for(var read=0;read<6;read++)
            {
                var (_,resource)=await ReadDhcpResourceAsync(DhcpPage,"cgi_lan_dhcp_static.js",token)
                    .ConfigureAwait(false);
                var after=ArcadyanNh20aDhcpTable.Parse(resource);
                if(after.EqualsValues(expected))
                {
                    var lanAfterResponse=await ReadDhcpResourceAsync("lan.htm","cgi_lan.js",token)
                        .ConfigureAwait(false);
                    var lanAfter=ArcadyanNh20aDhcpTable.ReadFields(lanAfterResponse.Resource);
                    // Equal means the same count and every key holding the same (id, value) pair
                    // as before.
                    if(lanBefore.Count!=lanAfter.Count || !lanBefore.All(p=>
                        lanAfter.TryGetValue(p.Key,out var value)
                        && value==p.Value))
                        throw new InvalidOperationException(
                            "The NH20A's LAN settings changed while the reservation was saved. "
                            +"Review them on the router before changing anything else.");
                    return after;
                }
                if(read<5) await Task.Delay(500,token).ConfigureAwait(false);
            }
            // Six reads without a match end here. The change may or may not have been applied.
            throw new InvalidOperationException(
                "The NH20A did not confirm the reservation change. Refresh and review the reservation on the router before trying again.");
        }
        catch(OperationCanceledException) when(token.IsCancellationRequested)
        {
            // Caller cancellation passes through unchanged, even after submission.
            throw;
        }
        catch(Exception exc) when(exc is HttpRequestException or InvalidDataException or TaskCanceledException)
        {
            // Transport, format and timeout failures become one message. It depends on whether the
            // POST had started.
            throw new InvalidOperationException(
                submitted
                    ? "The NH20A may have completed the reservation change. Refresh and review it before trying again."
                    : "Peldedex could not sign in to the NH20A or read its DHCP settings; no reservation was changed.");
        }
        finally { gate.Release(); }
    }
}
