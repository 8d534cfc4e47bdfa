/*
 * Integration tests that send facet-selection commands and queries to the app by message name and
 * check the answers, the bus events and the warehouse tables built for each selection. Each test
 * seeds its own facets through Insert and builds request bodies with Selection, ByFeatures, Group
 * and IdDtos. A Token makes each test's names, words and features unique, so filters only match
 * that test's rows in the shared databases. The usual order is: create or change a selection, wait
 * in WhenReady until GetById reports Ready, then read pages or the facet_selection_{id}_{table}
 * tables through Column.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Platform.Products.FacetClassifier.Storage;

namespace Platform.Products.FacetClassifier.Tests;

/// <summary>
/// Tests in this collection share one App fixture, so xUnit never runs them in parallel with each
/// other.
/// </summary>
[Collection(nameof(App))]
public sealed class FacetSelectionsTests(App app)
{
	/// <summary>
	/// Seed data for one facet row; Insert writes every member as a column.
	/// </summary>
	record Facet(Guid Id, string Name)
	{
		public string[] Words { get; init; } = [];
		public string[] Cuts { get; init; } = [];
		public string[] Features { get; init; } = [];
		public Guid? ClassId, AutomaticClassId, BrandId;
		public decimal? DecisionValue;
		public double MarkupPercent;
		/// <summary>
		/// Defaults used by most facets; the language and locality filter cases override them only
		/// on Beta.
		/// </summary>
		public string Language = "en", Locality = "ru";
		public Guid[] TagIds = [];
	}

	/// <summary>
	/// Full message names that app.Post addresses.
	/// </summary>
	const string Create = "FacetSelections.Changes.Create.Command", Update = "FacetSelections.Changes.Update.Command", GetById = "FacetSelections.Get.GetById.Query",
		Bind = "Classes.FacetSelectionBinding.Bind.Command", Unbind = "Classes.FacetSelectionBinding.Unbind.Command";

	/// <summary>
	/// Opens a new DI scope for each read, so each call gets its own DbContext. The read is awaited
	/// inside the using, because the scope and context are disposed once the method returns.
	/// </summary>
	async Task<T> Db<T>(Func<FacetClassifierDbContext, Task<T>> read)
	{
		using var scope = app.Services.CreateScope();
		return await read(scope.ServiceProvider.GetRequiredService<FacetClassifierDbContext>());
	}

	/// <summary>
	/// AsNoTracking and a fresh context mean each call reads the current row. SingleAsync throws
	/// unless exactly one class has the id.
	/// </summary>
	Task<Storage.Classes.Class> ClassRow(Guid id) => Db(db => db.Classes.AsNoTracking().SingleAsync(c => c.Id == id));

	/// <summary>
	/// Writes one row per facet. The column list and the argument list must stay in the same order:
	/// MarkupPercent goes to cuts_markup_percent, BrandId to legacy_brand_id and TagIds to
	/// legacy_tag_ids.
	/// </summary>
	async Task Insert(params Facet[] facets)
	{
		foreach (var f in facets)
			await app.InsertFacet(
				"id, name, locality_id, language_id, words, cuts, features, cuts_markup_percent, class_id, " +
				"automatic_class_id, automatic_class_decision_value, legacy_brand_id, legacy_tag_ids",
				f.Id, f.Name, f.Locality, f.Language, f.Words, f.Cuts, f.Features, f.MarkupPercent, f.ClassId,
				f.AutomaticClassId, f.DecisionValue, f.BrandId, f.TagIds);
	}

	/// <summary>
	/// "t" plus the first 12 hex digits of a new GUID, a 13-character text such as "t" followed by
	/// 12 of [0-9a-f].
	/// </summary>
	static string Token() => "t" + Guid.NewGuid().ToString("N")[..12];

	/// <summary>
	/// Wraps each id in an object with one id property, so IdDtos("a", "b") becomes [{id:"a"},
	/// {id:"b"}].
	/// </summary>
	static object[] IdDtos<T>(params T[] ids) => ids.Select(id => (object)new { id }).ToArray();

	/// <summary>
	/// One feature group that is not excluded.
	/// </summary>
	static object Group(params string[] ids) => new { isExcluded = false, query = IdDtos(ids) };

	/// <summary>
	/// Filters with a single features group. ValidationMessages accepts this shape as enough
	/// filters.
	/// </summary>
	static object ByFeatures(params string[] features) => new { featuresQuery = new[] { Group(features) } };

	/// <summary>
	/// Active features are sent as id objects and discarded ones are always empty; parentId stays
	/// null unless given.
	/// </summary>
	static object Selection(object filters, string[] active = null, Guid? parentId = null) =>
		new { parentId, features = new { active = IdDtos(active ?? []), discarded = Array.Empty<object>() }, filters };

	/// <summary>
	/// Puts the message name, status and body in the failure text so a rejected call shows why.
	/// </summary>
	async Task<JsonElement> Ok(string name, object body)
	{
		var (status, answer) = await app.Post(name, body);
		Assert.True(status == 200, $"{name}: {status} {answer}");
		return answer;
	}

	/// <summary>
	/// Leaves the status unchecked and returns it alongside the errors. Expects the body to be a
	/// JSON array of strings and joins them with commas, e.g. "missing,notFound".
	/// </summary>
	async Task<(int, string)> Error(string name, object body)
	{
		var (status, errors) = await app.Post(name, body);
		return (status, string.Join(",", errors.EnumerateArray().Select(e => e.GetString())));
	}

	async Task<string> Status(Guid id) => (await Ok(GetById, new { id })).GetProperty("status").GetString();

	/// <summary>
	/// Polls the status until it reads Ready and asserts that it did. Then fetches GetById once
	/// more to return the full body.
	/// </summary>
	async Task<JsonElement> WhenReady(Guid id)
	{
		Assert.Equal("Ready", await App.Eventually(() => Status(id), status => status == "Ready"));
		return await Ok(GetById, new { id });
	}

	/// <summary>
	/// Create answers with the new id as a JSON string. The method waits for Ready because the
	/// warehouse tables are only read after recalculation.
	/// </summary>
	async Task<Guid> CreateReady(object selection)
	{
		var id = (await Ok(Create, new { selection })).GetGuid();
		await WhenReady(id);
		return id;
	}

	/// <summary>
	/// The table is named from the id without hyphens plus a suffix. "order by 1" sorts by the
	/// selected column, so expected arrays are given in sorted order. A null cell stays null.
	/// </summary>
	async Task<string[]> Column(Guid id, string table, string column) =>
		(await app.Warehouse($"select {column} from {app.Dataset}.facet_selection_{id:N}_{table} order by 1")).Select(row => row[column]?.ToString()).ToArray();

	/// <summary>"total: the items' property values".</summary>
	static string Show(JsonElement page, string property = "name") =>
		$"{page.GetProperty("totalCount")}: {string.Join(" ", page.GetProperty("items").EnumerateArray().Select(i => i.GetProperty(property).ToString()))}";

	[Fact]
	public async Task CreateIsRecalculatedFromTheBusAndGetByIdNamesItsFilters()
	{
		// The GUID-based ids and the token keep this test's brand, tag and facets apart from other
		// tests' rows.
		var t = Token();
		var (brandId, tagId, f1, f2, f3) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
		await app.Warehouse($"insert into platforms_view.brand_view values ('{brandId:N}', 'Brand{t}')");
		await app.Warehouse($"insert into core_eu_view.tag_view values ('{tagId:N}', 'Tag{t}')");
		var classId = await app.NewClass("Shoes", brandId: brandId);
		await Insert(
			new Facet(f1, $"Red{t}") { Words = [$"red{t}", $"shoe{t}"], Features = [$"red{t}", $"big{t}"], ClassId = classId, BrandId = brandId, TagIds = [tagId] },
			new Facet(f2, $"Blue{t}") { Words = [$"shoe{t}"], Features = [$"blue{t}"], ClassId = classId, BrandId = brandId },
			new Facet(f3, $"Hat{t}") { Features = [$"red{t}"] });
		// Starts watching before Create so the event published for the new selection is not
		// missed.
		await using var bus = await Bus.Watch(app, "facetSelectionChangedEvent:publisher");

		// Hat has no brand or class, so the brand and class filters leave only f1 and f2 in the
		// result table.
		var id = (await Ok(Create, new
		{
			selection = Selection(new
			{
				featuresQuery = new[] { Group($"red{t}", $"blue{t}") }, brands = IdDtos(brandId), classes = IdDtos(classId), facets = IdDtos(f1, f2, f3),
			}, active: [$"red{t}"])
		})).GetGuid();

		// The first event for a new selection has a null previous definition.
		Assert.Equal(JsonValueKind.Null, (await bus.Take(e => e.GetProperty("id").GetGuid() == id))[0].GetProperty("previous").ValueKind);
		var filters = (await WhenReady(id)).GetProperty("filters");
		Assert.Equal($"Brand{t}", filters.GetProperty("brands")[0].GetProperty("name").GetString());
		Assert.StartsWith("Shoes ", filters.GetProperty("classes")[0].GetProperty("name").GetString());
		// The facets filter is named for all three ids, including Hat, even though Hat is not
		// selected.
		Assert.Equal([$"Red{t}", $"Blue{t}", $"Hat{t}"], filters.GetProperty("facets").EnumerateArray().Select(f => f.GetProperty("name").GetString()));
		// Column sorts ids as text, so the expected ids are sorted the same way.
		Assert.Equal(new[] { $"{f1:N}", $"{f2:N}" }.Order(), await Column(id, "facets", "id"));
		// big, carried by f1 but absent from the features query, is the only excluded feature.
		Assert.Equal([$"big{t}"], await Column(id, "excluded_features", "feature"));
		// shoe appears on both facets but is listed once.
		Assert.Equal([$"red{t}", $"shoe{t}"], await Column(id, "words", "word"));
		Assert.Equal([$"blue{t}", $"red{t}"], await Column(id, "features", "feature"));
		// Of the two words, one is also a feature and one is not. The pair is sorted, so it does
		// not tell which is which.
		Assert.Equal(["False", "True"], await Column(id, "words_exact_features", "is_exact_feature"));
		Assert.Equal([$"Brand{t}"], await Column(id, "legacy_brands", "name"));
		// The null name is the row for f2, which carries no tag.
		Assert.Equal([$"Tag{t}", null], await Column(id, "legacy_tags", "name"));
	}

	[Fact]
	public async Task UpdateSendsThePreviousDefinitionAndIsRecalculated()
	{
		var t = Token();
		var (f1, f2) = (Guid.NewGuid(), Guid.NewGuid());
		await Insert(new Facet(f1, $"One{t}") { Features = [$"red{t}"] }, new Facet(f2, $"Two{t}") { Features = [$"blue{t}"] });
		var id = await CreateReady(Selection(ByFeatures($"red{t}", $"blue{t}")));
		// Watching starts after CreateReady, so the first event taken for this id is the update's.
		await using var bus = await Bus.Watch(app, "facetSelectionChangedEvent:publisher");

		await Ok(Update, new { id, selection = Selection(ByFeatures($"blue{t}")) });

		// The event's previous definition holds the old filters; its query items are plain
		// strings, not id objects.
		var previous = (await bus.Take(e => e.GetProperty("id").GetGuid() == id))[0].GetProperty("previous").GetProperty("filters").GetProperty("featuresQuery")[0].GetProperty("query");
		Assert.Equal([$"red{t}", $"blue{t}"], previous.EnumerateArray().Select(e => e.GetString()));
		await WhenReady(id);
		// After the update only blue is queried, so only f2 remains.
		Assert.Equal([$"{f2:N}"], await Column(id, "facets", "id"));
	}

	[Fact]
	public async Task DeleteStaleDeletesOnlyUnboundSelectionsNotUpdatedForTooLong()
	{
		var t = Token();
		await Insert(new Facet(Guid.NewGuid(), $"One{t}") { Features = [t] });
		var selection = Selection(ByFeatures(t));
		// Three selections with the same filters differ only in what the SQL below changes.
		var (stale, fresh, bound) = (await CreateReady(selection), await CreateReady(selection), await CreateReady(selection));
		// One day past the configured limit; if staleAfter were 30 days, updated_at moves back 31
		// days.
		var days = (app.Config.GetValue<TimeSpan>("facetSelections:staleAfter") + TimeSpan.FromDays(1)).TotalDays;
		// Both stale and bound are backdated, so only the bound class id separates them.
		await app.Sql($"update facet_selection set updated_at = now() - interval '{days} days' where id in ('{stale}', '{bound}')");
		await app.Sql($"update facet_selection set bound_class_id = '{Guid.NewGuid()}', status = 3 where id = '{bound}'");

		// This event starts the deletion. Eventually polls until the stale row is gone.
		await Bus.Publish(app, "shouldDeleteStaleFacetSelectionsEvent:consumer", new { });

		var left = await App.Eventually(
			() => Db(db => db.FacetSelections.Where(s => s.Id == stale || s.Id == fresh || s.Id == bound).Select(s => s.Id).ToListAsync()),
			ids => !ids.Contains(stale));
		Assert.Equal(new[] { fresh, bound }.Order(), left.Order());
		var tables = (await app.Warehouse($"select table_name from information_schema.tables where table_schema = '{app.Dataset}'"))
			.Select(r => (string)r["table_name"]).ToArray();
		Assert.DoesNotContain(tables, n => n.Contains($"{stale:N}"));
		// Seven tables per selection: facets, features, excluded_features, words,
		// words_exact_features, legacy_brands and legacy_tags.
		Assert.Equal(7, tables.Count(n => n.Contains($"{fresh:N}")));
	}

	[Fact]
	public async Task WordsPageAndSuggestions()
	{
		var t = Token();
		var (a, b, c) = ($"{t}a", $"{t}b", $"{t}c");
		// Word a is on three facets, b on two and c on one; only a is also a feature.
		await Insert(
			new Facet(Guid.NewGuid(), $"One {t}") { Words = [a, b, c], Features = [a] },
			new Facet(Guid.NewGuid(), $"Two {t}") { Words = [a, b], Features = [a] },
			new Facet(Guid.NewGuid(), $"Three {t}") { Words = [a], Features = [a] });
		var id = await CreateReady(Selection(ByFeatures(a)));
		const string words = "Words.GetPage.Query";

		var page = await Ok(words, new { facetSelectionId = id, sortBy = "IndexedFacets", sortDirection = "Desc" });
		Assert.Equal($"3: {a} {b} {c}", Show(page));
		Assert.Equal("3: 3 2 1", Show(page, "facetsCount"));
		// JsonElement.ToString gives "True" or "False" for booleans, as Show prints them.
		Assert.Equal("3: True False False", Show(page, "isExactFeature"));
		Assert.Equal($"3: {c} {b} {a}", Show(await Ok(words, new { facetSelectionId = id, sortBy = "IndexedFacets", sortDirection = "Asc" })));
		Assert.Equal($"3: {a} {b} {c}", Show(await Ok(words, new { facetSelectionId = id, sortBy = "IsExactFeature", sortDirection = "Desc" })));
		// false sorts before true, and b keeps its place ahead of c.
		Assert.Equal($"3: {b} {c} {a}", Show(await Ok(words, new { facetSelectionId = id, sortBy = "IsExactFeature", sortDirection = "Asc" })));
		// page is zero-based and pageCount is the page size, so page 1 of size 1 holds the second
		// of the three words, b. totalCount still reports all three.
		Assert.Equal($"3: {b}", Show(await Ok(words, new { facetSelectionId = id, sortDirection = "Desc", page = 1, pageCount = 1 })));
		Assert.Equal($"1: {c}", Show(await Ok(words, new { facetSelectionId = id, nameContains = c })));

		const string suggestions = "Words.GetSuggestions.Query";
		// Matching ignores case: the upper-case token still finds all three words. The total reads
		// 100 in all three calls, even when no item is returned.
		Assert.Equal($"100: {a} {b} {c}", Show(await Ok(suggestions, new { languageId = "en", name = t.ToUpperInvariant() })));
		// Page 1 of size 2 starts at the third match, and only c is left.
		Assert.Equal($"100: {c}", Show(await Ok(suggestions, new { languageId = "en", name = t, page = 1, pageCount = 2 })));
		// Every seeded facet is in "en", so "de" finds nothing.
		Assert.Equal("100: ", Show(await Ok(suggestions, new { languageId = "de", name = t })));
	}

	[Fact]
	public async Task FeaturesSlowPage()
	{
		var t = Token();
		var (p, q, r) = ($"{t}p", $"{t}q", $"{t}r");
		// q is on three facets, p on two and r on one. p and q are also words; r is not.
		await Insert(
			new Facet(Guid.NewGuid(), $"One {t}") { Features = [p, q], Words = [p] },
			new Facet(Guid.NewGuid(), $"Two {t}") { Features = [p, q, r] },
			new Facet(Guid.NewGuid(), $"Three {t}") { Features = [q], Words = [q] });
		// r is active but not in the query.
		var id = await CreateReady(Selection(ByFeatures(p, q), active: [r]));
		const string features = "Features.Slow.GetPage.Query";
		// The warehouse keeps rows in no order: an update moves q's row to the end.
		await app.Warehouse($"update {app.Dataset}.facet_selection_{id:N}_features set facets_count = facets_count where feature = '{q}'");

		var page = await Ok(features, new { facetSelectionId = id, sortBy = "CommonFacetCount", sortDirection = "Desc" });
		// Sorted by facet count descending: q (3), p (2), r (1).
		Assert.Equal($"3: {q} {p} {r}", Show(page));
		Assert.Equal("3: 3 2 1", Show(page, "facetsCount"));
		Assert.Equal("3: True True False", Show(page, "isExactWord"));
		Assert.Equal($"3: {r} {p} {q}", Show(await Ok(features, new { facetSelectionId = id, sortBy = "CommonFacetCount", sortDirection = "Asc" })));
		page = await Ok(features, new { facetSelectionId = id, sortBy = "IsExactWord", sortDirection = "Desc" });
		Assert.Equal($"3: {p} {q} {r}", Show(page));
		Assert.Equal("3: 1 1 0", Show(page, "facetsCount"));
		// With equal keys, p comes before q because the update above moved q's row last.
		Assert.Equal($"3: {r} {p} {q}", Show(await Ok(features, new { facetSelectionId = id, sortBy = "IsExactWord", sortDirection = "Asc" })));
		// Page 1 of size 2 holds only the third of three rows.
		Assert.Equal($"3: {r}", Show(await Ok(features, new { facetSelectionId = id, sortDirection = "Desc", page = 1, pageCount = 2 })));
		Assert.Equal($"1: {q}", Show(await Ok(features, new { facetSelectionId = id, nameContains = q })));
	}

	[Fact]
	public async Task LegacyBrandsAndTagsPages()
	{
		var t = Token();
		var (acme, bolt, sale, fresh) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
		await app.Warehouse($"insert into platforms_view.brand_view values ('{acme:N}', 'Acme{t}'), ('{bolt:N}', 'Bolt{t}')");
		await app.Warehouse($"insert into core_eu_view.tag_view values ('{sale:N}', 'Sale{t}'), ('{fresh:N}', 'New{t}')");
		// Acme is on One and Two, Bolt on Three. Sale is on One and Two, New only on Two, and
		// Three has no tag.
		await Insert(
			new Facet(Guid.NewGuid(), $"One {t}") { Features = [t], BrandId = acme, TagIds = [sale] },
			new Facet(Guid.NewGuid(), $"Two {t}") { Features = [t], BrandId = acme, TagIds = [sale, fresh] },
			new Facet(Guid.NewGuid(), $"Three {t}") { Features = [t], BrandId = bolt });
		var id = await CreateReady(Selection(ByFeatures(t)));
		const string brands = "LegacyBrands.GetPage.Query", tags = "LegacyTags.GetPage.Query";

		var page = await Ok(brands, new { facetSelectionId = id, sortBy = "Name", sortDirection = "Desc" });
		Assert.Equal($"2: Bolt{t} Acme{t}", Show(page));
		Assert.Equal("2: 1 2", Show(page, "facetsCount"));
		// Ascending by name, page 1 of size 1 is the second brand, Bolt.
		Assert.Equal($"2: Bolt{t}", Show(await Ok(brands, new { facetSelectionId = id, sortBy = "Name", sortDirection = "Asc", page = 1, pageCount = 1 })));
		Assert.Equal($"1: Acme{t}", Show(await Ok(brands, new { facetSelectionId = id, nameContains = $"Acme{t}" })));

		page = await Ok(tags, new { facetSelectionId = id, nameContains = t, sortBy = "Name", sortDirection = "Asc" });
		Assert.Equal($"2: New{t} Sale{t}", Show(page));
		// Show prints the tag ids as JSON strings in hyphenated form, the same form Guid
		// interpolation gives.
		Assert.Equal($"2: {fresh} {sale}", Show(page, "id"));
		Assert.Equal("2: 1 2", Show(page, "facetsCount"));
		Assert.Equal($"2: New{t}", Show(await Ok(tags, new { facetSelectionId = id, nameContains = t, sortBy = "Name", sortDirection = "Desc", page = 1, pageCount = 1 })));
		// Without a name filter the facets with no tag make a row of their own.
		var all = Show(await Ok(tags, new { facetSelectionId = id }), "id");
		// The extra row for Three carries the empty GUID as its id, which makes the total 3.
		Assert.True(all.StartsWith("3: ") && all.Contains($"{Guid.Empty}"), all);
	}

	[Fact]
	public async Task ClassesOfASelectionFlatAndWithHierarchy()
	{
		var t = Token();
		// root is the parent of mid, and mid the parent of leaf.
		var root = await app.NewClass("Root");
		var mid = await app.NewClass("Mid", root);
		var leaf = await app.NewClass("Leaf", mid);
		// Expert/automatic counts: leaf 2/1 (One and Two expert, Three automatic), root 1/0, mid
		// 0/1.
		await Insert(
			new Facet(Guid.NewGuid(), $"One{t}") { Features = [t], ClassId = leaf, AutomaticClassId = mid },
			new Facet(Guid.NewGuid(), $"Two{t}") { Features = [t], ClassId = leaf },
			new Facet(Guid.NewGuid(), $"Three{t}") { Features = [t], ClassId = root, AutomaticClassId = leaf });
		var id = await CreateReady(Selection(ByFeatures(t)));
		// Prints each item's expert and automatic counts as "expert/automatic".
		static string Counts(JsonElement page) => string.Join(" ", page.GetProperty("items").EnumerateArray()
			.Select(i => i.GetProperty("facetsCountFromCurrentSelection")).Select(c => $"{c.GetProperty("expert")}/{c.GetProperty("automatic")}"));

		// Default sort: by the expert count, ascending.
		var flat = await Ok("Classes.Get.GetByFacetSelections.Query", new { facetSelectionId = id });
		// Ascending by expert count: mid 0, root 1, leaf 2.
		Assert.Equal($"3: {mid} {root} {leaf}", Show(flat, "id"));
		Assert.Equal("3: Automatic Expert ExpertAndAutomatic", Show(flat, "type"));
		Assert.Equal("0/1 1/0 2/1", Counts(flat));
		Assert.Equal($"3: {leaf} {root} {mid}", Show(await Ok("Classes.Get.GetByFacetSelections.Query", new { facetSelectionId = id, sortDirection = "Desc" }), "id"));
		// pageCount alone limits the page to the first item in descending order.
		Assert.Equal($"3: {leaf}", Show(await Ok("Classes.Get.GetByFacetSelections.Query", new { facetSelectionId = id, sortDirection = "Desc", pageCount = 1 }), "id"));

		// Default sort: by created date, ascending; a class three levels deep goes under its parent.
		var tree = await Ok("Classes.Get.GetByFacetSelectionsWithHierarchy.Query", new { facetSelectionId = id });
		// Only root and mid are top-level items, although the total counts all three classes.
		Assert.Equal($"3: {root} {mid}", Show(tree, "id"));
		Assert.Equal("1/0 0/1", Counts(tree));
		var children = tree.GetProperty("items")[1].GetProperty("children");
		Assert.Equal($"1: {leaf}", Show(children, "id"));
		Assert.Equal("2/1", Counts(children));
		tree = await Ok("Classes.Get.GetByFacetSelectionsWithHierarchy.Query", new { facetSelectionId = id, sortBy = "FacetsAutomaticCountFromCurrentSelection", sortDirection = "Desc" });
		// Descending by automatic count: mid 1, root 0.
		Assert.Equal($"3: {mid} {root}", Show(tree, "id"));
		tree = await Ok("Classes.Get.GetByFacetSelectionsWithHierarchy.Query", new { facetSelectionId = id, sortBy = "FacetsAutomaticCountFromCurrentSelection", sortDirection = "Desc", page = 1, pageCount = 1 });
		// Page 1 of size 1 is the second top-level item; the total stays 3.
		Assert.Equal($"3: {root}", Show(tree, "id"));
	}

	[Fact]
	public async Task BindAndUnbindASelection()
	{
		var t = Token();
		var (other, theClass) = (await app.NewClass("Other"), await app.NewClass("Bound"));
		var (g1, g2, g3) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
		// g1 has no class, g2 is already in the target class and g3 is in another class.
		await Insert(
			new Facet(g1, $"One{t}") { Features = [$"red{t}", $"blue{t}"] },
			new Facet(g2, $"Two{t}") { Features = [$"red{t}"], ClassId = theClass },
			new Facet(g3, $"Three{t}") { Features = [$"green{t}"], ClassId = other });
		// purple is active but no facet carries it.
		var id = await CreateReady(Selection(new { facets = IdDtos(g1, g2, g3) }, active: [$"red{t}", $"purple{t}"]));
		await app.Sql($"update class set facets_count = 5 where id = '{theClass}'");
		var command = new { classId = theClass, facetSelectionId = id };

		// g2 already belongs to the class, so only g1 and g3 change; the count goes from 5 to 7.
		Assert.Equal(2, (await Ok(Bind, command)).GetProperty("affectedCount").GetInt32());
		Assert.Equal(7u, (await ClassRow(theClass)).FacetsCount);
		Assert.Equal("BoundToClass", await Status(id));
		// The warehouse facets rows now all point at the bound class.
		Assert.All(await app.Warehouse($"select class_id from {app.Dataset}.facets where id in ('{g1:N}', '{g2:N}', '{g3:N}')"),
			row => Assert.Equal($"{theClass:N}", row["class_id"]));
		// From the bus: the class's features are the active ones its facets carry; the selection's table gets the class.
		Assert.Equal([$"red{t}"], (await App.Eventually(() => ClassRow(theClass), c => c.Features?.Length > 0)).Features);
		// Polls until every row of the selection's facets table carries a class id.
		Assert.All(await App.Eventually(() => Column(id, "facets", "class_id"), c => c.All(v => v != null)), v => Assert.Equal($"{theClass:N}", v));

		// Unbinding affects all three facets, taking the count from 7 to 4.
		Assert.Equal(3, (await Ok(Unbind, command)).GetProperty("affectedCount").GetInt32());
		Assert.Equal(4u, (await ClassRow(theClass)).FacetsCount);
		await WhenReady(id);
		// After unbinding, the class keeps no features.
		Assert.Empty((await ClassRow(theClass)).Features);
		Assert.All(await Column(id, "facets", "class_id"), Assert.Null);
	}

	[Fact]
	public async Task StatusLifecycle()
	{
		var t = Token();
		var theClass = await app.NewClass("Lifecycle");
		await Insert(new Facet(Guid.NewGuid(), $"One{t}") { Features = [t] }, new Facet(Guid.NewGuid(), $"Two{t}") { Features = [t] });
		var selection = Selection(ByFeatures(t));
		var id = await CreateReady(selection);
		var (update, bind) = (new { id, selection }, new { classId = theClass, facetSelectionId = id });

		// InProcess: neither updated nor bound until a recalculation from the bus makes it Ready.
		await app.Sql($"update facet_selection set status = 2 where id = '{id}'");
		Assert.Equal("InProcess", await Status(id));
		Assert.Equal((400, "notReady"), await Error(Update, update));
		Assert.Equal((400, "notFound"), await Error(Bind, bind));
		// Publishing the changed event to the consumer, with no previous definition, runs the
		// recalculation that brings the selection back to Ready.
		await Bus.Publish(app, "facetSelectionChangedEvent:consumer", new { id, previous = (object)null });
		await WhenReady(id);

		// BoundToClass: neither updated nor bound again; unbinding (the count kept at 0 or more) makes it Ready again.
		await Ok(Bind, bind);
		Assert.Equal((400, "notReady"), await Error(Update, update));
		Assert.Equal((400, "notFound"), await Error(Bind, bind));
		// With a count of 1 and two affected facets, 1 - 2 would be -1; the next assertion expects
		// 0.
		await app.Sql($"update class set facets_count = 1 where id = '{theClass}'");
		Assert.Equal(2, (await Ok(Unbind, bind)).GetProperty("affectedCount").GetInt32());
		Assert.Equal(0u, (await ClassRow(theClass)).FacetsCount);
		await WhenReady(id);
		await Ok(Update, update);
		await WhenReady(id);

		// Two updates at once: the one that gets the lock second finds the selection no longer Ready.
		Task<(int Status, JsonElement Body)>[] both;
		// Holding the lock makes both updates wait for it. The delay gives both time to reach the
		// lock before it is released.
		using (await app.Services.GetRequiredService<FacetSelections.Changes.Locker>().TryLock(id))
		{
			both = [app.Post(Update, update), app.Post(Update, update)];
			await Task.Delay(1000);
		}
		// Sorted, so it does not matter which of the two wins.
		Assert.Equal([200, 400], (await Task.WhenAll(both)).Select(r => r.Status).Order());
	}

	[Fact]
	public async Task ValidationMessages()
	{
		var t = Token();
		var enough = ByFeatures(t);
		Task<(int, string)> Creating(object filters, Guid? parentId = null) => Error(Create, new { selection = Selection(filters, parentId: parentId) });
		// Null filters give the missing code.
		Assert.Equal((400, "missing"), await Creating(null));
		// A name filter alone is not enough.
		Assert.Equal((400, "notEnoughFilters"), await Creating(new { facetNamesContains = t }));
		// An empty group and an empty facets list do not count as filters.
		Assert.Equal((400, "notEnoughFilters"), await Creating(new { featuresQuery = new[] { Group() }, facets = Array.Empty<object>() }));
		Assert.Equal((400, "notEnoughFilters"), await Creating(new { featuresQuery = Array.Empty<object>() }));
		// An unknown parent selection is rejected.
		Assert.Equal((400, "notFound"), await Creating(enough, Guid.NewGuid()));
		// A 21-character locality is rejected as too long.
		Assert.Equal((400, "tooLong"), await Creating(new { featuresQuery = new[] { Group(t) }, localityId = new string('x', 21) }));
		// The filters are checked before the id is looked up, so an unknown id still gets the
		// filter error rather than 404.
		Assert.Equal((400, "notEnoughFilters"), await Error(Update, new { id = Guid.NewGuid(), selection = Selection(new { classes = Array.Empty<object>() }) }));
		Assert.Equal(404, (await app.Post(Update, new { id = Guid.NewGuid(), selection = Selection(enough) })).Status);
		Assert.Equal(404, (await app.Post(GetById, new { id = Guid.NewGuid() })).Status);
		// Both unknown ids are reported, one code each.
		Assert.Equal((400, "notFound,notFound"), await Error(Bind, new { classId = Guid.NewGuid(), facetSelectionId = Guid.NewGuid() }));
		// The empty GUID as the selection id counts as missing; the class exists here.
		Assert.Equal((400, "missing,notFound"), await Error(Unbind, new { classId = await app.NewClass("Unbind"), facetSelectionId = Guid.Empty }));

		// A class that does not exist selects no facet.
		var none = await CreateReady(Selection(new { classes = IdDtos(Guid.NewGuid()) }));
		Assert.Empty(await Column(none, "facets", "id"));
	}

	/// <summary>Recreates a selection's facets table from the filters; the first words of its facets' names.</summary>
	async Task<string> Recreate(Guid id, object filters, Guid? source = null, string[] active = null)
	{
		// Here active is sent as plain strings, or null when not given, unlike Selection's id
		// objects. A source id limits the facets to those in that selection's table.
		await Ok("FacetSelections.Changes.RecreateFacetsInBq.Command",
			new { facetSelectionId = id, filters, features = new { active, discarded = Array.Empty<string>() }, sourceFacetSelectionId = source });
		// Column sorts by name, so the first words come back in alphabetical order.
		return string.Join(" ", (await Column(id, "facets", "name")).Select(name => name.Split(' ')[0]));
	}

	[Fact]
	public async Task TheWhereClauseOfEachKindOfFilter()
	{
		var t = Token();
		var brand = Guid.NewGuid();
		await app.Warehouse($"insert into platforms_view.brand_view values ('{brand:N}', 'Brand{t}')");
		var (root, branded) = (await app.NewClass("Root"), await app.NewClass("Branded", brandId: brand));
		var mid = await app.NewClass("Mid", root);
		var leaf = await app.NewClass("Leaf", mid);
		var (c1, c2, red, big) = ($"c1{t}", $"c2{t}", $"red{t}", $"big{t}");
		// Links cut c1 to red and c2 to big, which the active-feature cases at the end depend on.
		await app.Sql($"insert into feature (language_id, id) values ('en', '{red}'), ('en', '{big}')");
		await app.Sql($"insert into cut (language_id, id) values ('en', '{c1}'), ('en', '{c2}')");
		await app.Sql($"insert into cut_feature (language_id, cut_id, feature_id, is_inherited) values ('en', '{c1}', '{red}', false), ('en', '{c2}', '{big}', false)");
		Facet[] facets =
		[
			new(Guid.NewGuid(), $"Alpha {t}") { Words = [t], Cuts = [c1, c2], Features = [red, big], ClassId = leaf, AutomaticClassId = mid, MarkupPercent = 50, DecisionValue = 0.5m },
			new(Guid.NewGuid(), $"Beta {t}") { Cuts = [c1], Features = [red, $"x{t}"], ClassId = root, MarkupPercent = 80, DecisionValue = 0.9m, Language = "de", Locality = "kz" },
			new(Guid.NewGuid(), $"Gamma {t}") { Cuts = [c1], Features = [$"blue{t}"], AutomaticClassId = leaf },
			new(Guid.NewGuid(), $"Delta {t}") { Features = [$"green{t}"], ClassId = branded },
		];
		await Insert(facets);
		var ids = facets.Select(f => f.Id).ToArray();
		// Every other case narrows the selection of these four facets.
		var all = Guid.NewGuid();
		// This selection holds all four facets and serves as the source of every case below.
		Assert.Equal("Alpha Beta Delta Gamma", await Recreate(all, new { facetIds = ids }, active: []));
		// Each case recreates a new selection from the four-facet source.
		async Task Is(string expected, object filters, params string[] active) => Assert.Equal(expected, await Recreate(Guid.NewGuid(), filters, all, active));
		// Unlike Group, the items are plain strings and a group can be excluded.
		static object Groups(params (bool IsExcluded, string[] Query)[] groups) => groups.Select(g => new { isExcluded = g.IsExcluded, query = g.Query });

		// Delta carries only green, so it is the one left out.
		await Is("Alpha Beta Gamma", new { featuresQuery = Groups((false, [red, $"blue{t}"])) });
		// Excluding x drops Beta.
		await Is("Alpha Gamma", new { featuresQuery = Groups((false, [red, $"blue{t}"]), (true, [$"x{t}"])) });
		// Only Alpha has cut c2.
		await Is("Alpha", new { cutsQuery = Groups((false, [c2])) });
		// Alpha is the only facet with word t, so excluding it keeps the other three.
		await Is("Beta Delta Gamma", new { wordsQuery = Groups((true, [t])) });

		// The expert and automatic statuses take the classes two levels down; verified and no status take them as given.
		await Is("Alpha Beta", new { facetsClassificationStatus = "ExpertlyClassified", classIds = new[] { root } });
		await Is("Alpha Beta Delta", new { facetsClassificationStatus = "ExpertlyClassified" });
		// Alpha's automatic class is mid; Gamma's is leaf, a child of mid.
		await Is("Alpha Gamma", new { facetsClassificationStatus = "AutoclassifiedWithoutExpertValidation", classIds = new[] { mid } });
		await Is("Beta", new { facetsClassificationStatus = "ExpertlyVerifiedAutoClass", classIds = new[] { root } });
		await Is("Gamma", new { facetsClassificationStatus = "ExpertlyVerifiedAutoClass" });
		// Alpha matches leaf by its expert class, Gamma by its automatic class.
		await Is("Alpha Gamma", new { classIds = new[] { leaf } });
		// Filters combine: Alpha's classes do not include root itself, so nothing is left.
		await Is("", new { classIds = new[] { root }, facetIds = new[] { ids[0] } });

		// Alpha, at exactly 50, is kept along with Beta at 80.
		await Is("Alpha Beta", new { facetsMarkedUpByCutsPercentMoreThan = 50 });
		// Delta has no legacy brand; its class Branded carries the brand.
		await Is("Delta", new { brandIds = new[] { brand } });
		await Is("", new { brandIds = new[] { Guid.NewGuid() } });
		// Name matching ignores case.
		await Is("Alpha", new { facetNamesContains = $"ALPHA {t.ToUpperInvariant()}" });
		// A name filter with a quote and a backslash still gives a successful, empty answer.
		await Is("", new { facetNamesContains = @"O'Brien\" });
		// Beta's 0.9 passes the minimum; Alpha's 0.5 does not, and facets with no value are left
		// out.
		await Is("Beta", new { classAutoclassificationProbabilitiesRange = new { min = 0.6 } });
		// 0.5 is within the range, so the minimum is inclusive.
		await Is("Alpha", new { classAutoclassificationProbabilitiesRange = new { min = 0.5, max = 0.6 } });
		await Is("Beta", new { languageId = "de" });
		// Beta, in locality kz, is the only one left out.
		await Is("Alpha Delta Gamma", new { localityId = "ru" });

		// Active features keep the facets each of whose cuts has one.
		await Is("Beta Gamma", new { includeActiveFeatures = true, facetIds = ids }, red);
		await Is("Alpha Beta Gamma", new { includeActiveFeatures = true, facetIds = ids }, red, big);
		// With the flag off, the active features narrow nothing.
		await Is("Alpha Beta Delta Gamma", new { includeActiveFeatures = false, facetIds = ids }, red);
	}
}
