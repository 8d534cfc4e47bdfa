/*
 * Integration tests for features and for cuts, which link sets of features within one language.
 * They check how keys are trimmed and lower-cased, what lands in the feature, cut_feature and
 * audit tables, which events are published and how a bus message rebuilds inherited links. Each
 * test makes its own language id with Fresh, so its reads, all filtered by language, see only its
 * own rows. Audit, Links and StoredFeatures read the database directly, and CreateFeatures posts
 * each name and asserts 200.
 */
using System.Text.Json;

namespace Platform.Products.FacetClassifier.Tests;

[Collection(nameof(App))]
public sealed class CutsAndFeaturesTests(App app)
{
	/// <summary>
	/// Appends the first 12 hex digits of a new Guid: Fresh("l") is 13 characters, short enough for
	/// a language id, while 21 characters is refused below.
	/// </summary>
	static string Fresh(string prefix) => prefix + Guid.NewGuid().ToString("N")[..12];

	/// <summary>
	/// Builds the request's feature list: Features("a", "b") gives [{id: "a"}, {id: "b"}], and
	/// Features() an empty array.
	/// </summary>
	static object Features(params string[] ids) => ids.Select(id => new { id }).ToArray();

	static string[] Ids(JsonElement items) =>
		items.EnumerateArray().Select(item => item.GetProperty("id").GetString()).ToArray();

	/// <summary>The audit rows (value, change type) of one language in the features or cuts audit table.</summary>
	async Task<string[]> Audit(string kind, string languageId)
	{
		// kind is "feature" or "cut": it picks the featuresTable or cutsTable setting and the
		// column of that name, and rows come by creation time, then value, as "value ChangeType".
		var table = app.Config[$"entityChangesAudit:{kind}sTable"];
		var rows = await app.Sql(
			$"select {kind}, change_type from {app.Config["entityChangesAudit:dataset"]}.{table} where language_id = $1 order by created_at, {kind}",
			languageId);
		return rows.Select(row => $"{row[0]} {row[1]}").ToArray();
	}

	/// <summary>
	/// Lists a cut's links by feature id and marks inherited ones, e.g. "f2 inherited".
	/// </summary>
	async Task<string[]> Links(string languageId, string cutId) =>
		(await app.Sql("select feature_id, is_inherited from cut_feature where language_id = $1 and cut_id = $2 order by feature_id",
			languageId, cutId))
		.Select(row => (bool)row[1] ? $"{row[0]} inherited" : (string)row[0]).ToArray();

	async Task<string[]> StoredFeatures(string languageId) =>
		(await app.Sql("select id from feature where language_id = $1 order by id", languageId)).Select(row => (string)row[0]).ToArray();

	async Task CreateFeatures(string languageId, params string[] names)
	{
		foreach (var name in names)
			Assert.Equal(200, (await app.Post("Features.Create.Command", new { languageId, name })).Status);
	}

	[Fact]
	public async Task FeatureIsCreatedNormalisedAuditedAndFoundByKey()
	{
		var languageId = Fresh("l");
		var name = Fresh("red ");

		// Language and name are sent padded and upper-cased; both come back trimmed and
		// lower-cased, and the space inside the name after "red" is kept.
		var (status, body) = await app.Post("Features.Create.Command", new { languageId = $" {languageId.ToUpperInvariant()} ", name = $"  {name.ToUpperInvariant()} " });
		Assert.Equal(200, status);
		Assert.Equal(languageId, body.GetProperty("languageId").GetString());
		Assert.Equal(name, body.GetProperty("id").GetString());
		Assert.Equal([name], await StoredFeatures(languageId));
		// The feature audit holds the stored, normalised name, unlike the cut audit further down.
		Assert.Equal([$"{name} Add"], await Audit("feature", languageId));

		(status, body) = await app.Post("Features.GetByKey.Query", new { languageId, id = $" {name.ToUpperInvariant()}" });
		Assert.Equal(200, status);
		Assert.Equal(name, body.GetProperty("id").GetString());
		Assert.Equal(name, body.GetProperty("name").GetString());
	}

	[Fact]
	public async Task FeatureIsDeletedByKeyAndAudited()
	{
		var languageId = Fresh("l");
		await CreateFeatures(languageId, "blue", "green");

		var (status, _) = await app.Post("Features.DeleteByKey.Command", new { languageId, id = " Blue" });
		Assert.Equal(200, status);
		Assert.Equal(["green"], await StoredFeatures(languageId));
		// Rows come in creation order, so the Delete of blue follows both Adds.
		Assert.Equal(["blue Add", "green Add", "blue Delete"], await Audit("feature", languageId));

		// Once a feature is deleted, both the lookup and a second delete give 404.
		Assert.Equal(404, (await app.Post("Features.GetByKey.Query", new { languageId, id = "blue" })).Status);
		Assert.Equal(404, (await app.Post("Features.DeleteByKey.Command", new { languageId, id = "blue" })).Status);
	}

	[Fact]
	public async Task FeaturesArePagedWithinTheirLanguage()
	{
		var languageId = Fresh("l");
		await CreateFeatures(languageId, "c", "a", "b");
		// Another language also has "a"; it must not appear in this language's pages.
		await CreateFeatures(Fresh("l"), "a");

		// Page 0 of size 2, in id order, holds a and b, and the total counts only this language's
		// three features.
		var (status, body) = await app.Post("Contracts.Features.GetPage.Query", new { languageId = $" {languageId.ToUpperInvariant()}", page = 0, pageCount = 2 });
		Assert.Equal(200, status);
		Assert.Equal(3, body.GetProperty("totalCount").GetInt32());
		Assert.Equal(["a", "b"], Ids(body.GetProperty("items")));

		(_, body) = await app.Post("Contracts.Features.GetPage.Query", new { languageId, page = 1, pageCount = 2 });
		Assert.Equal(["c"], Ids(body.GetProperty("items")));
	}

	[Fact]
	public async Task FeatureSuggestionsMatchAPrefixInAnyCase()
	{
		var languageId = Fresh("l");
		await CreateFeatures(languageId, "colour", "cold", "scold");

		// The prefix matches in any case: cold and colour match, while scold only contains it and
		// is left out.
		var (status, body) = await app.Post("Features.GetSuggestions.Query", new { languageId, name = "CoL" });
		Assert.Equal(200, status);
		Assert.Equal(2, body.GetProperty("totalCount").GetInt32());
		Assert.Equal(["cold", "colour"], Ids(body.GetProperty("items")));
	}

	[Fact]
	public async Task FeaturesNoCutLinksAreDeletedAndAuditedPerLanguage()
	{
		var languageId = Fresh("l");
		var otherLanguageId = Fresh("l");
		await CreateFeatures(languageId, "linked", "loose");
		await CreateFeatures(otherLanguageId, "loose");
		Assert.Equal(200, (await app.Post("Cuts.Create.Command", new { languageId, name = "cut", features = Features("linked") })).Status);

		// The command takes an empty body and is not limited to one language: "loose" goes in both
		// languages, while the feature the cut links stays.
		var (status, _) = await app.Post("Features.DeleteAllNotLinked.Command", new { });
		Assert.Equal(200, status);
		Assert.Equal(["linked"], await StoredFeatures(languageId));
		Assert.Empty(await StoredFeatures(otherLanguageId));
		Assert.Contains("loose Delete", await Audit("feature", languageId));
		Assert.Contains("loose Delete", await Audit("feature", otherLanguageId));
		Assert.DoesNotContain("linked Delete", await Audit("feature", languageId));
	}

	[Fact]
	public async Task SlowSuggestionsComeFromTheWarehouseFacets()
	{
		var dataset = app.Dataset;
		var languageId = Fresh("l");
		var prefix = Fresh("s");
		var ids = new[] { Guid.NewGuid().ToString("N"), Guid.NewGuid().ToString("N") };
		// Two warehouse facet rows: this language's, with three feature values, and another
		// language's, with "redder"; $3 and $4 are the languages, $5 and $6 the feature arrays.
		await app.Sql($"insert into {dataset}.facets (id, name, locality_id, language_id, features) values ($1, 'a', 'x', $3, $5), ($2, 'b', 'x', $4, $6)",
			ids[0], ids[1], languageId, Fresh("l"), new[] { prefix + "red", prefix + "blue", prefix + "reddish" }, new[] { prefix + "redder" });
		// The rows sit in the shared warehouse dataset, so the finally block removes them by id
		// even when an assertion fails.
		try
		{
			// The upper-cased prefix still matches; "blue" lacks it and "redder" belongs to the
			// other language, leaving red and reddish.
			var (status, body) = await app.Post("Features.Slow.GetSuggestionsFromBq.Query", new { languageId, nameStartsWith = (prefix + "red").ToUpperInvariant(), offset = 0, limit = 10 });
			Assert.Equal(200, status);
			Assert.Equal([prefix + "red", prefix + "reddish"], body.EnumerateArray().Select(e => e.GetString()));

			(_, body) = await app.Post("Features.Slow.GetSuggestionsFromBq.Query", new { languageId, nameStartsWith = (string)null, offset = 1, limit = 1 });
			Assert.Equal([prefix + "red"], body.EnumerateArray().Select(e => e.GetString()));
		}
		finally
		{
			await app.Sql($"delete from {dataset}.facets where id = any($1)", (object)ids);
		}
	}

	[Fact]
	public async Task CutIsCreatedNormalisedEmittedAndAudited()
	{
		var languageId = Fresh("l");
		await CreateFeatures(languageId, "f1", "f2");
		// Watching starts before the create; Next keeps only this language's message, since other
		// tests publish on the same topic.
		await using var bus = await Bus.Watch(app, "cutCreatedOrUpdatedEvent:publisher");

		// Name and feature ids are trimmed and lower-cased: " Big Red " becomes the key "big red",
		// and "F1" and " f2" link f1 and f2.
		var (status, body) = await app.Post("Cuts.Create.Command", new { languageId, name = " Big Red ", features = Features("F1", " f2") });
		Assert.Equal(200, status);
		Assert.Equal("big red", body.GetProperty("id").GetString());
		Assert.Equal(["f1", "f2"], await Links(languageId, "big red"));

		var message = await bus.Next(e => e.GetProperty("languageId").GetString() == languageId);
		Assert.NotNull(message);
		Assert.Equal("big red", message.Value.GetProperty("cut").GetString());
		Assert.Equal(["f1", "f2"], message.Value.GetProperty("features").EnumerateArray().Select(e => e.GetString()).Order());

		// The cut row reads " Big Red  Add" with two spaces. Among the feature rows, ordinal
		// sorting puts the leading space and the capital F ahead of the two rows written by
		// CreateFeatures.
		Assert.Equal([" Big Red  Add"], await Audit("cut", languageId));
		// The audit keeps the request's own values.
		Assert.Equal([" f2 Add", "F1 Add", "f1 Add", "f2 Add"], (await Audit("feature", languageId)).Order(StringComparer.Ordinal));

		(status, body) = await app.Post("Cuts.GetByKey.Query", new { languageId, id = "BIG RED" });
		Assert.Equal(200, status);
		Assert.Equal(["f1", "f2"], Ids(body.GetProperty("features")));
	}

	[Fact]
	public async Task CutUpdateTouchesOnlyTheDifferenceAndDeletesUnlinkedFeatures()
	{
		var languageId = Fresh("l");
		await CreateFeatures(languageId, "a", "b", "c");
		await app.Post("Cuts.Create.Command", new { languageId, name = "cut", features = Features("a", "b") });
		await using var bus = await Bus.Watch(app, "cutCreatedOrUpdatedEvent:publisher");

		// The update drops a, keeps b and adds c; a is then linked by no cut and leaves the
		// feature table.
		var (status, _) = await app.Post("Cuts.Update.Command", new { languageId, id = " CUT", features = Features("B", "c") });
		Assert.Equal(200, status);
		Assert.Equal(["b", "c"], await Links(languageId, "cut"));
		Assert.Equal(["b", "c"], await StoredFeatures(languageId));

		var message = await bus.Next(e => e.GetProperty("languageId").GetString() == languageId);
		Assert.NotNull(message);
		Assert.Equal(["b", "c"], message.Value.GetProperty("features").EnumerateArray().Select(e => e.GetString()).Order());

		// Only the removed link (a) and the added one (c) are audited as updates; b is untouched.
		var audit = await Audit("feature", languageId);
		Assert.Equal(["a Update", "c Update"], audit.Where(a => a.EndsWith(" Update")).Order());
		// Besides its Update for the lost link, a gets a Delete, as no cut links it any more.
		Assert.Contains("a Delete", audit);
		Assert.Contains("cut Update", await Audit("cut", languageId));
	}

	[Fact]
	public async Task CutIsDeletedWithItsLinksEmittedAndItsUnlinkedFeaturesDeleted()
	{
		var languageId = Fresh("l");
		await CreateFeatures(languageId, "shared", "own");
		await app.Post("Cuts.Create.Command", new { languageId, name = "kept", features = Features("shared") });
		// "shared" is linked by both cuts, "own" only by "gone".
		await app.Post("Cuts.Create.Command", new { languageId, name = "gone", features = Features("shared", "own") });
		await using var bus = await Bus.Watch(app, "cutDeletedEvent:publisher");

		var (status, _) = await app.Post("Cuts.Delete.Command", new { languageId, id = " Gone" });
		Assert.Equal(200, status);
		Assert.Empty(await Links(languageId, "gone"));
		Assert.Equal(404, (await app.Post("Cuts.GetByKey.Query", new { languageId, id = "gone" })).Status);
		// "own" had no other cut and is deleted, while "kept" still holds "shared".
		Assert.Equal(["shared"], await StoredFeatures(languageId));

		var message = await bus.Next(e => e.GetProperty("languageId").GetString() == languageId);
		Assert.NotNull(message);
		Assert.Equal("gone", message.Value.GetProperty("cut").GetString());

		Assert.Equal(["gone Delete"], (await Audit("cut", languageId)).Where(a => a.EndsWith(" Delete")));
		Assert.Equal(2, (await Audit("feature", languageId)).Count(a => a == "own Delete"));

		Assert.Equal(404, (await app.Post("Cuts.Delete.Command", new { languageId, id = "gone" })).Status);
	}

	[Fact]
	public async Task CutsArePagedAndSuggestedWithinTheirLanguage()
	{
		var languageId = Fresh("l");
		await CreateFeatures(languageId, "f");
		// Keys are lower-cased, so the sorted ids are "dark red", "red", "reddish"; page 1 of size
		// 2 holds only "reddish", found with an upper-cased language.
		foreach (var name in new[] { "red", "Reddish", "dark red" })
			await app.Post("Cuts.Create.Command", new { languageId, name, features = Features("f") });

		var (status, body) = await app.Post("Cuts.GetPage.Query", new { languageId = languageId.ToUpperInvariant(), page = 1, pageCount = 2 });
		Assert.Equal(200, status);
		Assert.Equal(3, body.GetProperty("totalCount").GetInt32());
		Assert.Equal(["reddish"], Ids(body.GetProperty("items")));
		Assert.Equal(["f"], Ids(body.GetProperty("items")[0].GetProperty("features")));

		(status, body) = await app.Post("Cuts.GetSuggestions.Query", new { languageId, name = "RED" });
		Assert.Equal(200, status);
		Assert.Equal(2, body.GetProperty("totalCount").GetInt32());
		Assert.Equal(["red", "reddish"], Ids(body.GetProperty("items")));
	}

	[Fact]
	public async Task AMessageOnTheBusMakesCutsInheritTheirDescendantsFeatures()
	{
		var languageId = Fresh("l");
		await CreateFeatures(languageId, "f1", "f2", "f3");
		await app.Post("Cuts.Create.Command", new { languageId, name = "ab", features = Features("f1") });
		await app.Post("Cuts.Create.Command", new { languageId, name = "abc", features = Features("f1", "f2") });

		// The empty message starts the rebuild, which runs asynchronously, so Eventually polls
		// until ab has more than one link.
		await Bus.Publish(app, "shouldUpdateInheritedFeaturesForCuts:consumer", new { });

		var links = await App.Eventually(() => Links(languageId, "ab"), l => l.Length > 1);
		// ab gains f2 from abc, whose name starts with "ab", as inherited; f1 it already has
		// directly, so no inherited copy is added, and abc keeps its own links.
		Assert.Equal(["f1", "f2 inherited"], links);
		Assert.Equal(["f1", "f2"], await Links(languageId, "abc"));
		// The rebuild is audited as an Update of the feature and of the cut that gained it.
		Assert.Contains("f2 Update", await App.Eventually(() => Audit("feature", languageId), a => a.Contains("f2 Update")));
		Assert.Contains("ab Update", await App.Eventually(() => Audit("cut", languageId), a => a.Contains("ab Update")));
	}

	[Fact]
	public async Task InheritanceFollowsTheWholeTreeAndIsRebuiltEachTime()
	{
		var languageId = Fresh("l");
		await CreateFeatures(languageId, "f1", "f2", "f3", "f4", "f5");
		await app.Post("Cuts.Create.Command", new { languageId, name = "p", features = Features("f1") });
		await app.Post("Cuts.Create.Command", new { languageId, name = "pa", features = Features("f1", "f2") });
		await app.Post("Cuts.Create.Command", new { languageId, name = "pab", features = Features("f3") });
		await app.Post("Cuts.Create.Command", new { languageId, name = "pb", features = Features("f4") });
		// Here p is above pa and pb, pa is above pab and q stands apart, following the names'
		// prefixes.
		await app.Post("Cuts.Create.Command", new { languageId, name = "q", features = Features("f5") });

		await Bus.Publish(app, "shouldUpdateInheritedFeaturesForCuts:consumer", new { });

		// Every ancestor gets what its descendants have directly and it lacks; siblings and strangers give nothing.
		Assert.Equal(["f1", "f2 inherited", "f3 inherited", "f4 inherited"], await App.Eventually(() => Links(languageId, "p"), l => l.Length > 1));
		// pa takes f3 from pab but nothing from its sibling pb, and the leaves and q keep only
		// their own features.
		Assert.Equal(["f1", "f2", "f3 inherited"], await Links(languageId, "pa"));
		Assert.Equal(["f3"], await Links(languageId, "pab"));
		Assert.Equal(["f4"], await Links(languageId, "pb"));
		Assert.Equal(["f5"], await Links(languageId, "q"));

		// A descendant's changed features replace the inherited ones at the next rebuild.
		await app.Post("Cuts.Update.Command", new { languageId, id = "pab", features = Features("f5") });
		await Bus.Publish(app, "shouldUpdateInheritedFeaturesForCuts:consumer", new { });

		// Eventually waits until p loses its inherited f3; f5 now reaches p through pab, not
		// through q, which is outside the tree.
		Assert.Equal(["f1", "f2 inherited", "f4 inherited", "f5 inherited"], await App.Eventually(() => Links(languageId, "p"), l => !l.Contains("f3 inherited")));
		Assert.Equal(["f1", "f2", "f5 inherited"], await Links(languageId, "pa"));
	}

	[Fact]
	public async Task InvalidCutsAndFeaturesAreRefusedWithTheirMessages()
	{
		var languageId = Fresh("l");
		await CreateFeatures(languageId, "f");

		// Refused asserts a 400 and returns the error codes.
		async Task<string[]> Refused(string name, object body)
		{
			var (status, answer) = await app.Post(name, body);
			Assert.Equal(400, status);
			return answer.EnumerateArray().Select(e => e.GetString()).ToArray();
		}

		Assert.Equal(["missing"], await Refused("Features.Create.Command", new { languageId, name = " " }));
		Assert.Equal(["tooLong"], await Refused("Features.Create.Command", new { languageId, name = new string('x', 101) }));
		Assert.Equal(["tooLong"], await Refused("Features.Create.Command", new { languageId = new string('l', 21), name = "x" }));
		// Duplicates are found after normalisation: the upper-cased language and " F " match the
		// existing f.
		Assert.Equal(["duplicate"], await Refused("Features.Create.Command", new { languageId = languageId.ToUpperInvariant(), name = " F " }));

		Assert.Equal(["missing"], await Refused("Cuts.Create.Command", new { languageId, name = "", features = Features("f") }));
		// A cut with no features is refused as missing, like a cut with an empty name.
		Assert.Equal(["missing"], await Refused("Cuts.Create.Command", new { languageId, name = "cut", features = Features() }));
		// Each linked feature id is refused as tooLong at 101 characters too.
		Assert.Equal(["tooLong"], await Refused("Cuts.Create.Command", new { languageId, name = "cut", features = Features(new string('f', 101)) }));
		Assert.Equal(200, (await app.Post("Cuts.Create.Command", new { languageId, name = "cut", features = Features("f") })).Status);
		// " CUT" clashes with "cut" once trimmed and lower-cased.
		Assert.Equal(["duplicate"], await Refused("Cuts.Create.Command", new { languageId, name = " CUT", features = Features("f") }));

		Assert.Equal(["missing"], await Refused("Cuts.Update.Command", new { languageId, id = "cut", features = Features() }));
		Assert.Equal(404, (await app.Post("Cuts.Update.Command", new { languageId, id = "no cut", features = Features("f") })).Status);

		// Nothing refused was stored.
		Assert.Equal(["f"], await StoredFeatures(languageId));
		// The refused creates and update left the cut's single link unchanged.
		Assert.Equal(["f"], await Links(languageId, "cut"));
	}
}
