using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ObreVia.Home;

/// <summary>
/// What came back from sending a review.
/// </summary>
public abstract record ReviewResult
{
	/// <summary>Saved on the server.</summary>
	public sealed record Sent : ReviewResult;

	/// <summary>This install has already been heard from. Not an error.</summary>
	public sealed record AlreadySent : ReviewResult;

	/// <summary>
	/// Something about what was written did not pass the rules.
	/// Field names what failed; empty when the server did not say.
	/// </summary>
	public sealed record Invalid(string Field) : ReviewResult;

	/// <summary>
	/// Nothing is known about it either way. Be it not having come through, the
	/// service being busy, or the answer not having been understood.
	/// </summary>
	public sealed record TryLater : ReviewResult;
}

/// <summary>
/// Sends a review to the service.
/// </summary>
public sealed class ReviewClient
{
	/// <summary>The address the service answers at (or the same path on <see cref="ServiceAddress.StandIn"/>).</summary>
	public static readonly Uri Endpoint = ServiceAddress.For(new("https://pdftools.example/api/v1/reviews"));

	/// <summary>
	/// Where it is explained how reviews are handled.
	/// </summary>
	public static readonly Uri HowReviewsWork = new("https://pdftools.example/support#reviews");

	/// <summary>
	/// Production, shared. Built once on first use so nothing of this is done
	/// until someone sends something.
	/// </summary>
	/// <remarks>
	/// UseCookies = false because this is never logged in,
	/// so it has nothing to keep.
	/// </remarks>
	private static readonly System.Lazy<HttpClient> Client = new(() => new HttpClient(new SocketsHttpHandler { UseCookies = false }) { Timeout = TimeSpan.FromSeconds(20) });

	/// <summary>The transport in use. Tests substitute their own.</summary>
	public static ReviewClient Live { get; set; } = new((request, cancel) => Client.Value.SendAsync(request, cancel));

	public ReviewClient(Func<HttpRequestMessage, System.Threading.CancellationToken, Task<HttpResponseMessage>> transport)
		=> this.transport = transport;

	private readonly Func<HttpRequestMessage, System.Threading.CancellationToken, Task<HttpResponseMessage>> transport;

	/// <summary>
	/// What the service is sent, and nothing about who the person is.
	/// </summary>
	/// <remarks>
	/// version, os and lang are each cut to the length the service accepts.
	/// </remarks>
	public static string Body(ReviewDraft draft, string install, string version, string os, string lang)
	{
		// "product" and "platform" are fixed. Install, rating, name and text are sent without any
		// cut here.
		return JsonSerializer.Serialize(new System.Collections.Generic.Dictionary<string, object?>
		{
			["install"] = install,
			["product"] = "pdf",
			["platform"] = "linux",
			["version"] = Cut(version, 20),
			["os"] = Cut(os, 40),
			["rating"] = draft.Rating,
			["name"] = draft.CleanName,
			["text"] = draft.CleanText,
			["lang"] = Cut(lang, 10),
		});
	}

	/// <summary>
	/// Truncates by UTF-16 code units, so a cut can split a surrogate pair. For example,
	/// Cut("Ubuntu 24.04 LTS", 6) gives "Ubuntu".
	/// </summary>
	private static string Cut(string value, int length) => value.Length <= length ? value : value[..length];

	/// <summary>
	/// Sends the review and says how it went.
	/// </summary>
	/// <remarks>
	/// The request asks not to be cached and accepts JSON only.
	/// Only a network failure is reported as one: everything else is the
	/// service saying something, and what it said is what the person is shown.
	/// </remarks>
	public async Task<ReviewResult> SendAsync(ReviewDraft draft, string install, string version, string os, string lang, System.Threading.CancellationToken cancel = default)
	{
		// A non-null problem becomes the Invalid field, in the same way a 400 from the service
		// does.
		string? problem = draft.Problem();
		// Checked here first so a draft that cannot pass never reaches the network.
		if (problem is not null)
			return new ReviewResult.Invalid(problem);

		using var request = new HttpRequestMessage(HttpMethod.Post, ReviewClient.Endpoint)
		{
			Content = new StringContent(ReviewClient.Body(draft, install, version, os, lang), Encoding.UTF8, "application/json"),
		};
		// These headers are set before sending, so the transport receives them already in place.
		request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true, NoCache = true };
		request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

		HttpResponseMessage response;
		try
		{
			// Cancellation by the caller is also caught below and reported as TryLater, not
			// rethrown.
			response = await transport(request, cancel);
		}
		catch (Exception e) when (e is HttpRequestException or TaskCanceledException or OperationCanceledException or System.IO.IOException)
		{
			return new ReviewResult.TryLater();
		}

		var answer = "";
		using
			(response)
		{
			// A failed read leaves answer empty, so a 400 still becomes Invalid with an empty
			// field and the status code still decides the result.
			try
			{ answer = await response.Content.ReadAsStringAsync(cancel); }
			catch { }
		}
		// 200 and 201 saved. 409 already heard from this install.
		return response.StatusCode switch
		{
			System.Net.HttpStatusCode.OK or System.Net.HttpStatusCode.Created => new ReviewResult.Sent(),
			System.Net.HttpStatusCode.Conflict => new ReviewResult.AlreadySent(),
			System.Net.HttpStatusCode.BadRequest => new ReviewResult.Invalid(FieldOf(answer)),
			_ => new ReviewResult.TryLater(),
		};
	}

	private static string FieldOf(string answer)
	{
		try
		{
			using var document = JsonDocument.Parse(answer);
			// Only a string-valued "field" counts. A body that is empty, not an object, or has a
			// non-string "field" gives "". An empty body makes Parse throw JsonException, which is
			// also turned into "".
			return document.RootElement.TryGetProperty("field", out var f) && f.ValueKind == JsonValueKind.String
				? f.GetString() ?? ""
				: "";
		}
		catch (JsonException)
		{ return ""; }
	}

	/// <summary>
	/// Which release this is, as major.minor.build.
	/// </summary>
	public static string AppVersion()
	{
		var v = typeof(ReviewClient).Assembly.GetName().Version;
		// Build is -1 when the assembly version has only two parts, so it is clamped to 0. For
		// example, 3.2 becomes "3.2.0".
		return v is null ? "1.0.0" : $"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}";
	}

	/// <summary>
	/// What this machine's own release file says it is.
	/// </summary>
	/// <remarks>
	/// A missing file leaves the platform and nothing more.
	/// </remarks>
	public static string OperatingSystem(string path = "/etc/os-release")
	{
		var fields = new System.Collections.Generic.Dictionary<string, string>();
		try
		{
			foreach (var line in System.IO.File.ReadAllLines(path))
			{
				var eq = line.IndexOf('=');
				// Lines without '=', with '=' first, or starting with '#' after leading spaces are
				// skipped. A repeated key keeps its last value.
				if (eq > 0 && !line.TrimStart().StartsWith('#'))
					fields[line[..eq].Trim()] = line[(eq + 1)..].Trim().Trim('"', '\'');
			}
		}
		catch { }

		// The limit of 40 matches the cut Body applies to os.
		var name = display();
		// At most 40 characters.
		return name.Length <= 40 ? name : name[..40];

		string display()
		{
			// NAME plus VERSION_ID is preferred over PRETTY_NAME. For example, NAME="Fedora Linux"
			// with VERSION_ID=40 gives "Fedora Linux 40".
			if (fields.TryGetValue("NAME", out var release) && release.Length > 0)
				return fields.TryGetValue("VERSION_ID", out var version) && version.Length > 0
					? release + " " + version
					: release;
			if (fields.TryGetValue("PRETTY_NAME", out var pretty) && pretty.Length > 0)
				return pretty;
			return "Linux";
		}
	}

	/// <summary>
	/// What the person's own software is set to, asked of
	/// <see cref="ObreVia.Foundation.AppLanguage"/> rather than put here a
	/// second time.
	/// </summary>
	/// <remarks>
	/// Chinese with Hant, or a TW or HK region, is sent as zh-Hant; any other
	/// Chinese locale as zh-Hans.
	/// </remarks>
	public static string Language()
	{
		var culture = ObreVia.Foundation.AppLanguage.Current;
		var name = culture.Name;

		// Any Portuguese is sent as Brazilian.
		if (name.StartsWith("pt", StringComparison.OrdinalIgnoreCase))
			return "pt-BR";

		// The tests are case-sensitive, so "zh-hant" or "zh-tw" would be sent as zh-Hans.
		if (name.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
		{
			// Simplified unless the name says otherwise.
			var traditional = name.Contains("Hant")
				|| name.EndsWith("TW")
				|| name.EndsWith("HK");
			return traditional ? "zh-Hant" : "zh-Hans";
		}

		var iso = culture.TwoLetterISOLanguageName;
		// "iv" is the two-letter name of the invariant culture, so an invariant or unnamed culture
		// is sent as "en".
		return iso is { Length: > 0 } and not "iv" ? iso : "en";
	}
}
