/*
 * Integration tests that drive the facet classifier by posting requests to app.Post, where each
 * request is named by its type name and the reply is JSON. Tests also insert rows and run SQL
 * directly on the warehouse dataset. A typical test seeds rows with the Row record through Insert.
 * It then reads them back through the page query, the matching queries or the storage queries,
 * checking the status code before the body. Names carry a random token so that a nameContains
 * filter picks out only the rows a test made. Classes come from app.NewClass, and the assertions
 * check their names only by prefix.
 */
using System.Text.Json;

namespace Platform.Products.FacetClassifier.Tests;

/// <summary>
/// The xUnit collection gives every test class in it the same App instance, so data written by one
/// test can be seen by others.
/// </summary>
[Collection(nameof(App))]
public sealed class FacetsTests(App app)
{
	/// <summary>
	/// A single warehouse facet row. The init defaults describe a ru/ru facet with zero amounts, no
	/// classes and no tags, so a test sets only the fields its assertions depend on.
	/// </summary>
	record Row(Guid Id, string Name)
	{
		public string Locality { get; init; } = "ru";
		public string Language { get; init; } = "ru";
		public string Gtin { get; init; } = "4600000000001";
		public long Amount1M { get; init; }
		public long Amount3M { get; init; }
		public long Amount6M { get; init; }
		/// <summary>
		/// Stored as a fraction: 0.5 comes back from the page query as markedUpByCutsPercent 50.
		/// </summary>
		public double MarkupPercent { get; init; }
		public Guid? ClassId { get; init; }
		public Guid? AutomaticClassId { get; init; }
		public decimal? DecisionValue { get; init; }
		public Guid? PredictedFirstId { get; init; }
		public Guid? PredictedSecondId { get; init; }
		public Guid? BrandId { get; init; }
		/// <summary>
		/// Defaults to an empty array rather than null, so legacy_tag_ids always receives an array.
		/// </summary>
		public Guid[] TagIds { get; init; } = [];
	}

	/// <summary>
	/// Calls InsertFacet once per row, in order. The column list and the argument list are matched
	/// by position, so a column added to one must go in at the same place in the other. Cuts and
	/// features are always written empty.
	/// </summary>
	async Task Insert(params Row[] rows)
	{
		foreach (var r in rows)
			await app.InsertFacet(
				"id, name, locality_id, language_id, gtin, cuts, features, cuts_markup_percent, total_amount_1m, total_amount_3m, total_amount_6m, " +
				"class_id, automatic_class_id, automatic_class_decision_value, expertly_predicted_first_id, expertly_predicted_second_id, legacy_brand_id, legacy_tag_ids",
				r.Id, r.Name, r.Locality, r.Language, r.Gtin, Array.Empty<Guid>(), Array.Empty<Guid>(), r.MarkupPercent, r.Amount1M, r.Amount3M, r.Amount6M,
				r.ClassId, r.AutomaticClassId, r.DecisionValue, r.PredictedFirstId, r.PredictedSecondId, r.BrandId, r.TagIds);
	}

	/// <summary>
	/// Returns 32 hex digits with no dashes, new on each call; put into names, it lets filters
	/// match only this test's rows.
	/// </summary>
	static string Token() => Guid.NewGuid().ToString("N");

	/// <summary>
	/// Keeps the order of the reply, which the sort test relies on.
	/// </summary>
	static Guid[] Ids(JsonElement items) => items.EnumerateArray().Select(i => i.GetProperty("id").GetGuid()).ToArray();

	/// <summary>
	/// Fails the test unless the page query answers 200. Returns totalCount together with the item
	/// ids in reply order; totalCount can be larger than the number of ids, as when paging or when
	/// an unknown id is asked.
	/// </summary>
	async Task<(uint Total, Guid[] Ids)> Page(object query)
	{
		var (status, body) = await app.Post("Contracts.Facets.GetPage.Query", query);
		Assert.Equal(200, status);
		return (body.GetProperty("totalCount").GetUInt32(), Ids(body.GetProperty("items")));
	}

	/// <summary>
	/// A JSON null class maps to null; any other element must be an object with an id.
	/// </summary>
	static Guid? IdOrNull(JsonElement element) => element.ValueKind == JsonValueKind.Null ? null : element.GetProperty("id").GetGuid();

	/// <summary>
	/// Builds a facet markup for the candidate-filtering query. Only the three expert class slots
	/// are filled, each as an { id } object or null. Markup is zero, with no cuts, features or
	/// words and no automatic prediction or search info.
	/// </summary>
	static object Markup(Guid id, Guid? assigned, Guid? first, Guid? second) => new
	{
		id,
		markedUpByCutsPercent = 0,
		classes = new
		{
			expertlyAssigned = assigned is null ? null : new { id = assigned },
			expertlyPredicted = new
			{
				first = first is null ? null : new { id = first },
				second = second is null ? null : new { id = second },
				searchInfo = (object)null,
			},
			automaticPredicted = (object)null,
		},
		cuts = Array.Empty<object>(),
		features = Array.Empty<string>(),
		words = Array.Empty<string>(),
	};

	[Fact]
	public async Task PageReadsTheWarehouseOrASelectionsTableWithClassNames()
	{
		var token = Token();
		var root = await app.NewClass("root");
		var child = await app.NewClass("child", root);
		// Low carries every class column and a 0.5 markup; high differs only by its larger 1-month
		// amount.
		Row low = new(Guid.NewGuid(), $"Low {token}") { Amount1M = 1, ClassId = child, AutomaticClassId = root, DecisionValue = 0.25m, PredictedFirstId = root, MarkupPercent = 0.5 };
		Row high = new(Guid.NewGuid(), $"High {token}") { Amount1M = 9 };
		await Insert(low, high);

		// Sorted descending by 1-month amount, high (9) comes before low (1). Page 1 with
		// pageCount 1 is expected to return low, so pages count from zero and pageCount acts as
		// the page size. totalCount still counts both rows.
		var (status, body) = await app.Post("Contracts.Facets.GetPage.Query",
			new { nameContains = token, sortBy = "TotalAmount1M", sortDirection = "Descending", page = 1, pageCount = 1 });
		Assert.Equal(200, status);
		Assert.Equal(2u, body.GetProperty("totalCount").GetUInt32());
		var facet = Assert.Single(body.GetProperty("items").EnumerateArray());
		Assert.Equal(low.Id, facet.GetProperty("id").GetGuid());
		Assert.Equal(50u, facet.GetProperty("markedUpByCutsPercent").GetUInt32());
		var classes = facet.GetProperty("classes");
		// The class names in the reply are looked up from the class ids stored on the row, and
		// only the prefix given to NewClass plus a space is checked.
		Assert.StartsWith("child ", classes.GetProperty("expertlyAssigned").GetProperty("name").GetString());
		Assert.StartsWith("root ", classes.GetProperty("automaticPredicted").GetProperty("name").GetString());
		Assert.Equal(0.25m, classes.GetProperty("automaticPredicted").GetProperty("decisionValue").GetDecimal());
		Assert.StartsWith("root ", classes.GetProperty("expertlyPredicted").GetProperty("first").GetProperty("name").GetString());

		var selectionId = Guid.NewGuid();
		// A selection is a warehouse table named facet_selection_<id in N format>_facets in the
		// same dataset; this one is copied from facets and keeps only the high row.
		await app.Warehouse($"create table {app.Dataset}.facet_selection_{selectionId:N}_facets as select * from {app.Dataset}.facets where id = {App.Lit(high.Id)}");
		// facetSelectionId makes the page read that table, so only high is counted even though low
		// matches too.
		var (total, ids) = await Page(new { facetSelectionId = selectionId, sortBy = "TotalAmount1M" });
		Assert.Equal(1u, total);
		Assert.Equal(new[] { high.Id }, ids);
	}

	[Fact]
	public async Task PageFromRegularStorageWithDynamicMarkup()
	{
		var assigned = await app.NewClass("assigned");
		Row facet = new(Guid.NewGuid(), $"Red Apple {Token()}") { Amount1M = 7, MarkupPercent = 0.1 };
		await Insert(facet);
		// The expert class is written through the update command, apart from the inserted row, and
		// the dynamic-markup read below must still return it.
		var (status, _) = await app.Post("Contracts.Facets.Update.Command", new { id = facet.Id, classes = new { expertlyAssigned = new { id = assigned } } });
		Assert.Equal(200, status);

		// One of the two asked ids matches no facet: totalCount is 2 while only one item comes
		// back.
		var (total, ids) = await Page(new { useRegularStorage = true, ids = new[] { facet.Id, Guid.NewGuid() } });
		Assert.Equal(2u, total);
		Assert.Equal(new[] { facet.Id }, ids);

		(status, var body) = await app.Post("Contracts.Facets.GetPage.Query", new { useRegularStorage = true, useDynamicMarkup = true, ids = new[] { facet.Id } });
		Assert.Equal(200, status);
		var item = Assert.Single(body.GetProperty("items").EnumerateArray());
		// Dynamic markup recomputes cuts from the name, so the stored 0.1 is replaced by 100.
		Assert.Equal(100u, item.GetProperty("markedUpByCutsPercent").GetUInt32());
		// Cuts are the lower-cased words of the name in order; only the first two are checked.
		Assert.Equal(new[] { "red", "apple" }, item.GetProperty("cuts").EnumerateArray().Take(2).Select(c => c.GetProperty("cut").GetString()));
		Assert.Equal(assigned, item.GetProperty("classes").GetProperty("expertlyAssigned").GetProperty("id").GetGuid());
	}

	[Fact]
	public async Task DynamicMarkupNamesTheClasses()
	{
		var automatic = await app.NewClass("automatic");
		var facetId = Guid.NewGuid();
		// The prediction is stored by facet id alone; no facet row is inserted for it.
		var (status, _) = await app.Post("FacetsMatching.Storage.WriteAutomaticPredictions.Command",
			new { predictions = new[] { new { facetId, automaticClassId = automatic, decisionValue = 0.5m } } });
		Assert.Equal(200, status);

		(status, var body) = await app.Post("Facets.GetDynamicMarkup.Query",
			new { localityId = "ru", languageId = "ru", facets = new[] { new { id = facetId, name = "Green Pear green", gtin = "1" } } });
		Assert.Equal(200, status);
		var item = Assert.Single(body.EnumerateArray());
		Assert.Equal("Green Pear green", item.GetProperty("name").GetString());
		// "Green Pear green" gives two cuts: the repeated green appears once and keeps position 0
		// of its first word, and pear has position 1.
		Assert.Equal(new[] { ("green", 0), ("pear", 1) }, item.GetProperty("cuts").EnumerateArray()
			.Select(c => (c.GetProperty("cut").GetString(), c.GetProperty("position").GetInt32())));
		Assert.StartsWith("automatic ", item.GetProperty("classes").GetProperty("automaticPredicted").GetProperty("name").GetString());
	}

	[Fact]
	public async Task UpdateWritesTheExpertClassAndAnAuditRow()
	{
		var assigned = await app.NewClass("assigned");
		// Locality by, language ru, the name and gtin 123 are the inputs of the audit key computed
		// below.
		Row facet = new(Guid.NewGuid(), $"Facet {Token()}") { Locality = "by", Language = "ru", Gtin = "123" };
		await Insert(facet);

		var (status, _) = await app.Post("Contracts.Facets.Update.Command", new { id = facet.Id, classes = new { expertlyAssigned = new { id = assigned } } });
		Assert.Equal(200, status);

		(status, var body) = await app.Post("Contracts.FacetsMatching.Storage.GetClassIdsByFacetIds.Query", new { facetIds = new[] { facet.Id } });
		Assert.Equal(200, status);
		Assert.Equal(assigned, Assert.Single(body.EnumerateArray()).GetProperty("expertlyAssignedClassId").GetGuid());

		// The audit table is keyed by the id that FacetId.GetFacetId derives from locality,
		// language, name and gtin, not by the row's own id.
		var auditId = Platform.Products.Contracts.FacetId.GetFacetId("by", "ru", facet.Name, "123");
		var audit = app.Config["entityChangesAudit:dataset"];
		var rows = await app.Warehouse($"select expertly_assigned_class_id from {audit}.expertly_assigned_class_changes where facet_id = {App.Lit(auditId)}");
		// The audited class id is a string in N format, which is 32 hex digits with no dashes.
		Assert.Equal(assigned.ToString("N"), (string)Assert.Single(rows)["expertly_assigned_class_id"]);

		(status, _) = await app.Post("Contracts.Facets.Update.Command", new { id = facet.Id, classes = new { expertlyAssigned = new { id = Guid.NewGuid() } } });
		// An expert class id that matches no class is refused with 400.
		Assert.Equal(400, status);
		(status, _) = await app.Post("Contracts.Facets.Update.Command", new { id = facet.Id, classes = new { expertlyAssigned = (object)null } });
		// A null expert class is accepted, which clears the assignment.
		Assert.Equal(200, status);
	}

	[Fact]
	public async Task ExpertClassesWrittenAreReadBackForEveryAskedFacet()
	{
		var first = await app.NewClass("first");
		var second = await app.NewClass("second");
		Guid written = Guid.NewGuid(), cleared = Guid.NewGuid(), never = Guid.NewGuid();

		// A single write can carry both a class and a null; the reply has one element per entry.
		var (status, body) = await app.Post("FacetsMatching.Storage.WriteExpertlyAssigned.Command", new
		{
			facetClassInfos = new object[] { new { facetId = written, classId = first }, new { facetId = cleared, classId = (Guid?)null } }
		});
		Assert.Equal(200, status);
		Assert.Equal(2, body.GetArrayLength());
		(status, _) = await app.Post("FacetsMatching.Storage.WriteExpertlyAssigned.Command",
			new { facetClassInfos = new[] { new { facetId = written, classId = second } } });
		// A second write for the same facet replaces first with second.
		Assert.Equal(200, status);

		(status, body) = await app.Post("Contracts.FacetsMatching.Storage.GetClassIdsByFacetIds.Query", new { facetIds = new[] { written, cleared, never } });
		Assert.Equal(200, status);
		// Every asked facet gets an answer keyed by facetId, including one that was never written.
		// Cleared and unknown facets read back a null expert class, and no automatic prediction
		// was written for any of them.
		var answers = body.EnumerateArray().ToDictionary(
			e => e.GetProperty("facetId").GetGuid(),
			e => (e.GetProperty("expertlyAssignedClassId").ValueKind == JsonValueKind.Null ? (Guid?)null : e.GetProperty("expertlyAssignedClassId").GetGuid(),
				e.GetProperty("automaticallyPredictedClassId").ValueKind));
		Assert.Equal(3, answers.Count);
		Assert.Equal((second, JsonValueKind.Null), answers[written]);
		Assert.Equal((null, JsonValueKind.Null), answers[cleared]);
		Assert.Equal((null, JsonValueKind.Null), answers[never]);
	}

	[Fact]
	public async Task AutomaticPredictionsAreWrittenOnlyForKnownClasses()
	{
		var known = await app.NewClass("known");
		Guid one = Guid.NewGuid(), other = Guid.NewGuid(), rejected = Guid.NewGuid();

		// Two facets predicted into the same class.
		var (status, _) = await app.Post("FacetsMatching.Storage.WriteAutomaticPredictions.Command", new
		{
			predictions = new[] { new { facetId = one, automaticClassId = known, decisionValue = 0.9m }, new { facetId = other, automaticClassId = known, decisionValue = 0.1m } }
		});
		Assert.Equal(200, status);

		(status, var body) = await app.Post("FacetsMatching.Storage.WriteAutomaticPredictions.Command", new
		{
			predictions = new[] { new { facetId = rejected, automaticClassId = known, decisionValue = 0.9m }, new { facetId = rejected, automaticClassId = Guid.NewGuid(), decisionValue = 0.1m } }
		});
		// This batch has one known and one unknown class for the same facet. It is refused with
		// 400 and the error code notFound, and the read below shows that its known entry was not
		// stored either.
		Assert.Equal(400, status);
		Assert.Equal("notFound", body[0].GetString());

		(status, body) = await app.Post("Contracts.FacetsMatching.Storage.GetClassIdsByFacetIds.Query", new { facetIds = new[] { one, other, rejected } });
		Assert.Equal(200, status);
		// Both facets predicted into the same class keep it; rejected has none, so the refused
		// batch wrote nothing.
		Assert.Equal(new Guid?[] { known, known, null }, new[] { one, other, rejected }.Select(id => body.EnumerateArray()
			.Single(e => e.GetProperty("facetId").GetGuid() == id).GetProperty("automaticallyPredictedClassId"))
			.Select(e => e.ValueKind == JsonValueKind.Null ? (Guid?)null : e.GetGuid()));
	}

	[Fact]
	public async Task JoinedMarkupWithAndWithoutPredictionAndSnapshot()
	{
		var assigned = await app.NewClass("assigned");
		Guid classified = Guid.NewGuid(), bare = Guid.NewGuid();
		// The expert class is stored by facet id only; the facets below are described inline by
		// name and gtin.
		await app.Post("FacetsMatching.Storage.WriteExpertlyAssigned.Command", new { facetClassInfos = new[] { new { facetId = classified, classId = assigned } } });
		var facets = new[] { new { id = classified, name = "Blue Plum", gtin = "1" }, new { id = bare, name = "Sweet", gtin = "2" } };

		// Both snapshot settings must give the same markup.
		foreach (var useSnapshot in new[] { false, true })
		{
			var (status, body) = await app.Post("Contracts.FacetsMatching.GetJoinedMarkupForFacets.Query",
				new { localityId = "ru", languageId = "ru", facets, skipPrediction = false, useSnapshot });
			Assert.Equal(200, status);
			var markup = body.EnumerateArray().Single(e => e.GetProperty("id").GetGuid() == classified);
			Assert.Equal(2, body.GetArrayLength());
			// With prediction on, the words are the lower-cased name words and the facet is fully
			// marked up at 100.
			Assert.Equal(new[] { "blue", "plum" }, markup.GetProperty("words").EnumerateArray().Select(w => w.GetString()));
			Assert.Equal(100u, markup.GetProperty("markedUpByCutsPercent").GetUInt32());
			Assert.Equal(assigned, markup.GetProperty("classes").GetProperty("expertlyAssigned").GetProperty("id").GetGuid());
		}

		foreach (var useSnapshot in new[] { false, true })
		{
			var (status, body) = await app.Post("Contracts.FacetsMatching.GetJoinedMarkupForFacets.Query",
				new { localityId = "ru", languageId = "ru", facets, skipPrediction = true, useSnapshot });
			Assert.Equal(200, status);
			Assert.Equal(2, body.GetArrayLength());
			var markup = body.EnumerateArray().Single(e => e.GetProperty("id").GetGuid() == classified);
			// skipPrediction leaves the cuts empty, but the stored expert class is still attached.
			Assert.Equal(0, markup.GetProperty("cuts").GetArrayLength());
			Assert.Equal(assigned, markup.GetProperty("classes").GetProperty("expertlyAssigned").GetProperty("id").GetGuid());
		}
	}

	[Fact]
	public async Task ResultingClassesWithParentChainsAndFullData()
	{
		var root = await app.NewClass("root");
		var child = await app.NewClass("child", root);
		Guid classified = Guid.NewGuid(), bare = Guid.NewGuid();
		await app.Post("FacetsMatching.Storage.WriteExpertlyAssigned.Command", new { facetClassInfos = new[] { new { facetId = classified, classId = child } } });
		var facets = new[] { new { id = classified, name = "Blue Plum", gtin = "1" }, new { id = bare, name = "Sweet", gtin = "2" } };

		// Checks both reply shapes. The classified facet resolves to child with parent chain
		// [root], and bare, which has no stored class, gets a JSON null class.
		void AssertResult(JsonElement results)
		{
			var byId = results.EnumerateArray().ToDictionary(e => e.GetProperty("id").GetGuid(), e => e.GetProperty("class"));
			Assert.Equal(2, byId.Count);
			Assert.Equal(child, byId[classified].GetProperty("id").GetGuid());
			Assert.Equal(new[] { root }, byId[classified].GetProperty("parentIdsChain").EnumerateArray().Select(e => e.GetGuid()));
			Assert.Equal(JsonValueKind.Null, byId[bare].ValueKind);
		}

		// The same result is expected whether or not prediction runs.
		foreach (var skipPrediction in new[] { false, true })
		{
			var (status, body) = await app.Post("Contracts.FacetsMatching.GetResultingClassIdForFacets.Query",
				new { localityId = "ru", languageId = "ru", facets, skipPrediction });
			Assert.Equal(200, status);
			AssertResult(body);
		}

		// The full-data query returns the markup for both facets alongside the resulting classes,
		// which are checked the same way.
		var (fullStatus, full) = await app.Post("Contracts.FacetsMatching.GetResultClassesForFacetsFullData.Query",
			new { localityId = "ru", languageId = "ru", facets, skipPrediction = false, useSnapshot = true });
		Assert.Equal(200, fullStatus);
		Assert.Equal(2, full.GetProperty("facetsMarkup").GetArrayLength());
		AssertResult(full.GetProperty("resultClasses"));
	}

	[Fact]
	public async Task WhereClauseFiltersTheWarehouseFacets()
	{
		var token = Token();
		var predicted = await app.NewClass("predicted");
		Guid brand = Guid.NewGuid(), tag = Guid.NewGuid();
		// Branded has a brand, the tag under test and both predicted slots set. Plain has no
		// brand, no tags and one prediction. Foreign differs in locality and language and has its
		// own brand and tag.
		Row branded = new(Guid.NewGuid(), $"Branded {token}") { BrandId = brand, TagIds = [tag, Guid.NewGuid()], PredictedFirstId = predicted, PredictedSecondId = predicted };
		Row plain = new(Guid.NewGuid(), $"Plain {token}") { PredictedFirstId = predicted };
		Row foreign = new(Guid.NewGuid(), $"Foreign {token}") { Locality = "by", Language = "en", BrandId = Guid.NewGuid(), TagIds = [Guid.NewGuid()] };
		await Insert(branded, plain, foreign);

		// Adds the token name filter unless the case sets its own, and requires totalCount to
		// equal the number of ids returned. Sorts the ids so the comparison ignores reply order.
		async Task<Guid[]> Filtered(Dictionary<string, object> filters)
		{
			filters["nameContains"] = filters.GetValueOrDefault("nameContains") ?? token;
			var (total, ids) = await Page(filters);
			Assert.Equal((int)total, ids.Length);
			return ids.Order().ToArray();
		}
		Guid[] Of(params Row[] rows) => rows.Select(r => r.Id).Order().ToArray();

		Assert.Equal(Of(branded, plain, foreign), await Filtered(new()));
		// Name matching ignores case.
		Assert.Equal(Of(branded), await Filtered(new() { ["nameContains"] = $"BRANDED {token.ToUpperInvariant()}" }));
		// A quote in the search text still gives 200 and simply finds no rows.
		Assert.Empty(await Filtered(new() { ["nameContains"] = $"it's {token}" }));
		Assert.Equal(Of(branded), await Filtered(new() { ["brandId"] = brand }));
		// Guid.Empty as brandId selects facets with no brand: only plain, since foreign has a
		// brand of its own.
		Assert.Equal(Of(plain), await Filtered(new() { ["brandId"] = Guid.Empty }));
		Assert.Equal(Of(branded), await Filtered(new() { ["tagId"] = tag }));
		// Guid.Empty as tagId likewise selects only the facet with no tags.
		Assert.Equal(Of(plain), await Filtered(new() { ["tagId"] = Guid.Empty }));
		Assert.Equal(Of(plain, foreign), await Filtered(new() { ["ids"] = new[] { plain.Id, foreign.Id } }));
		// Locality matching ignores case: BY finds by.
		Assert.Equal(Of(foreign), await Filtered(new() { ["localityId"] = "BY" }));
		Assert.Equal(Of(branded, plain), await Filtered(new() { ["languageId"] = "ru" }));
		// Only branded, the one row with both predicted slots set, counts as conflicting.
		Assert.Equal(Of(branded), await Filtered(new() { ["onlyWithConflicts"] = true }));
		// Filters combine, and branded satisfies each of them.
		Assert.Equal(Of(branded), await Filtered(new() { ["brandId"] = brand, ["tagId"] = tag, ["localityId"] = "ru", ["onlyWithConflicts"] = true }));
	}

	[Fact]
	public async Task PageSortsByEachColumnBothWays()
	{
		var token = Token();
		var automatic = await app.NewClass("automatic");
		// Each amount column orders the three rows differently, so a wrong column shows up in the
		// result; c has no automatic class or decision value.
		Row a = new(Guid.NewGuid(), $"A {token}") { Amount1M = 1, Amount3M = 30, Amount6M = 20, AutomaticClassId = automatic, DecisionValue = 0.2m };
		Row b = new(Guid.NewGuid(), $"B {token}") { Amount1M = 2, Amount3M = 10, Amount6M = 30, AutomaticClassId = automatic, DecisionValue = 0.9m };
		Row c = new(Guid.NewGuid(), $"C {token}") { Amount1M = 3, Amount3M = 20, Amount6M = 10 };
		await Insert(a, b, c);

		async Task<Guid[]> Sorted(string sortBy, string sortDirection) => (await Page(new { nameContains = token, sortBy, sortDirection })).Ids;

		Assert.Equal(new[] { a.Id, b.Id, c.Id }, await Sorted("TotalAmount1M", "Ascending"));
		Assert.Equal(new[] { c.Id, b.Id, a.Id }, await Sorted("TotalAmount1M", "Descending"));
		// Asc is treated as ascending: 3-month amounts 10, 20, 30 give b, c, a.
		Assert.Equal(new[] { b.Id, c.Id, a.Id }, await Sorted("TotalAmount3M", "Asc"));
		// None gives a, c, b, which is the descending order 30, 20, 10.
		Assert.Equal(new[] { a.Id, c.Id, b.Id }, await Sorted("TotalAmount3M", "None"));
		Assert.Equal(new[] { c.Id, a.Id, b.Id }, await Sorted("TotalAmount6M", "Ascending"));
		// Desc is treated as descending: 6-month amounts 30, 20, 10 give b, a, c.
		Assert.Equal(new[] { b.Id, a.Id, c.Id }, await Sorted("TotalAmount6M", "Desc"));
		// As in BigQuery, a facet with no automatic class sorts first ascending and last descending.
		Assert.Equal(new[] { c.Id, a.Id, b.Id }, await Sorted("AutomaticClassDecisionValue", "Ascending"));
		// Descending by decision value gives 0.9, 0.2, then c with no value.
		Assert.Equal(new[] { b.Id, a.Id, c.Id }, await Sorted("AutomaticClassDecisionValue", "Descending"));
	}

	[Fact]
	public async Task CandidatesThatAreParentsOfOthersOrLoseToABrandAreDropped()
	{
		var root = await app.NewClass("root");
		var child = await app.NewClass("child", root);
		var grandchild = await app.NewClass("grandchild", child);
		var other = await app.NewClass("other");
		var branded = await app.NewClass("branded", brandId: Guid.NewGuid());
		var branded2 = await app.NewClass("branded2", brandId: Guid.NewGuid());
		// Cases are (assigned, first, second, expected survivors in the same slots). In case one,
		// predicted root drops as an ancestor of assigned grandchild. In case two, assigned root
		// drops as an ancestor of predicted grandchild. Case three drops root as parent of child
		// and moves child into the first slot. Cases four and five drop the unbranded other when a
		// branded class is present. Case six keeps both branded classes.
		var facets = new (Guid Assigned, Guid? First, Guid? Second, (Guid?, Guid?, Guid?) Expected)[]
		{
			(grandchild, root, null, (grandchild, null, null)),
			(root, grandchild, null, (null, grandchild, null)),
			(other, root, child, (other, child, null)),
			(other, branded, null, (null, branded, null)),
			(other, other, branded, (null, branded, null)),
			(branded, branded2, null, (branded, branded2, null)),
		}.Select(f => (Id: Guid.NewGuid(), f.Assigned, f.First, f.Second, f.Expected)).ToArray();

		// The reply gives, for each facet id, the surviving ids in three separate fields.
		var (status, body) = await app.Post("FacetsMatching.GetResultingClassIdForFacets.GetFacetsWithNoParentClassIds.Query",
			new { facetsWithClasses = facets.Select(f => Markup(f.Id, f.Assigned, f.First, f.Second)) });
		Assert.Equal(200, status);

		static Guid? Get(JsonElement e, string name) => e.GetProperty(name).ValueKind == JsonValueKind.Null ? null : e.GetProperty(name).GetGuid();
		var results = body.EnumerateArray().ToDictionary(e => e.GetProperty("id").GetGuid(),
			e => (Get(e, "expertlyAssignedId"), Get(e, "expertlyPredictedFirstId"), Get(e, "expertlyPredictedSecondId")));
		Assert.All(facets, f => Assert.Equal(f.Expected, results[f.Id]));
	}

	[Fact]
	public async Task FinalClassIsTheExpertOneUnlessAPredictionConflicts()
	{
		var root = await app.NewClass("root");
		var child = await app.NewClass("child", root);
		var other = await app.NewClass("other");
		// Cases are (assigned, first, second, expected final class). A lone class, or matching
		// ones, give that class. A prediction that differs from another set class gives null, as
		// does nothing set at all.
		var facets = new (Guid? Assigned, Guid? First, Guid? Second, Guid? Expected)[]
		{
			(child, null, null, child),
			(child, child, null, child),
			(child, other, null, null),
			(child, child, other, null),
			(null, child, null, child),
			(null, child, other, null),
			(null, null, null, null),
			(null, root, null, root),
		}.Select(f => (Id: Guid.NewGuid(), f.Assigned, f.First, f.Second, f.Expected)).ToArray();

		var (status, body) = await app.Post("FacetsMatching.GetResultingClassIdForFacets.GetFinalClasses.Query", new
		{
			facetsWithClasses = facets.Select(f => new { id = f.Id, expertlyAssignedId = f.Assigned, expertlyPredictedFirstId = f.First, expertlyPredictedSecondId = f.Second })
		});
		Assert.Equal(200, status);

		// Keyed by facet id; each value is a class object or JSON null.
		var results = body.EnumerateArray().ToDictionary(e => e.GetProperty("id").GetGuid(), e => e.GetProperty("class"));
		Assert.Equal(facets.Length, results.Count);
		Assert.All(facets, f => Assert.Equal(f.Expected, IdOrNull(results[f.Id])));
		// facets[0] resolves to child, whose chain is [root]; the last case resolves to root,
		// whose chain is empty.
		Assert.Equal(new[] { root }, results[facets[0].Id].GetProperty("parentIdsChain").EnumerateArray().Select(e => e.GetGuid()));
		Assert.Equal(0, results[facets[^1].Id].GetProperty("parentIdsChain").GetArrayLength());
	}
}
