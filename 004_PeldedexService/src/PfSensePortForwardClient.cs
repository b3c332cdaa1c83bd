/*
 * Manages pfSense NAT port-forward rules by reading the router's HTML pages and replaying the form
 * posts a browser would send, over one cookie-carrying HttpClient. LoginAsync must run first: it
 * builds the client, posts the credentials with the login page's CSRF token, and returns the
 * session that every other method reuses so the login cookie goes with each request. Each write
 * (add, delete, apply) first fetches a page for a fresh __csrf_magic token and then posts its
 * form. ListAsync collects rule ids from the listing's links and turns each edit page into a value
 * through ParseRule and its regex helpers, which read selected options and input values straight
 * from the markup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Peldedex.Core.ManagedPorts;


namespace Peldedex.Service;

/// <summary>
/// Manages pfSense NAT Port-Forward rules through its web GUI. The panel is driven
/// by the same CSRF-protected form posts a browser uses: <c>firewall_nat.php</c>
/// (list, delete, apply) and <c>firewall_nat_edit.php</c> (add). Routers are
/// addressed by IP, so TLS certificates are not validated.
/// </summary>
internal sealed class PfSensePortForwardClient : IPfSensePortForwardClient
{
	/// <summary>
	/// Applied through HttpClient.Timeout to every request, so a router that stalls past 20 seconds
	/// makes the awaiting call fail with a cancellation exception.
	/// </summary>
	private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);
	/// <summary>
	/// When null, each login builds its own handler and cookie container, so sessions never share
	/// cookies; when set, that handler serves every session.
	/// </summary>
	private readonly HttpMessageHandler? testHandler;

	/// <summary>Parameterless form for the production service; a handler is only
	/// injected under test.</summary>
	public PfSensePortForwardClient() : this(handler: null) { }

	internal PfSensePortForwardClient(HttpMessageHandler? handler)
	{
		this.testHandler = handler;
	}

	public async Task<PfSenseSession> LoginAsync(ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken)
	{
		// Only IPv4 literals pass; host names and IPv6 addresses are rejected before any network
		// traffic.
		if (!System.Net.IPAddress.TryParse(configuration.RouterAddress, out System.Net.IPAddress? routerAddress)
			|| routerAddress.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
		{
			throw new InvalidOperationException("The pfSense router address must be a valid IPv4 address.");
		}

		// Every request path below is relative, such as "/index.php", and resolves against this
		// base address.
		var baseAddress = new Uri($"https://{routerAddress}");
		HttpMessageHandler effectiveHandler = this.testHandler ?? new HttpClientHandler
		{
			CookieContainer = new CookieContainer(),
			UseCookies = true,
			AllowAutoRedirect = true,
			ServerCertificateCustomValidationCallback =
				(_, _, _, _) => true
		};

		// The client disposes only the handler it created here, so an injected handler outlives
		// the client.
		var http = new HttpClient(effectiveHandler, disposeHandler: this.testHandler is null)
		{
			BaseAddress = baseAddress,
			Timeout = RequestTimeout
		};
		var session = new PfSenseSession(http, baseAddress);
		try
		{
			// The GET supplies both the CSRF token and the session cookie that the login post must
			// carry.
			string loginPage = await GetStringAsync(session, "/index.php", cancellationToken).ConfigureAwait(false);
			var form = new Dictionary<string, string>
			{
				["__csrf_magic"] = ExtractCsrf(loginPage),
				["usernamefld"] = configuration.RouterUserName,
				["passwordfld"] = password,
				["login"] = "Login"
			};
			string result = await PostAsync(session, "/index.php", form, cancellationToken).ConfigureAwait(false);
			// Both patterns must match: a reply that still shows the password field under a login
			// title means the form came back, so the credentials were refused; any other reply
			// counts as a successful login.
			if (Regex.IsMatch(result, @"(?i)name=""passwordfld""") && Regex.IsMatch(result, @"(?i)<title>[^<]*login"))
			{
				throw new InvalidOperationException("pfSense rejected the user name or password.");
			}

			return session;
		}
		catch
		{
			// On any failure the client is disposed before rethrowing, so callers never receive a
			// half-built session.
			http.Dispose();
			throw;
		}
	}

	public async Task<IReadOnlyList<PfSensePortForward>> ListAsync(PfSenseSession session, CancellationToken cancellationToken)
	{
		string listing = await GetStringAsync(session, "/firewall_nat.php", cancellationToken).ConfigureAwait(false);
		// Guards against parsing some other page, for example a login page served after the
		// session expired.
		if (!Regex.IsMatch(listing, @"(?i)NAT: Port Forward"))
		{
			throw new InvalidOperationException("The pfSense NAT port-forward page was not recognized.");
		}

		// Edit links can repeat in the listing, so ids are deduplicated and sorted; links to 3, 1,
		// 3 give 1 then 3. Each remaining id costs one GET, and a listing with no links returns an
		// empty list.
		IEnumerable<int> ids = Regex.Matches(listing, @"firewall_nat_edit\.php\?id=(\d+)")
			.Select(m => int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture))
			.Distinct()
			.OrderBy(id => id);
		var rules = new List<PfSensePortForward>();
		foreach (int id in ids)
		{
			string edit = await GetStringAsync(session, $"/firewall_nat_edit.php?id={id}", cancellationToken).ConfigureAwait(false);
			PfSensePortForward? rule = ParseRule(id, edit);
			// Rules that ParseRule cannot model are skipped without error.
			if (rule is not null) rules.Add(rule);
		}

		return rules;
	}

	public async Task AddAsync(PfSenseSession session, PfSensePortForward rule, CancellationToken cancellationToken)
	{
		string editPage = await GetStringAsync(session, "/firewall_nat_edit.php", cancellationToken).ConfigureAwait(false);
		// Rules are always created on the WAN interface for IPv4, from any source to the WAN
		// address. Ports go only into the _cust fields with the preset selects left empty, which
		// is the shape PortField reads back.
		var form = new Dictionary<string, string>
		{
			["__csrf_magic"] = ExtractCsrf(editPage),
			["interface"] = "wan",
			["proto"] = rule.Protocol,
			["ipprotocol"] = "inet",
			["srctype"] = "any",
			["src"] = string.Empty,
			["srcmask"] = string.Empty,
			["srcbeginport"] = "any",
			["srcendport"] = "any",
			["dsttype"] = "wanip",
			["dst"] = string.Empty,
			["dstmask"] = string.Empty,
			["dstbeginport"] = string.Empty,
			["dstbeginport_cust"] = rule.ExternalStartPort.ToString(CultureInfo.InvariantCulture),
			["dstendport"] = string.Empty,
			["dstendport_cust"] = rule.ExternalEndPort.ToString(CultureInfo.InvariantCulture),
			["localtype"] = "single",
			["localip"] = rule.TargetIp,
			["localbeginport"] = string.Empty,
			["localbeginport_cust"] = rule.InternalStartPort.ToString(CultureInfo.InvariantCulture),
			["descr"] = rule.Description,
			["filter-rule-association"] = "add-associated",
			["save"] = "Save"
		};
		// The key is sent only for disabled rules, the way a browser sends an unchecked checkbox
		// by omitting it.
		if (!rule.Enabled) form["disabled"] = "yes";

		// Neither this nor DeleteAsync calls ApplyAsync, so callers apply pending changes
		// separately.
		await PostAsync(session, "/firewall_nat_edit.php", form, cancellationToken).ConfigureAwait(false);
	}

	public async Task DeleteAsync(PfSenseSession session, int id, CancellationToken cancellationToken)
	{
		// The id must match the one ListAsync read from the edit links, and the token comes from a
		// fresh listing fetch.
		string listing = await GetStringAsync(session, "/firewall_nat.php", cancellationToken).ConfigureAwait(false);
		var form = new Dictionary<string, string>
		{
			["__csrf_magic"] = ExtractCsrf(listing),
			["act"] = "del",
			["id"] = id.ToString(CultureInfo.InvariantCulture)
		};
		await PostAsync(session, "/firewall_nat.php", form, cancellationToken).ConfigureAwait(false);
	}

	public async Task ApplyAsync(PfSenseSession session, CancellationToken cancellationToken)
	{
		string listing = await GetStringAsync(session, "/firewall_nat.php", cancellationToken).ConfigureAwait(false);
		// Nothing to apply when no rule changes are pending.
		if (!Regex.IsMatch(listing, @"name=""apply"""))
		{
			return;
		}

		var form = new Dictionary<string, string>
		{
			["__csrf_magic"] = ExtractCsrf(listing),
			["apply"] = "Apply Changes"
		};
		await PostAsync(session, "/firewall_nat.php", form, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>Parses one <c>firewall_nat_edit.php?id=N</c> page into its
	/// port-forward values. Returns null for rules this client does not model
	/// (single-port rules are modeled as a one-port range).</summary>
	internal static PfSensePortForward? ParseRule(int id, string editHtml)
	{
		// When no protocol option is marked selected, the rule is read as tcp.
		string protocol = SelectedOption(editHtml, "proto");
		if (protocol.Length == 0) protocol = "tcp";

		(int dstBegin, int dstEnd) = PortRange(editHtml, "dstbeginport", "dstendport");
		// A zero begin means neither the preset nor the custom field held a port from 1 to 65535,
		// as with "any", so the rule is not modelled.
		if (dstBegin == 0) return null;

		string target = InputValue(editHtml, "localip");
		(int localBegin, _) = PortRange(editHtml, "localbeginport", "localbeginport");
		// A missing local port falls back to the external start port, so the port is forwarded
		// unchanged.
		if (localBegin == 0) localBegin = dstBegin;

		// The internal end keeps the external width: external 8000–8010 with local start 9000
		// gives 9000–9010.
		return new PfSensePortForward(
			id,
			protocol,
			dstBegin,
			dstEnd,
			target,
			localBegin,
			localBegin + (dstEnd - dstBegin),
			InputValue(editHtml, "descr"),
			!Regex.IsMatch(editHtml, @"name=""disabled""[^>]*checked"));
	}

	/// <summary>pfSense splits port ranges across a preset select (1–65535 or alias
	/// name) and a "custom" input carrying the numeric value.</summary>
	private static (int Begin, int End) PortRange(string html, string beginName, string endName)
	{
		int begin = PortField(html, beginName);
		// Passing the same name twice reads a single-port field only once.
		int end = beginName == endName ? begin : PortField(html, endName);
		// A missing end makes a one-port range: begin 443 with no end gives (443, 443).
		return (begin, end == 0 ? begin : end);
	}

	private static int PortField(string html, string name)
	{
		// A <select> with a numeric selected option always holds a real port;
		// an empty/"any" selection falls back to the "<name>_cust" input.
		string selected = SelectedOption(html, name);
		// NumberStyles.None rejects signs and whitespace, so values such as "any" or an alias name
		// fall through to the custom input.
		if (int.TryParse(selected, NumberStyles.None, CultureInfo.InvariantCulture, out int port) && port is >= 1 and <= 65535)
		{
			return port;
		}

		string custom = InputValue(html, name + "_cust");
		return int.TryParse(custom, NumberStyles.None, CultureInfo.InvariantCulture, out int customPort) && customPort is >= 1 and <= 65535
			? customPort
			: 0;
	}

	private static string SelectedOption(string html, string selectName)
	{
		// The singleline lazy match runs from the named attribute to the first closing select tag,
		// so options of later selects are not read.
		Match select = Regex.Match(html, "(?s)name=\"" + Regex.Escape(selectName) + "\".*?</select>");
		// An empty string comes back when the select is absent or no option has " selected" right
		// after its value attribute.
		return select.Success
			? Regex.Match(select.Value, @"<option value=""([^""]*)"" selected").Groups[1].Value
			: string.Empty;
	}

	private static string InputValue(string html, string name)
	{
		// Attribute order varies, so name-before-value is tried first and then value-before-name;
		// entities are decoded, so "&amp;" becomes "&".
		Match match = Regex.Match(html, "name=\"" + Regex.Escape(name) + "\"[^>]*value=\"([^\"]*)\"");
		if (match.Success)
		{
			return WebUtility.HtmlDecode(match.Groups[1].Value);
		}

		match = Regex.Match(html, "value=\"([^\"]*)\"[^>]*name=\"" + Regex.Escape(name) + "\"");
		return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value) : string.Empty;
	}

	internal static string ExtractCsrf(string html)
	{
		// The token must be non-empty, and either quote style is accepted around the name.
		Match match = Regex.Match(html, @"name=['""]__csrf_magic['""][^>]*value=""([^""]+)""");
		if (!match.Success)
		{
			match = Regex.Match(html, @"value=""([^""]+)""[^>]*name=['""]__csrf_magic['""]");
		}

		if (!match.Success)
		{
			// Throwing here stops any post from being sent without a token.
			throw new InvalidOperationException("pfSense CSRF token not found; the page shape may have changed.");
		}

		return match.Groups[1].Value;
	}

	private static async Task<string> GetStringAsync(PfSenseSession session, string path, CancellationToken cancellationToken)
	{
		using HttpResponseMessage response = await session.Http.GetAsync(path, cancellationToken).ConfigureAwait(false);
		// Status codes are not inspected; callers judge the outcome from the page content, as
		// LoginAsync and ListAsync do.
		return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
	}

	private static async Task<string> PostAsync(PfSenseSession session, string path, IReadOnlyDictionary<string, string> form, CancellationToken cancellationToken)
	{
		// The form's keys and values are URL-encoded as application/x-www-form-urlencoded, so
		// descriptions may contain spaces or symbols.
		using var content = new FormUrlEncodedContent(form);
		using HttpResponseMessage response = await session.Http.PostAsync(path, content, cancellationToken).ConfigureAwait(false);
		return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
	}
}
