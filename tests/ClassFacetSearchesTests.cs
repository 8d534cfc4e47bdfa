/*
 * Integration tests that post the program's class facet search commands and queries through the
 * shared App fixture, then check three outcomes: what the read queries return, the events picked
 * off a temporary bus queue opened with Bus.Watch, and the audit rows app.Audit returns as
 * "term:Action" strings for a class. Bus watchers are opened only after setup, and Take keeps only
 * messages of the test's own class, so events from setup and from other tests are dropped.
 * Definitions are built as anonymous objects by the helpers at the end, which fill absent lists
 * with empty arrays.
 */
using System.Text.Json;

namespace Platform.Products.FacetClassifier.Tests;

[Collection(nameof(App))]
public sealed class ClassFacetSearchesTests(App app)
{
	[Fact]
	public async Task CreateStoresTheSearchPublishesItAndAuditsTheAdd()
	{
		var root = await app.CreateClass();
		var child = await app.CreateClass(root);
		// The root gets a search first so that the child's event can carry it in
		// parentDefinitions.
		Assert.Equal(200, await Create(root, "en", Definition([Group("red")])));
		await using var bus = await Bus.Watch(app, "classFacetSearchCreatedOrUpdatedEvent:publisher");

		var definition = Definition([Group("red", "blue"), Excluded("green")], [Group("cut")], [Group("word")], ["g1"]);
		Assert.Equal(200, await Create(child, "en", definition));

		// GetByKey gives featuresQuery as a plain array of groups, while the bus event at 714
		// wraps them in "groups".
		var (status, body) = await app.Post("ClassFacetSearches.GetByKey.Query", new { classId = child, languageId = "en" });
		Assert.Equal(200, status);
		var features = body.GetProperty("definition").GetProperty("featuresQuery");
		Assert.Equal(new[] { "red", "blue" }, Terms(features[0]));
		Assert.True(features[1].GetProperty("isExcluded").GetBoolean());

		var created = (await bus.Take(child, 1))[0];
		Assert.Equal("en", created.GetProperty("languageId").GetString());
		Assert.Equal(new[] { root }, created.GetProperty("parentIdsChain").EnumerateArray().Select(e => e.GetGuid()));
		Assert.Equal(new[] { "red" }, Terms(created.GetProperty("parentDefinitions")[0].GetProperty("featuresQuery").GetProperty("groups")[0]));
		// The excluded group's "green" is audited as an Add like the included terms.
		Assert.Equal(new[] { "blue:Add", "green:Add", "red:Add" }, await app.Audit("featuresTable", "feature", child));
		Assert.Equal(new[] { "cut:Add" }, await app.Audit("cutsTable", "cut", child));
		Assert.Equal(new[] { "word:Add" }, await app.Audit("wordsTable", "word", child));
		Assert.Equal(new[] { "g1:Add" }, await app.Audit("gtinsTable", "gtin", child));

		(status, body) = await app.Post("ClassFacetSearches.Create.Command", new { classId = child, languageId = "en", definition });
		// The error body is an array whose first item is the code. An unknown class on create
		// answers 400 "notFound", unlike update and delete, which answer 404.
		Assert.Equal((400, "duplicate"), (status, body[0].GetString()));
		(status, body) = await app.Post("ClassFacetSearches.Create.Command", new { classId = Guid.NewGuid(), languageId = "en", definition });
		Assert.Equal((400, "notFound"), (status, body[0].GetString()));
	}

	[Fact]
	public async Task UpdateReplacesTheDefinitionPublishesItAndAuditsTheDiff()
	{
		var classId = await app.CreateClass();
		Assert.Equal(200, await Create(classId, "de", Definition([Group("red", "blue")], [Group("cut")], [Group("phone")], ["g1"])));
		await using var bus = await Bus.Watch(app, "classFacetSearchCreatedOrUpdatedEvent:publisher");

		var (status, _) = await app.Post("ClassFacetSearches.Update.Command", new
		{
			classId, languageId = "de",
			definition = Definition([Group("red", "black")], [Group("cut")], [Group("phone", "mobile")], ["g2"])
		});
		Assert.Equal(200, status);

		var (_, body) = await app.Post("ClassFacetSearches.GetByKey.Query", new { classId, languageId = "de" });
		Assert.Equal(new[] { "red", "black" }, Terms(body.GetProperty("definition").GetProperty("featuresQuery")[0]));
		var updated = (await bus.Take(classId, 1))[0];
		Assert.Equal(new[] { "g2" }, updated.GetProperty("definition").GetProperty("gtins").EnumerateArray().Select(e => e.GetString()));
		// The audit is cumulative for the class: blue:Add and red:Add come from the create, and
		// black:Add and blue:Delete from the update. The unchanged cut adds no row, so cut:Add
		// stays alone.
		Assert.Equal(new[] { "black:Add", "blue:Add", "blue:Delete", "red:Add" }, await app.Audit("featuresTable", "feature", classId));
		Assert.Equal(new[] { "cut:Add" }, await app.Audit("cutsTable", "cut", classId));
		Assert.Equal(new[] { "mobile:Add", "phone:Add" }, await app.Audit("wordsTable", "word", classId));
		Assert.Equal(new[] { "g1:Add", "g1:Delete", "g2:Add" }, await app.Audit("gtinsTable", "gtin", classId));

		(status, _) = await app.Post("ClassFacetSearches.Update.Command", new { classId, languageId = "xx", definition = Definition([]) });
		Assert.Equal(404, status);
	}

	[Fact]
	public async Task DeleteRemovesTheSearchPublishesItAndAuditsTheDelete()
	{
		var classId = await app.CreateClass();
		Assert.Equal(200, await Create(classId, "en", Definition([Group("red")], [Group("cut")], [], ["g1"])));
		await using var bus = await Bus.Watch(app, "classFacetSearchDeletedEvent:publisher");

		var (status, _) = await app.Post("ClassFacetSearches.DeleteByKey.Command", new { classId, languageId = "en" });
		Assert.Equal(200, status);

		(status, _) = await app.Post("ClassFacetSearches.GetByKey.Query", new { classId, languageId = "en" });
		Assert.Equal(404, status);
		var deleted = (await bus.Take(classId, 1))[0];
		// "ru" is the locality CreateClass sends by default, and it reaches the deleted event.
		Assert.Equal(("ru", "en"), (deleted.GetProperty("localityId").GetString(), deleted.GetProperty("languageId").GetString()));
		Assert.Equal(new[] { "red:Add", "red:Delete" }, await app.Audit("featuresTable", "feature", classId));
		Assert.Equal(new[] { "cut:Add", "cut:Delete" }, await app.Audit("cutsTable", "cut", classId));
		Assert.Equal(new[] { "g1:Add", "g1:Delete" }, await app.Audit("gtinsTable", "gtin", classId));

		(status, _) = await app.Post("ClassFacetSearches.DeleteByKey.Command", new { classId, languageId = "en" });
		Assert.Equal(404, status);
	}

	[Fact]
	public async Task ListGivesAClassSearchesByLanguage()
	{
		var classId = await app.CreateClass();
		Assert.Equal(200, await Create(classId, "en", Definition([Group("red")])));
		Assert.Equal(200, await Create(classId, "de", Definition([Group("rot")])));

		var (status, body) = await app.Post("ClassFacetSearches.GetList.Query", new { classId });
		Assert.Equal(200, status);
		// The searches come back in the order "de", "en", even though "en" was created first. So
		// body[0] is the German one.
		Assert.Equal(new[] { "de", "en" }, body.EnumerateArray().Select(e => e.GetProperty("languageId").GetString()));
		Assert.Equal(new[] { "rot" }, Terms(body[0].GetProperty("definition").GetProperty("featuresQuery")[0]));
	}

	[Fact]
	public async Task PageAsEventsListsTheSearchesOfAParentsChildren()
	{
		var parent = await app.CreateClass();
		var children = new[] { await app.CreateClass(parent), await app.CreateClass(parent) };
		Assert.Equal(200, await Create(parent, "en", Definition([Group("parent")])));
		foreach (var child in children)
			Assert.Equal(200, await Create(child, "en", Definition([Group("child")])));

		var ids = new List<Guid>();
		foreach (var page in new[] { 0, 1 })
		{
			// pageCount 1 gives one item per page, and totalCount 2 counts only the two children,
			// never the parent itself.
			var (status, body) = await app.Post("ClassFacetSearches.GetPageAsCreatedOrUpdatedEvents.Query",
				new { parentClassId = parent, page, pageCount = 1 });
			Assert.Equal(200, status);
			Assert.Equal(2u, body.GetProperty("totalCount").GetUInt32());
			var item = Assert.Single(body.GetProperty("items").EnumerateArray());
			Assert.Equal(new[] { parent }, item.GetProperty("parentIdsChain").EnumerateArray().Select(e => e.GetGuid()));
			Assert.Equal(new[] { "parent" }, Terms(item.GetProperty("parentDefinitions")[0].GetProperty("featuresQuery").GetProperty("groups")[0]));
			ids.Add(item.GetProperty("classId").GetGuid());
		}

		// Across the two pages, the children come in the ordinal order of their ids' string form.
		Assert.Equal(children.OrderBy(id => id.ToString(), StringComparer.Ordinal), ids);
	}

	[Fact]
	public async Task PotentialConflictsAreSiblingsSharingAnIncludedFeature()
	{
		var parent = await app.CreateClass();
		var (self, sharing, excluding) = (await app.CreateClass(parent), await app.CreateClass(parent), await app.CreateClass(parent));
		// A fourth sibling with no search must never appear as a conflict.
		await app.CreateClass(parent);
		Assert.Equal(200, await Create(self, "en", Definition([Group("red")])));
		Assert.Equal(200, await Create(sharing, "en", Definition([Group("blue", "red")])));
		Assert.Equal(200, await Create(excluding, "en", Definition([Excluded("red"), Group("white")])));

		// When definition is null, the class's stored "en" search [red] is compared. When a
		// definition is sent, it is compared instead.
		async Task<Guid[]> Conflicts(object definition = null)
		{
			var (status, body) = await app.Post("Contracts.ClassFacetSearches.GetPotentialConflicts.Query", new { classId = self, languageId = "en", definition });
			Assert.Equal(200, status);
			return body.EnumerateArray().Select(e => e.GetProperty("classId").GetGuid()).ToArray();
		}

		// "sharing" includes "red". "excluding" has "red" only in an excluded group, so it is not
		// a conflict here.
		Assert.Equal(new[] { sharing }, await Conflicts());
		// Sent with [white], only "excluding" matches, through its included "white".
		Assert.Equal(new[] { excluding }, await Conflicts(Definition([Group("white")])));
		// A definition whose only group is excluded shares no included feature with anyone.
		Assert.Empty(await Conflicts(Definition([Excluded("red", "white")])));
		// No "de" search exists and no definition is sent, so the query answers 404.
		var (notFound, _) = await app.Post("Contracts.ClassFacetSearches.GetPotentialConflicts.Query", new { classId = self, languageId = "de" });
		Assert.Equal(404, notFound);
	}

	[Fact]
	public async Task PublishPutsOneEventPerLanguageOnTheBus()
	{
		var classId = await app.CreateClass();
		Assert.Equal(200, await Create(classId, "en", Definition([Group("red")])));
		Assert.Equal(200, await Create(classId, "de", Definition([Group("rot")])));
		await using var bus = await Bus.Watch(app, "classFacetSearchCreatedOrUpdatedEvent:publisher");

		var (status, _) = await app.Post("ClassFacetSearches.PublishCreatedOrUpdatedEvent.Command", new { classId });
		Assert.Equal(200, status);
		// The two events can arrive in either order, so the languages are sorted before comparing.
		Assert.Equal(new[] { "de", "en" }, (await bus.Take(classId, 2)).Select(e => e.GetProperty("languageId").GetString()).Order());

		(status, _) = await app.Post("ClassFacetSearches.PublishCreatedOrUpdatedEvent.Command", new { classId, languageId = "de" });
		Assert.Equal(200, status);
		Assert.Equal("de", (await bus.Take(classId, 1))[0].GetProperty("languageId").GetString());

		(status, _) = await app.Post("ClassFacetSearches.PublishCreatedOrUpdatedEvent.Command", new { classId = await app.CreateClass() });
		Assert.Equal(404, status);
	}

	[Fact]
	public async Task UpdateAuditFollowsTheDiffRules()
	{
		// A group added (or one replaced by a group sharing nothing) reports old and new terms of
		// features, cuts and words as Update.
		var changes = await UpdateChanges(Definition([Group("a")], [Group("c")], [Group("w")]),
			Definition([Group("a"), Group("b")], [Group("c")], [Group("w")]));
		Assert.Equal(new[] { "a:Update", "b:Update" }, changes["features"]);
		Assert.Equal(new[] { "c:Update" }, changes["cuts"]);
		Assert.Equal(new[] { "w:Update" }, changes["words"]);
		changes = await UpdateChanges(Definition([Group("a")]), Definition([Group("b")]));
		Assert.Equal(new[] { "a:Update", "b:Update" }, changes["features"]);

		// Exact features flipped: every feature of both sides is an Update; cuts still diff.
		changes = await UpdateChanges(Definition([Group("a", "b")], [Group("c")]),
			Definition([Group("a", "d")], [Group("c", "e")], isExactFeatures: true));
		// The union of {a, b} and {a, d} is three terms, so "a" is reported once. The cuts go from
		// [c] to [c, e], so only e:Add appears.
		Assert.Equal(new[] { "a:Update", "b:Update", "d:Update" }, changes["features"]);
		Assert.Equal(new[] { "e:Add" }, changes["cuts"]);

		// A group's exclusion flipped: all its terms are Add.
		changes = await UpdateChanges(Definition([Group("a")]), Definition([Excluded("a", "b")]));
		// "a" is on both sides, yet it is an Add rather than no change.
		Assert.Equal(new[] { "a:Add", "b:Add" }, changes["features"]);

		// Gtins only if the facet has one flipped: every gtin of both sides is an Update.
		changes = await UpdateChanges(Definition([], gtins: ["g1"]), Definition([], gtins: ["g2"], gtinsOnlyIfFacetHasOne: true));
		Assert.Equal(new[] { "g1:Update", "g2:Update" }, changes["gtins"]);
		// Neither side has features, so that table gets no row.
		Assert.Empty(changes["features"]);
	}

	/// <summary>The audit rows one update of a new class's search adds, per audit table.</summary>
	async Task<Dictionary<string, string[]>> UpdateChanges(object oldDefinition, object newDefinition)
	{
		var classId = await app.CreateClass();
		Assert.Equal(200, await Create(classId, "en", oldDefinition));
		var before = await AuditRows(classId);
		var (status, _) = await app.Post("ClassFacetSearches.Update.Command", new { classId, languageId = "en", definition = newDefinition });
		Assert.Equal(200, status);

		return (await AuditRows(classId)).ToDictionary(table => table.Key, table =>
		{
			var added = table.Value.ToList();
			foreach (var row in before[table.Key])
				added.Remove(row);
			return added.ToArray();
		});
	}

	/// <summary>
	/// Maps each short key to the audit table and column it is read from, so UpdateChanges can diff
	/// the tables key by key.
	/// </summary>
	async Task<Dictionary<string, string[]>> AuditRows(Guid classId) => new()
	{
		["features"] = await app.Audit("featuresTable", "feature", classId),
		["cuts"] = await app.Audit("cutsTable", "cut", classId),
		["words"] = await app.Audit("wordsTable", "word", classId),
		["gtins"] = await app.Audit("gtinsTable", "gtin", classId),
	};

	/// <summary>
	/// Only the status is returned; a successful create answers 200.
	/// </summary>
	async Task<int> Create(Guid classId, string languageId, object definition) =>
		(await app.Post("ClassFacetSearches.Create.Command", new { classId, languageId, definition })).Status;

	/// <summary>
	/// An included group sends isExcluded as null rather than false, and the tests expect it to be
	/// treated as included.
	/// </summary>
	static object Group(params string[] query) => new { isExcluded = (bool?)null, query };

	static object Excluded(params string[] query) => new { isExcluded = (bool?)true, query };

	/// <summary>
	/// Parameters come in the order features, cuts, words, gtins. Absent lists become empty arrays,
	/// so every list field is always sent.
	/// </summary>
	static object Definition(object[] features, object[] cuts = null, object[] words = null, string[] gtins = null,
		bool isExactFeatures = false, bool gtinsOnlyIfFacetHasOne = false) =>
		new { isExactFeatures, gtinsOnlyIfFacetHasOne, wordsQuery = words ?? [], cutsQuery = cuts ?? [], featuresQuery = features, gtins = gtins ?? [] };

	/// <summary>
	/// Reads a group's "query" terms. It works both for GetByKey's array items and for an event's
	/// "groups" entries.
	/// </summary>
	static string[] Terms(JsonElement group) => group.GetProperty("query").EnumerateArray().Select(e => e.GetString()).ToArray();
}
