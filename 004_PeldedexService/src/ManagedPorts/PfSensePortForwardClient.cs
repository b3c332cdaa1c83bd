/*
 * Drives the pfSense DHCP server pages over a session that LoginAsync has already signed in.
 * ReadDhcpInterfacesAsync reads the interface names from the DHCP overview and then fetches one
 * page per interface. ReadActiveLeasesAsync parses the lease status page. AddStaticMappingAsync
 * fetches the edit form, overwrites five of its fields and posts every field back. Delete and
 * apply each fetch the interface page first, because the __csrf_magic token in their POST must
 * come from a page loaded in this same session. ApplyDhcpAsync is the step that follows an add or
 * delete, and it does nothing when the page has no apply control.
 */
using System.Text.RegularExpressions;
using Peldedex.Core.ManagedPorts;
using Peldedex.Service.Activity;

namespace Peldedex.Service.ManagedPorts;

internal sealed partial class PfSensePortForwardClient : IPfSenseDhcpClient
{
    public async Task<IReadOnlyList<PfSenseDhcpInterface>> ReadDhcpInterfacesAsync(PfSenseSession session, CancellationToken cancellationToken)
    {
        // The interface pages are fetched one after another, so the result keeps the order that
        // InterfaceNames returned, and cancellation stops the loop between requests.
        var names = PfSenseDhcpPage.InterfaceNames(await GetStringAsync(session, "/services_dhcp.php", cancellationToken).ConfigureAwait(false));
        var interfaces = new List<PfSenseDhcpInterface>();
        foreach (var name in names)
        {
            var html = await GetStringAsync(session, "/services_dhcp.php?if=" + name, cancellationToken).ConfigureAwait(false);
            interfaces.Add(PfSenseDhcpPage.Parse(name, html));
        }
        return interfaces;
    }

    public async Task<IReadOnlyList<ManagedPortsDhcpLease>> ReadActiveLeasesAsync(PfSenseSession session, CancellationToken cancellationToken)
    {
        var html = await GetStringAsync(session, "/status_dhcp_leases.php", cancellationToken).ConfigureAwait(false);
        return PfSenseDhcpPage.ActiveLeases(html);
    }

    public async Task AddStaticMappingAsync(PfSenseSession session, string interfaceName, string hardwareAddress, string ipv4, string hostname, string description, CancellationToken cancellationToken)
    {
        // Only the value returned by RequireInterfaceName is appended to the query string.
        var name = PfSenseDhcpPage.RequireInterfaceName(interfaceName);
        var path = "/services_dhcp_edit.php?if=" + name;
        // NewEntry is reported before the form is fetched, and FillIn only after all fields are
        // set, just before the POST.
        ReservationProgress.Report(ReservationPhase.NewEntry);
        // The form fields are kept as a list and posted back whole, so whatever the page's form
        // carried besides the five fields set below goes back unchanged.
        var fields = PfSenseDhcpPage.FormFields(await GetStringAsync(session, path, cancellationToken).ConfigureAwait(false), path);
        // If the page is missing the mac or ipaddr field, it is not the mapping form, for example
        // a login page after the session expired, so nothing is posted.
        if (!fields.Any(field => field.Key == "mac") || !fields.Any(field => field.Key == "ipaddr"))
        {
            throw new InvalidOperationException("The pfSense static mapping page was not recognized.");
        }
        // The MAC address is lowercased, so "AA:BB:CC:00:11:22" is sent as "aa:bb:cc:00:11:22".
        PfSenseDhcpPage.Set(fields, "mac", hardwareAddress.ToLowerInvariant());
        PfSenseDhcpPage.Set(fields, "ipaddr", ipv4);
        PfSenseDhcpPage.Set(fields, "hostname", hostname);
        PfSenseDhcpPage.Set(fields, "descr", description);
        // Setting "save" makes the POST act as a click on the form's Save button.
        PfSenseDhcpPage.Set(fields, "save", "Save");
        ReservationProgress.Report(ReservationPhase.FillIn);
        var response = await PostFieldsAsync(session, path, fields, cancellationToken).ConfigureAwait(false);
        // The HTTP status is not checked, so whether the save succeeded depends only on what
        // InputErrors finds in the response body, and a null or empty result counts as accepted.
        var refusal = PfSenseDhcpPage.InputErrors(response);
        if (refusal != null && refusal.Length > 0)
        {
            throw new InvalidOperationException("pfSense refused the reservation: " + refusal);
        }
    }

    public async Task DeleteStaticMappingAsync(PfSenseSession session, string interfaceName, int index, CancellationToken cancellationToken)
    {
        // A negative index is rejected before any request is made.
        if (index < 0)
        {
            throw new InvalidOperationException("The pfSense static mapping id is not valid.");
        }
        var path = "/services_dhcp.php?if=" + PfSenseDhcpPage.RequireInterfaceName(interfaceName);
        var page = await GetStringAsync(session, path, cancellationToken).ConfigureAwait(false);
        // The deletion is posted to the interface page itself as act=del with the mapping's index,
        // using the token from the page fetched just above.
        var form = new Dictionary<string, string>
        {
            ["__csrf_magic"] = ExtractCsrf(page),
            ["act"] = "del",
            ["id"] = index.ToString(System.Globalization.CultureInfo.InvariantCulture)
        };
        await PostAsync(session, path, form, cancellationToken).ConfigureAwait(false);
    }

    public async Task ApplyDhcpAsync(PfSenseSession session, string interfaceName, CancellationToken cancellationToken)
    {
        var path = "/services_dhcp.php?if=" + PfSenseDhcpPage.RequireInterfaceName(interfaceName);
        var page = await GetStringAsync(session, path, cancellationToken).ConfigureAwait(false);
        // This match is case-sensitive, unlike the checks in LoginAsync, and when no apply control
        // is present the method returns without posting, so it can be called after every change.
        if (!Regex.IsMatch(page, "name=\"apply\""))
        {
            return;
        }
        var form = new Dictionary<string, string>
        {
            ["__csrf_magic"] = ExtractCsrf(page),
            ["apply"] = "Apply Changes"
        };
        await PostAsync(session, path, form, cancellationToken).ConfigureAwait(false);
    }


    /// <summary>
    /// This variant takes a list instead of a dictionary, so repeated keys from the fetched form
    /// are posted in their original order rather than collapsing into one.
    /// </summary>
    private static async Task<string> PostFieldsAsync(PfSenseSession session, string path, IReadOnlyList<KeyValuePair<string, string>> fields, CancellationToken cancellationToken)
    {
        using var content = new FormUrlEncodedContent(fields);
        using var response = await session.Http.PostAsync(path, content, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }
}
