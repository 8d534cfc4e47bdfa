/*
 * Integration tests that drive the class endpoints through app.Post by message name, then check
 * status codes, JSON bodies, warehouse rows and audit rows. Each test builds its classes, brands
 * and names from fresh Guids, so tests sharing one App do not see each other's rows. Moves resend
 * the class's current name, read back through ClassName, so only the parent changes.
 * ClassesTestData holds helpers that work around the endpoints: a brand written by SQL, the name
 * lookup and the audit-table reader.
 */
using System.Text.Json;
using Core.Job;
using Microsoft.Extensions.DependencyInjection;
using Platform.Products.FacetClassifier.Classes.FacetsCountRecalculationJob;

namespace Platform.Products.FacetClassifier.Tests;

[Collection(nameof(App))]
public sealed class ClassesTests(App app)
{
	[Fact]
	public async Task CreatedClassIsReadByIdWithParentChildrenAndBrand()
	{
		// The brand row goes straight into the brand view by SQL; its name has a Guid suffix, so
		// only the fixed start of the name is checked below.
		var brandId = await app.CreateBrand("Brand " + Guid.NewGuid().ToString("N"));
		var name = "class " + Guid.NewGuid().ToString("N");
		var root = await app.CreateClass();
		var child = await app.CreateClass(root, brandId, name: name);

		var (status, body) = await app.Post("Contracts.Classes.Get.GetById.Query", new { id = child });
		Assert.Equal(200, status);
		Assert.Equal(name, body.GetProperty("name").GetString());
		Assert.Equal("ru", body.GetProperty("localityId").GetString());
		Assert.Equal(root, body.GetProperty("parent").GetProperty("id").GetGuid());
		Assert.Equal(brandId, body.GetProperty("brand").GetProperty("id").GetGuid());
		Assert.StartsWith("Brand ", body.GetProperty("brand").GetProperty("name").GetString());

		(status, body) = await app.Post("Contracts.Classes.Get.GetById.Query", new { id = root });
		Assert.Equal(JsonValueKind.Null, body.GetProperty("parent").ValueKind);
		// root has exactly one child, so its children page reports a total of 1; as a root it
		// carries a JSON null parent, not a missing property.
		Assert.Equal(1, body.GetProperty("children").GetProperty("totalCount").GetInt32());

		(status, _) = await app.Post("Contracts.Classes.Get.GetById.Query", new { id = Guid.NewGuid() });
		Assert.Equal(404, status);
	}

	[Fact]
	public async Task UpdateRenamesReparentsAndSetsTheBrand()
	{
		var brandId = await app.CreateBrand("Brand " + Guid.NewGuid().ToString("N"));
		var (first, second) = (await app.CreateClass(), await app.CreateClass());
		var child = await app.CreateClass(first);
		var name = "renamed " + Guid.NewGuid().ToString("N");

		// One update command carries the new name, the new parent and the brand together; all
		// three are read back below.
		var (status, _) = await app.Post("Classes.EntityChanges.Update.Command",
			new { id = child, changes = new { name, parentId = second, brandId } });
		Assert.Equal(200, status);

		var (_, body) = await app.Post("Contracts.Classes.Get.GetById.Query", new { id = child });
		Assert.Equal(name, body.GetProperty("name").GetString());
		Assert.Equal(second, body.GetProperty("parent").GetProperty("id").GetGuid());
		Assert.Equal(brandId, body.GetProperty("brand").GetProperty("id").GetGuid());
	}

	[Fact]
	public async Task ChangedParentPublishesTheSearchesEventsAndAuditRows()
	{
		var (first, second) = (await app.CreateClass(), await app.CreateClass());
		var child = await app.CreateClass(first);
		var leaf = await app.CreateClass(first);
		// The search on child has one word, two features, one gtin and no cuts, which is what the
		// audit checks below expect.
		var (status, _) = await app.Post("ClassFacetSearches.Create.Command", new
		{
			classId = child, languageId = "en",
			definition = new { isExactFeatures = false, gtinsOnlyIfFacetHasOne = false, wordsQuery = new[] { new { query = new[] { "w" } } },
				cutsQuery = Array.Empty<object>(), featuresQuery = new[] { new { query = new[] { "f1", "f2" } } }, gtins = new[] { "g1" } }
		});
		Assert.Equal(200, status);
		// Watching starts before the move so that the event the move publishes can be taken.
		await using var bus = await Bus.Watch(app, "classFacetSearchCreatedOrUpdatedEvent:publisher");

		(status, _) = await app.Post("Classes.EntityChanges.Update.Command",
			new { id = child, changes = new { name = await app.ClassName(child), parentId = second } });
		Assert.Equal(200, status);

		var events = await bus.Take(child, 1);
		// second is a root, so the moved child's chain holds only second.
		Assert.Equal(new[] { second }, events[0].GetProperty("parentIdsChain").EnumerateArray().Select(e => e.GetGuid()));
		// After the move every feature, word and gtin of the search has one Add and one Update
		// row; Audit sorts ordinally, so Add comes before Update for each value.
		Assert.Equal(new[] { "f1:Add", "f1:Update", "f2:Add", "f2:Update" }, await app.Audit("featuresTable", "feature", child));
		Assert.Equal(new[] { "w:Add", "w:Update" }, await app.Audit("wordsTable", "word", child));
		Assert.Equal(new[] { "g1:Add", "g1:Update" }, await app.Audit("gtinsTable", "gtin", child));

		// A class with no facet searches is moved with nothing to publish.
		(status, _) = await app.Post("Classes.EntityChanges.Update.Command",
			new { id = leaf, changes = new { name = await app.ClassName(leaf), parentId = second } });
		Assert.Equal(200, status);
	}

	[Fact]
	public async Task PageListsRootsChildrenAndSearchesSortedAndPaged()
	{
		var tag = Guid.NewGuid().ToString("N");
		// Only parent is in locality "kz"; its children are made without one, which the locality
		// filter below relies on.
		var parent = await app.CreateClass(localityId: "kz", name: $"{tag} parent");
		var b = await app.CreateClass(parent, name: $"{tag} b");
		var a = await app.CreateClass(parent, name: $"{tag} a");
		var c = await app.CreateClass(parent, name: $"{tag} c");

		async Task Page(object query, uint total, params Guid[] ids)
		{
			var (status, body) = await app.Post("Contracts.Classes.Get.GetPage.Query", query);
			Assert.Equal(200, status);
			Assert.Equal(total, body.GetProperty("totalCount").GetUInt32());
			Assert.Equal(ids, body.GetProperty("items").EnumerateArray().Select(e => e.GetProperty("id").GetGuid()));
		}

		// With no sortBy or direction the items come by name ascending, a, b, c, although they
		// were created b, a, c.
		await Page(new { parentId = parent }, 3, a, b, c);
		await Page(new { parentId = parent, sortDirection = "Desc" }, 3, c, b, a);
		// Creation order was b, a, c, so CreatedAt ascending gives b, a, c. CreatedAt with no
		// direction gives c, a, b, so that sort defaults to descending while the name sort
		// defaults to ascending.
		await Page(new { parentId = parent, sortBy = "CreatedAt", sortDirection = "Asc" }, 3, b, a, c);
		await Page(new { parentId = parent, sortBy = "CreatedAt" }, 3, c, a, b);
		// UpdatedAt yields the same orders as CreatedAt, since no child has been updated after it
		// was created.
		await Page(new { parentId = parent, sortBy = "UpdatedAt", sortDirection = "Asc" }, 3, b, a, c);
		await Page(new { parentId = parent, sortBy = "UpdatedAt", sortDirection = "Desc" }, 3, c, a, b);
		// Pages count from zero and pageCount is the page size: page 1 of size 2 over a, b, c
		// holds only c, while the total stays 3.
		await Page(new { parentId = parent, page = 1, pageCount = 2 }, 3, c);
		// Roots only without a parent or a name; a name searches every level.
		await Page(new { ids = new[] { parent, a } }, 1, parent);
		// The name filter ignores case and reaches every level; "{tag} a" to "{tag} c" sort before
		// "{tag} parent".
		await Page(new { nameContains = tag.ToUpperInvariant() }, 4, a, b, c, parent);
		var (_, found) = await app.Post("Contracts.Classes.Get.GetPage.Query", new { nameContains = $"{tag} a" });
		Assert.Equal(parent, found.GetProperty("items")[0].GetProperty("parent").GetProperty("id").GetGuid());
		// The children are not in "kz", so adding the locality leaves only parent.
		await Page(new { nameContains = tag, localityId = "kz" }, 1, parent);
		// The filters combine: parentId drops parent itself from the ids, leaving a and c.
		await Page(new { nameContains = tag, parentId = parent, ids = new[] { a, c, parent } }, 2, a, c);
	}

	[Fact]
	public async Task SuggestionsStartWithTheName()
	{
		var tag = Guid.NewGuid().ToString("N");
		var root = await app.CreateClass(name: $"{tag} root");
		var child = await app.CreateClass(root, name: $"{tag} child");

		// The upper-cased tag still matches both names, so matching ignores case.
		var (status, body) = await app.Post("Classes.Get.GetSuggestionsPage.Query", new { name = tag.ToUpperInvariant(), localityId = "ru" });
		Assert.Equal(200, status);
		Assert.Equal(2u, body.GetProperty("totalCount").GetUInt32());
		var suggestion = body.GetProperty("items").EnumerateArray().Single(e => e.GetProperty("id").GetGuid() == child);
		Assert.Equal(root, suggestion.GetProperty("parent").GetProperty("id").GetGuid());

		(_, body) = await app.Post("Classes.Get.GetSuggestionsPage.Query", new { name = tag, pageCount = 1 });
		Assert.Equal(2u, body.GetProperty("totalCount").GetUInt32());
		Assert.Equal(child, Assert.Single(body.GetProperty("items").EnumerateArray()).GetProperty("id").GetGuid());

		(_, body) = await app.Post("Classes.Get.GetSuggestionsPage.Query", new { name = "root", localityId = "ru" });
		Assert.DoesNotContain(body.GetProperty("items").EnumerateArray(), e => e.GetProperty("id").GetGuid() == root);
	}

	[Fact]
	public async Task NamesByIdsLeaveOutAndIdNamesMapNamesUnknownIds()
	{
		var name = "class " + Guid.NewGuid().ToString("N");
		var known = await app.CreateClass(name: name);
		var unknown = Guid.NewGuid();

		var (status, body) = await app.Post("Classes.Get.GetClassNamesByIds.Query", new { ids = new[] { known, unknown } });
		Assert.Equal(200, status);
		var item = Assert.Single(body.EnumerateArray());
		Assert.Equal((known, name), (item.GetProperty("id").GetGuid(), item.GetProperty("name").GetString()));

		(status, body) = await app.Post("Contracts.Classes.Get.GetIdNamesMap.Query", new { ids = new[] { known, unknown } });
		Assert.Equal(200, status);
		Assert.Equal(name, body.GetProperty(known.ToString()).GetProperty("name").GetString());
		Assert.Equal(unknown.ToString("N"), body.GetProperty(unknown.ToString()).GetProperty("name").GetString());
	}

	[Fact]
	public async Task ParentIdsChainsGoFromTheNearestParentUp()
	{
		var root = await app.CreateClass();
		var middle = await app.CreateClass(root);
		var leaf = await app.CreateClass(middle);

		// The random third id has no class and gets no entry, hence two chains.
		var (status, body) = await app.Post("Classes.GetParentIdsChains.Query", new { ids = new[] { leaf, root, Guid.NewGuid() } });
		Assert.Equal(200, status);
		var chains = body.EnumerateArray().ToDictionary(e => e.GetProperty("classId").GetGuid(),
			e => e.GetProperty("parentIdsChain").EnumerateArray().Select(id => id.GetGuid()).ToArray());
		Assert.Equal(2, chains.Count);
		Assert.Equal(new[] { middle, root }, chains[leaf]);
		Assert.Empty(chains[root]);
	}

	[Fact]
	public async Task SiblingsAreTheParentsOtherChildren()
	{
		var root = await app.CreateClass();
		var (x, y, z) = (await app.CreateClass(root), await app.CreateClass(root), await app.CreateClass(root));

		var (status, body) = await app.Post("Classes.Get.GetListOfSiblingIds.Query", new { classId = x });
		Assert.Equal(200, status);
		// Both sides are sorted because the response order is not under test; x itself is left
		// out.
		Assert.Equal(new[] { y, z }.Order(), body.EnumerateArray().Select(e => e.GetGuid()).Order());

		(_, body) = await app.Post("Classes.Get.GetListOfSiblingIds.Query", new { classId = root });
		// A root has no parent and so no siblings, yet the call succeeds with an empty list.
		Assert.Empty(body.EnumerateArray());

		(status, _) = await app.Post("Classes.Get.GetListOfSiblingIds.Query", new { classId = Guid.NewGuid() });
		Assert.Equal(404, status);
	}

	[Fact]
	public async Task ClassesWithBrandsCarryTheBrandIdOrNull()
	{
		// This brand id is random and never written to the brand view; the class still reports it.
		var brandId = Guid.NewGuid();
		var (branded, plain) = (await app.CreateClass(brandId: brandId), await app.CreateClass());

		var (status, body) = await app.Post("Classes.Get.GetClassesWithBrands.Query", new { ids = new[] { branded, plain } });
		Assert.Equal(200, status);
		var brands = body.EnumerateArray().ToDictionary(e => e.GetProperty("id").GetGuid(), e => e.GetProperty("brandId"));
		Assert.Equal(brandId, brands[branded].GetProperty("id").GetGuid());
		// brandId is an object with an id for a branded class and JSON null for the other.
		Assert.Equal(JsonValueKind.Null, brands[plain].ValueKind);
	}

	[Fact]
	public async Task FacetsCountJobCountsTheWarehouseFacetsOfEachClass()
	{
		var (counted, other) = (await app.CreateClass(), await app.CreateClass());
		// Three warehouse facet rows go to counted and one to other, with class ids in "N" format.
		foreach (var classId in new[] { counted, counted, counted, other })
			await app.Sql($"insert into {app.Dataset}.facets (id, name, locality_id, language_id, class_id) values ($1, 'facet', 'ru', 'en', $2)",
				Guid.NewGuid().ToString("N"), classId.ToString("N"));

		// The job handler is resolved from its own DI scope and run once directly; the scope is
		// disposed as soon as Handle completes.
		using (var scope = app.Services.CreateScope())
			await scope.ServiceProvider.GetRequiredService<IJobHandler<Job>>().Handle(CancellationToken.None);

		var (_, body) = await app.Post("Contracts.Classes.Get.GetById.Query", new { id = counted });
		Assert.Equal(3u, body.GetProperty("facetsCount").GetUInt32());
		(_, body) = await app.Post("Contracts.Classes.Get.GetById.Query", new { id = other });
		Assert.Equal(1u, body.GetProperty("facetsCount").GetUInt32());
	}

	[Fact]
	public async Task CreateAndUpdateRejectMissingLongDuplicateNamesAndUnknownParents()
	{
		var name = "class " + Guid.NewGuid().ToString("N");
		var id = await app.CreateClass(name: name);
		var other = await app.CreateClass();

		// Create asserts a 400 and returns the error codes from the body array.
		async Task<string[]> Create(string className, Guid? parentId = null)
		{
			var (status, body) = await app.Post("Classes.EntityChanges.Create.Command",
				new { localityId = "ru", changes = new { name = className, parentId } });
			Assert.Equal(400, status);
			return body.EnumerateArray().Select(e => e.GetString()).ToArray();
		}

		// A whitespace-only name counts as missing, and both errors come back together in this
		// order.
		Assert.Equal(new[] { "missing", "parentNotFound" }, await Create(" ", Guid.NewGuid()));
		Assert.Equal(new[] { "tooLong" }, await Create(new string('x', 101)));
		Assert.Equal(new[] { "duplicate" }, await Create(name));

		var (status, body) = await app.Post("Classes.EntityChanges.Update.Command", new { id = other, changes = new { name } });
		// Renaming another class to a taken name is refused, while updating id with its own name
		// succeeds: a class does not clash with itself.
		Assert.Equal((400, "duplicate"), (status, body[0].GetString()));
		(status, _) = await app.Post("Classes.EntityChanges.Update.Command", new { id, changes = new { name } });
		Assert.Equal(200, status);
		(status, _) = await app.Post("Classes.EntityChanges.Update.Command",
			new { id = Guid.NewGuid(), changes = new { name = "class " + Guid.NewGuid().ToString("N") } });
		Assert.Equal(404, status);
	}

	[Fact]
	public async Task HierarchyKeepsSixLevelsAndNoLoops()
	{
		// Six classes, each under the previous one, fill every allowed level; chain[5] sits at
		// depth 6 and a seventh below it is refused.
		var chain = new List<Guid> { await app.CreateClass() };
		while (chain.Count < 6)
			chain.Add(await app.CreateClass(chain[^1]));

		var (status, body) = await app.Post("Classes.EntityChanges.Create.Command",
			new { localityId = "ru", changes = new { name = "class " + Guid.NewGuid().ToString("N"), parentId = chain[^1] } });
		Assert.Equal((400, "maxHierarchyDepth"), (status, body[0].GetString()));

		// A class's own children and grandchildren count towards the depth when it moves.
		var top = await app.CreateClass();
		// top, its child and its grandchild make three levels. Under chain[3], at depth 4, the
		// grandchild would sit at depth 7; under chain[2] it reaches 6 and the move goes through,
		// which leaves top under chain[2] for the rest of the test.
		await app.CreateClass(await app.CreateClass(top));
		Assert.Equal(new[] { "maxHierarchyDepth" }, await Move(top, chain[3]));
		Assert.Empty(await Move(top, chain[2]));
		// So does every level further down: four levels under the third make seven.
		var deep = await app.CreateClass();
		await app.CreateClass(await app.CreateClass(await app.CreateClass(deep)));
		Assert.Equal(new[] { "maxHierarchyDepth" }, await Move(deep, chain[2]));

		// The root of a full chain moved under its own descendant breaks both rules.
		Assert.Equal(new[] { "maxHierarchyDepth", "recursion" }, await Move(chain[0], chain[2]));
		// A class set as its own parent is refused as recursion; Contains lets other codes, such
		// as the depth error, come with it.
		Assert.Contains("recursion", await Move(chain[1], chain[1]));

		async Task<string[]> Move(Guid id, Guid parentId)
		{
			var (moveStatus, moveBody) = await app.Post("Classes.EntityChanges.Update.Command",
				new { id, changes = new { name = await app.ClassName(id), parentId } });
			// Move returns no codes on 200 and otherwise the error codes from the body.
			return moveStatus == 200 ? [] : moveBody.EnumerateArray().Select(e => e.GetString()).ToArray();
		}
	}
}

/// <summary>Classes, warehouse rows and audit rows for the class tests.</summary>
internal static class ClassesTestData
{
	/// <summary>
	/// Reads the stored name through GetById; moves resend it so the update changes only the
	/// parent.
	/// </summary>
	public static async Task<string> ClassName(this App app, Guid id) =>
		(await app.Post("Contracts.Classes.Get.GetById.Query", new { id })).Body.GetProperty("name").GetString();

	public static async Task<Guid> CreateBrand(this App app, string name)
	{
		var id = Guid.NewGuid();
		// The brand row is keyed by the id in "N" format; GetById in the first test returns the
		// name written here.
		await app.Sql("insert into platforms_view.brand_view (brand_id, brand_name) values ($1, $2)", id.ToString("N"), name);
		return id;
	}

	/// <summary>A class's rows in one of the warehouse's audit tables as "value:ChangeType", sorted.</summary>
	public static async Task<string[]> Audit(this App app, string tableKey, string column, Guid classId) =>
		(await app.Sql($"select {column} || ':' || change_type from {app.Config["entityChangesAudit:dataset"]}.{app.Config["entityChangesAudit:" + tableKey]} where class_id = $1",
			classId.ToString("N")))
		.Select(row => (string)row[0]).Order(StringComparer.Ordinal).ToArray();
}
