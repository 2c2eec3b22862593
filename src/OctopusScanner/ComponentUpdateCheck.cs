/*
 * Checks how far the installed node and the patchable packages under the modules directory lag
 * behind their published releases, then filters the newer releases through an update policy. Check
 * and CheckNodeOnly fetch release lists, registry entries and installed versions concurrently and
 * record the revision when they start. Under Gate they store a snapshot (Registry, Releases,
 * Licences, NodeCurrent) only if Invalidate has not bumped that revision. Apply_Locked then turns
 * the snapshot into the public results, and Apply can re-run it with a new policy without any
 * network access. DebugLoad fills the same snapshot with canned data, and Invalidate leaves that
 * data in place until EndDebugPreview clears it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using App.Strings;
using App.Verification;

namespace OctopusScanner;

// Compares the installed node and its patchable packages against what the registries publish,
// and decides through the update policy which of the newer releases to offer.
public static class ComponentUpdateCheck {
	public static string NodeCurrent { get; private set; } = "";
	public static string NodeLatest { get; private set; } = "";

	// A newer node already published which the policy's cutoff holds back for now.
	public static string NodeNewer { get; private set; } = "";
	// When the newer node becomes available under the policy.
	public static DateTimeOffset? NodeNewerAvailableFrom { get; private set; }
	/// <summary>
	/// One finding per component whose evaluated Target is non-empty. It is rebuilt wholesale by
	/// Apply_Locked, never edited in place.
	/// </summary>
	public static List<ComponentUpdateFinding> Dependencies { get; private set; } = [];
	// Everything found on the machine, not only the components which are behind.
	public static List<ComponentStatus> Components { get; private set; } = [];
	/// <summary>
	/// Set only after a full Check stores its snapshot, or by a preview scenario, and cleared by
	/// Invalidate and EndDebugPreview.
	/// </summary>
	public static bool Checked { get; private set; }

	// Whether the node's release list was read, so an empty one reads as
	// "version unknown" rather than "already latest".
	public static bool NodeChecked { get; private set; }

	/// <summary>
	/// Guards the snapshot fields, Revision and Policy, so that readers and the storing step of a
	/// check never see a half-written snapshot.
	/// </summary>
	private static readonly object Gate = new();
	/// <summary>
	/// Raw registry entries from the last full check. Apply_Locked evaluates them against the
	/// policy each time it runs.
	/// </summary>
	private static List<ComponentRegistryInfo> Registry = [];
	/// <summary>
	/// Package name mapped to version mapped to declared licence. The whole dictionary is swapped
	/// at once rather than mutated, so LicenceFor only needs Gate to read it.
	/// </summary>
	private static Dictionary<string, Dictionary<string, string>> Licences = new(StringComparer.Ordinal);
	/// <summary>
	/// The node's releases in the order the release list gives them. Apply_Locked treats the first
	/// entry as the newest.
	/// </summary>
	private static List<(string version, DateTimeOffset time)> Releases = [];
	private static readonly object SecurityFixReleasesLock = new();
	/// <summary>
	/// Replaced as a whole by FetchNodeReleases. Readers copy the reference under
	/// SecurityFixReleasesLock and then work without holding it.
	/// </summary>
	private static HashSet<string> SecurityFixReleases = new(StringComparer.Ordinal);

	// Bumped by Invalidate, so a check already in flight discards its result.
	private static int Revision;

	// The policy last applied, reused when the snapshot is re-evaluated.
	private static UpdatePolicy Policy = new(UpdatePolicy.DefaultWaitDays, UpdateLevel.Minor);

	/// <summary>
	/// Set outside Gate at the start of a check, and cleared either under Gate when the snapshot is
	/// stored or by Invalidate.
	/// </summary>
	public static bool IsChecking { get; private set; }
	/// <summary>
	/// Packages whose installed manifest was missing, unreadable or had no version.
	/// </summary>
	public static int UnreadableCount { get; private set; }
	/// <summary>
	/// Packages whose registry fetch failed or returned no usable latest version or release times.
	/// </summary>
	public static int UnreachableCount { get; private set; }

	public static bool NodeUpdateIncludesSecurityFix {
		get {
			// Only an update that is actually on offer can carry a fix, so an unknown or
			// up-to-date node answers false.
			if (string.IsNullOrEmpty(NodeLatest) || string.IsNullOrEmpty(NodeCurrent) || !SemVer.IsNewer(NodeLatest, NodeCurrent)) {
				return false;
			}
			HashSet<string> fixedInReleases;
			lock (SecurityFixReleasesLock) {
				fixedInReleases = SecurityFixReleases;
			}
			// True when any release strictly newer than NodeCurrent, up to and including
			// NodeLatest, is in the fix set. For example, running 20.1.0 with 20.3.0 on offer
			// counts a fix flagged on 20.2.0, but not one flagged only on 20.4.0.
			return Releases.Any(r => fixedInReleases.Contains(r.version)
				&& SemVer.IsNewer(r.version, NodeCurrent) && !SemVer.IsNewer(r.version, NodeLatest));
		}
	}

	// A dependency's licence as its registry entry declares it for that version.
	public static string LicenceFor(string name, string version) {
		lock (Gate) {
			// Null both for an unknown package and for a version that declared no licence.
			return Licences.TryGetValue(name, out var versions) && versions.TryGetValue(version, out var licence)
				? licence : null;
		}
	}

	// The licence a package version declares: either a plain identifier or an object
	// carrying the identifier as its `type`.
	public static string LicenceId(JsonElement pkg) {
		// A version entry that is not an object, or that has no license property, yields null.
		if (pkg.ValueKind != JsonValueKind.Object || !pkg.TryGetProperty("license", out var lic)) {
			return null;
		}
		string id = null;
		if (lic.ValueKind == JsonValueKind.String) {
			id = lic.GetString();
		} else if (lic.ValueKind == JsonValueKind.Object
				   && lic.TryGetProperty("type", out var licType) && licType.ValueKind == JsonValueKind.String) {
			id = licType.GetString();
		}
		// Whitespace is trimmed so that " MIT " and {"type":"MIT"} both give "MIT", and a blank
		// value reads as no licence.
		id = id?.Trim();
		return string.IsNullOrEmpty(id) ? null : id;
	}

	/// <summary>
	/// Both versions must be known, so a node that could not be read or an empty release list never
	/// reports an update.
	/// </summary>
	public static bool NodeUpdateAvailable => NodeLatest.Length > 0 && NodeCurrent.Length > 0 && SemVer.IsNewer(NodeLatest, NodeCurrent);

	public static bool HasAnything => NodeUpdateAvailable || Dependencies.Count > 0;

	private static HttpClient Client(int timeoutSeconds) {
		// Decompression is enabled for every method, so the size cap below applies to the
		// decompressed body.
		HttpClientHandler handler = new() { AutomaticDecompression = DecompressionMethods.All };
		// Each call builds its own client, which the caller disposes with using once its check
		// ends.
		return new HttpClient(handler) {
			Timeout = TimeSpan.FromSeconds(timeoutSeconds),

			MaxResponseContentBufferSize = 64L * 1024 * 1024,

			// Asked for rather than assumed, so each host negotiates what it supports.
			DefaultRequestVersion = HttpVersion.Version20,
			DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower,

			DefaultRequestHeaders = { { "User-Agent", StringTable.LazyString319() } }
		};
	}

	// `AssumeUniversal` is only the floor for a value written without an offset.
	public static bool TryParseReleaseDate(string text, out DateTimeOffset date) {
		// The fraction uses F, so it is optional and accepts up to seven digits. zzz requires an
		// offset, and text without one fails to parse rather than being read as local time. A null
		// text simply returns false.
		return DateTimeOffset.TryParseExact(text, "yyyy-MM-dd'T'HH:mm:ss.FFFFFFzzz", CultureInfo.InvariantCulture,
			DateTimeStyles.AssumeUniversal, out date);
	}

	// The node's own release line, with the date each went public, and which releases carry a
	// security fix. Null when the list could not be fetched or read.
	private static async Task<List<(string version, DateTimeOffset time)>> FetchNodeReleases(HttpClient http) {
		try {
			using JsonDocument doc = JsonDocument.Parse(await http.GetStringAsync(StringTable.GetString1739()));
			List<(string version, DateTimeOffset time)> releases = new();
			HashSet<string> fixedAnywhere = new(StringComparer.Ordinal);
			// The root must be an array. Any other shape throws inside the try and the whole list
			// reads as null.
			foreach (JsonElement release in doc.RootElement.EnumerateArray()) {
				// Entries without the property, or with it set to false, are skipped entirely and
				// never reach releases.
				if (!release.TryGetProperty("fixesVulnerablePackage", out var fixable) || fixable.ValueKind == JsonValueKind.False) {
					continue;
				}
				string version = release.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "";
				string date = release.TryGetProperty("releaseDate", out var d) ? d.GetString() : null;
				// An entry with no version or an unparseable date is dropped, and so is its
				// security flag.
				if (version.Length > 0 && TryParseReleaseDate(date, out var day)) {
					releases.Add((version, day));
					if (release.TryGetProperty("securitySeverity", out var sev) && sev.ValueKind == JsonValueKind.True) {
						fixedAnywhere.Add(version);
					}
				}
			}
			// The fix set is published before the caller stores releases, so for a moment it can
			// describe a release list that is not yet in the snapshot.
			lock (SecurityFixReleasesLock) {
				SecurityFixReleases = fixedAnywhere;
			}
			return releases;
		} catch {
			return null;
		}
	}

	// The installed node's version as the executable reports it, or empty when it cannot be read.
	private static async Task<string> ReadNodeVersion(string nodeExe) {
		// Any failure to start the process, including a missing executable, ends up as an empty
		// version.
		try {
			ProcessStartInfo info = new(nodeExe) {
				Arguments = StringTable.goy(),
				UseShellExecute = false,
				RedirectStandardOutput = true,
				CreateNoWindow = true
			};
			EnvironmentFilter.Sanitize(info);
			using Process process = Process.Start(info);
			if (process == null) {
				return "";
			}
			using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(15));
			try {
				string output = await process.StandardOutput.ReadToEndAsync(timeout.Token);
				await process.WaitForExitAsync(timeout.Token);
				string version = output.Trim();
				// Output that does not match the expected pattern is discarded, so unexpected text
				// never becomes NodeCurrent.
				return Regex.IsMatch(version, StringTable.GetString1738()) ? version : "";
			} catch (OperationCanceledException) {
				try {
					process.Kill(true);
				} catch {
				}
				return "";
			}
		} catch {
			return "";
		}
	}

	/// <summary>
	/// While true, the snapshot holds canned preview data and Invalidate does nothing. A real check
	/// clears this flag when it starts.
	/// </summary>
	public static bool DebugPreview { get; private set; }

	// Drops the fetched snapshot, so a check in flight discards its result.
	public static void Invalidate() {
		lock (Gate) {
			if (DebugPreview) {
				return;
			}
			// Bumping the revision first makes any check that captured the old value return false
			// without storing its result.
			Revision++;
			Registry = [];
			Licences = new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
			Releases = [];
			NodeCurrent = "";
			UnreadableCount = 0;
			UnreachableCount = 0;
			Checked = false;
			NodeChecked = false;
			IsChecking = false;
			// Re-applied with the last policy so that the public results empty out together with
			// the snapshot.
			Apply_Locked(Policy);
		}
	}

	public static void EndDebugPreview() {
		lock (Gate) {
			if (!DebugPreview) {
				return;
			}
			DebugPreview = false;
			Registry = [];
			UnreadableCount = 0;
			UnreachableCount = 0;
			Releases = [];
			NodeCurrent = "";
			Checked = false;
			NodeChecked = false;
			IsChecking = false;
			// Apply takes Gate again, which is allowed because C# lock is re-entrant on the same
			// thread.
			Apply(Policy);
		}
	}

	public static void DebugLoad(string scenario, UpdatePolicy policy) {
		lock (Gate) {
			DebugLoad_Locked(scenario, policy);
		}
	}

	/// <summary>
	/// Each scenario builds a full snapshot in one pass. An unrecognised scenario leaves an empty
	/// snapshot flagged as still checking, so the in-progress state can be shown.
	/// </summary>
	private static void DebugLoad_Locked(string scenario, UpdatePolicy policy) {
		UnreadableCount = 0;
		UnreachableCount = 0;

		// Six entries with no newer versions, so they appear in Components without producing
		// findings.
		List<ComponentRegistryInfo> carriers = [
			BuildRegistryInfo(StringTable.LazyString245(), StringTable.LazyString321()),
			BuildRegistryInfo(StringTable.LazyString250(), StringTable.LazyString322()),
			BuildRegistryInfo(StringTable.LazyString246(), StringTable.LazyString323()),
			BuildRegistryInfo(StringTable.LazyString243(), StringTable.LazyString324()),
			BuildRegistryInfo(StringTable.LazyString249(), StringTable.LazyString325()),
			BuildRegistryInfo(StringTable.LazyString247(), StringTable.LazyString326())
		];

		if (scenario == StringTable.LazyString327()) {
			Registry = carriers.Concat(new[] {
				BuildRegistryInfo(StringTable.LazyString241(), StringTable.LazyString330(),
					(StringTable.LazyString331(), 60), (StringTable.LazyString332(), 3), (StringTable.LazyString333(), 30)),
				BuildRegistryInfo(StringTable.LazyString248(), StringTable.LazyString334(), (StringTable.LazyString335(), 15)),
				BuildRegistryInfo(StringTable.LazyString242(), StringTable.LazyString336(), (StringTable.LazyString337(), 21)),
				BuildRegistryInfo(StringTable.LazyString244(), StringTable.LazyString338(), (StringTable.LazyString339(), 40))
			}).ToList();
			NodeCurrent = StringTable.LazyString340();
			// Listed newest first, matching how Apply_Locked reads Releases, with ages of 2, 20
			// and 60 days so that a policy cutoff can hold the newest back.
			Releases = [
				(StringTable.LazyString341(), DaysAgo(2)),
				(StringTable.LazyString342(), DaysAgo(20)),
				(StringTable.LazyString340(), DaysAgo(60))
			];
			Checked = true;
			NodeChecked = true;
			IsChecking = false;
		} else if (scenario == StringTable.LazyString328()) {
			Registry = carriers.Concat(new[] {
				BuildRegistryInfo(StringTable.LazyString248(), StringTable.LazyString335()),
				BuildRegistryInfo(StringTable.LazyString242(), StringTable.LazyString337()),
				BuildRegistryInfo(StringTable.LazyString241(), StringTable.LazyString343(),
					(StringTable.LazyString332(), 2), (StringTable.LazyString333(), 30)),
				BuildRegistryInfo(StringTable.LazyString244(), StringTable.LazyString338(), (StringTable.LazyString339(), 40))
			}).ToList();
			NodeCurrent = StringTable.LazyString342();
			Releases = [
				(StringTable.LazyString341(), DaysAgo(2)),
				(StringTable.LazyString342(), DaysAgo(20))
			];
			Checked = true;
			NodeChecked = true;
			IsChecking = false;
		} else if (scenario == StringTable.LazyString329()) {
			Registry = [];
			// Every patchable package counts as unreachable and no release list counts as read, so
			// this scenario shows complete failure.
			UnreachableCount = ForceUpdate.PatchableImportNames.Length;
			NodeCurrent = StringTable.LazyString342();
			Releases = [];
			Checked = true;
			NodeChecked = false;
			IsChecking = false;
		} else {
			Registry = [];
			Releases = [];
			Checked = false;
			NodeChecked = false;
			IsChecking = true;
		}

		DebugPreview = true;
		Apply_Locked(policy);
	}

	// Re-evaluates the decision against the snapshot already fetched, for when the setting
	// changes and the network has no business being involved.
	public static void Apply(UpdatePolicy policy) {
		lock (Gate) {
			Apply_Locked(policy);
		}
	}

	/// <summary>
	/// Callers must hold Gate. The policy is stored so that Invalidate and EndDebugPreview can
	/// re-apply it later.
	/// </summary>
	private static void Apply_Locked(UpdatePolicy policy) {
		Policy = policy;

		// Sorted by name with ordinal comparison, so the order stays stable across runs regardless
		// of culture.
		List<ComponentStatus> components = Registry.Select(r => ComponentStatus.Evaluate(r, policy)).OrderBy(a => a.Name, StringComparer.Ordinal).ToList();
		Components = components;
		Dependencies = components.Where(a => a.Target.Length > 0).Select(a => new ComponentUpdateFinding(a.Name, a.Installed, a.Target, a.TargetIsMajor)).ToList();

		// The first release which is old enough under the policy's cutoff.
		DateTimeOffset cutoff = policy.Cutoff;
		// An empty list, or one with no release old enough, gives the default tuple with a null
		// version, which becomes "". For example, with releases 2 and 20 days old and a cutoff 7
		// days back, the 20-day release is chosen.
		NodeLatest = Releases.FirstOrDefault(r => r.time <= cutoff).version ?? "";

		// The first release, when the cutoff holds it back and it is newer than what runs.
		if (Releases.Count > 0 && Releases[0].version != NodeLatest && (NodeCurrent.Length == 0 || SemVer.IsNewer(Releases[0].version, NodeCurrent))) {
			NodeNewer = Releases[0].version;
			NodeNewerAvailableFrom = policy.AvailableFrom(Releases[0].time);
		} else {
			NodeNewer = "";
			NodeNewerAvailableFrom = null;
		}
	}

	// Waits out a check in progress, for at most two minutes, and reports whether there was one.
	public static async Task<bool> WaitWhileChecking() {
		bool any = false;
		// 240 rounds of 500 ms make the two-minute limit. The flag is polled without a lock.
		for (int i = 0; i < 240 && IsChecking; i++) {
			any = true;
			await Task.Delay(500);
		}
		return any;
	}

	/// <summary>
	/// Refreshes only the node half of the snapshot. The registry data and Checked keep their
	/// previous values.
	/// </summary>
	public static async Task<bool> CheckNodeOnly(string nodeExe, UpdatePolicy policy, Action<string, bool> logger) {
		DebugPreview = false;
		IsChecking = true;
		int revision;
		lock (Gate) {
			revision = Revision;
		}
		logger(StringTable.GetString1731(), false);
		using HttpClient http = Client(15);

		// The release fetch and the version read run one after the other here, unlike in Check.
		List<(string version, DateTimeOffset time)> releases = await FetchNodeReleases(http);
		string nodeVersion = await ReadNodeVersion(nodeExe);

		lock (Gate) {
			// A stale result returns false without logging anything, and IsChecking is left as
			// Invalidate set it.
			if (revision != Revision) {
				return false;
			}
			NodeCurrent = nodeVersion;
			Releases = releases ?? [];
			NodeChecked = releases != null;
			Apply_Locked(policy);
			IsChecking = false;
		}

		if (releases == null) {
			logger(StringTable.GetString1732(), true);
		} else if (nodeVersion.Length == 0) {
			logger(StringTable.GetString1733(), true);
		} else if (NodeUpdateAvailable) {
			logger($"{StringTable.GetString1734()}{nodeVersion}{StringTable.GetString1722()}{NodeLatest}{StringTable.GetString1735()}", false);
		} else {
			logger(StringTable.GetString1736() + nodeVersion + StringTable.GetString1737(), false);
		}
		// The result is read after the lock is released, so a concurrent Apply or Invalidate can
		// change it.
		return NodeUpdateAvailable;
	}

	public static async Task<bool> Check(string nodeExe, string modulesDir, UpdatePolicy policy, Action<string, bool> logger) {
		DebugPreview = false;
		IsChecking = true;
		int revision;
		lock (Gate) {
			revision = Revision;
		}
		logger(StringTable.gyq(), false);
		using HttpClient http = Client(45);

		Task<List<(string version, DateTimeOffset time)>> releasesTask = FetchNodeReleases(http);
		// Runs on the thread pool so that starting the node process does not hold up the loop over
		// the manifests.
		Task<string> nodeVersionTask = Task.Run(() => ReadNodeVersion(nodeExe));
		List<ComponentRegistryInfo> registries = [];
		Dictionary<string, Dictionary<string, string>> licences = new(StringComparer.Ordinal);
		int unreadable = 0;
		int failures = 0;
		List<Task> fetches = [];
		object fetchGate = new();

		// One package's registry entry: its newest version, release dates and licences.
		async Task FetchPackageInfoAsync(string name, string version) {
			try {
				using JsonDocument doc = JsonDocument.Parse(await http.GetStringAsync(StringTable.gxz() + name));
				JsonElement root = doc.RootElement;
				string latest = root.TryGetProperty(StringTable.LoadString2244(), out var tags) && tags.TryGetProperty(StringTable.gux(), out var tag)
					? tag.GetString() ?? "" : "";
				// Without a latest version or a release-times object, the package counts as
				// unreachable and contributes nothing.
				if (latest.Length == 0 || !root.TryGetProperty(StringTable.LoadString2245(), out var times)) {
					lock (fetchGate) {
						failures++;
					}
					return;
				}
				Dictionary<string, DateTimeOffset> released = new(StringComparer.Ordinal);
				foreach (JsonProperty entry in times.EnumerateObject()) {
					// Keys that do not parse as versions are skipped, and so are values that do
					// not parse as dates. Dates without an offset are read as UTC.
					if (SemVer.Parse(entry.Name) != null
						&& DateTimeOffset.TryParse(entry.Value.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var when)) {
						released[entry.Name] = when;
					}
				}
				Dictionary<string, string> versionLicences = new(StringComparer.Ordinal);
				if (root.TryGetProperty(StringTable.LoadString2246(), out var versions) && versions.ValueKind == JsonValueKind.Object) {
					foreach (JsonProperty entry in versions.EnumerateObject()) {
						string licence = LicenceId(entry.Value);
						if (licence != null) {
							versionLicences[entry.Name] = licence;
						}
					}
					// Only when a versions object exists, release times are kept just for versions
					// listed there that do not carry the property named by that table entry.
					// Without a versions object, every parsed time is kept.
					foreach (string known in released.Keys.ToList()) {
						if (!versions.TryGetProperty(known, out var meta)
							|| meta.ValueKind == JsonValueKind.Object && meta.TryGetProperty(StringTable.LoadString2247(), out _)) {
							released.Remove(known);
						}
					}
				}
				lock (fetchGate) {
					registries.Add(new ComponentRegistryInfo(name, version, latest, released));
					licences[name] = versionLicences;
				}
			} catch {
				lock (fetchGate) {
					failures++;
				}
			}
		}

		// Reads each installed package's manifest under modulesDir. A missing file, unreadable
		// JSON or an empty version counts as unreadable, and the package is never fetched.
		foreach (string name in ForceUpdate.PatchableImportNames) {
			string manifestPath = Path.Combine(modulesDir, StringTable.LazyString189(), name, StringTable.LazyString258());
			string version;
			try {
				if (!File.Exists(manifestPath)) {
					unreadable++;
					continue;
				}
				using JsonDocument manifest = JsonDocument.Parse(File.ReadAllText(manifestPath));
				version = manifest.RootElement.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "";
				if (version.Length == 0) {
					unreadable++;
					continue;
				}
			} catch {
				unreadable++;
				continue;
			}
			fetches.Add(Task.Run(() => FetchPackageInfoAsync(name, version)));
		}

		try {
			// Waits at most 60 seconds, ignoring failures and timeouts. Fetches still running
			// afterwards are not awaited further, and they count neither as fetched nor as
			// unreachable.
			await Task.WhenAll(fetches).WaitAsync(TimeSpan.FromSeconds(60));
		} catch {
		}

		// Unlike the package fetches, these two awaits are not time-limited here. The HTTP
		// client's 45-second timeout and the process's 15-second limit bound them instead.
		List<(string version, DateTimeOffset time)> releases = await releasesTask;
		string nodeVersion = await nodeVersionTask;
		if (releases == null) {
			logger(StringTable.gyr(), false);
		}

		List<ComponentRegistryInfo> fetched;
		Dictionary<string, Dictionary<string, string>> fetchedLicences;
		int unreachable;
		// The results are copied under fetchGate so that a fetch finishing late cannot change what
		// gets stored or counted.
		lock (fetchGate) {
			fetched = registries.ToList();
			fetchedLicences = new Dictionary<string, Dictionary<string, string>>(licences, StringComparer.Ordinal);
			unreachable = failures;
		}

		if (unreadable > 0) {
			logger($"{StringTable.GetString1718()}{unreadable}{StringTable.GetString1719()}", false);
		}
		if (unreachable > 0) {
			logger($"{StringTable.GetString1718()}{unreachable}{StringTable.GetString1720()}", false);
		}

		lock (Gate) {
			// If Invalidate ran during the fetch, the gathered data is dropped and the method
			// returns false.
			if (revision != Revision) {
				return false;
			}
			NodeCurrent = nodeVersion;
			Releases = releases ?? [];
			NodeChecked = releases != null;
			Registry = fetched;
			Licences = fetchedLicences;
			UnreadableCount = unreadable;
			UnreachableCount = unreachable;
			Apply_Locked(policy);
			Checked = true;
			IsChecking = false;
		}

		if (NodeUpdateAvailable) {
			logger($"{StringTable.GetString1721()}{nodeVersion}{StringTable.GetString1722()}{NodeLatest}{StringTable.LazyString206()}", false);
		}

		int expected = ForceUpdate.PatchableImportNames.Length;
		// Counts unreadable, unreachable and timed-out packages together. For example, with 10
		// expected, 1 unreadable and 2 failed fetches, 7 are fetched and 3 are missing.
		int missing = expected - fetched.Count;
		if (fetched.Count == 0) {
			logger($"{StringTable.GetString1723()}{expected}{StringTable.GetString1724()}", true);
		} else {
			// The summary reports the number fetched out of the number expected, the findings, the
			// findings flagged OutsideRange and the components with a WaitingVersion.
			string summary = $"{StringTable.GetString1725()}{fetched.Count}{StringTable.GetText1071()}{expected}{StringTable.GetString1726()}"
				+ $"{Dependencies.Count}{StringTable.GetString1727()}{Dependencies.Count(f => f.OutsideRange)}{StringTable.GetString1728()}"
				+ $"{Components.Count(c => c.WaitingVersion.Length > 0)}{StringTable.GetString1729()}";
			if (missing > 0) {
				summary += $"{StringTable.LazyString202()}{missing}{StringTable.GetString1730()}";
			}
			// The second argument is true only when some packages are missing. A run that fetched
			// nothing uses the separate message above, which also passes true.
			logger(summary, missing > 0);
		}
		return HasAnything;
	}

	internal static DateTimeOffset DaysAgo(double days) {
		return DateTimeOffset.UtcNow.AddDays(-days);
	}

	// A registry entry for the previews: the installed version released 120 days ago, the given
	// versions at their ages, and the newest of them all as the latest.
	internal static ComponentRegistryInfo BuildRegistryInfo(string name, string installed, params (string version, double age)[] versions) {
		// If a listed version equals the installed one, its given age replaces the default 120
		// days.
		Dictionary<string, DateTimeOffset> released = new(StringComparer.Ordinal) { [installed] = DaysAgo(120) };
		foreach ((string version, double age) in versions) {
			released[version] = DaysAgo(age);
		}
		// Chooses the highest version by SemVer rather than the youngest. For example, installed
		// 1.0.0 with ("1.2.0", 15) and ("1.1.0", 3) gives 1.2.0.
		string newest = released.Keys.Aggregate((a, b) => SemVer.IsNewer(b, a) ? b : a);
		return new ComponentRegistryInfo(name, installed, newest, released);
	}
}
