/*
 * Maps the storage entities to PostgreSQL tables for Entity Framework Core. OnModelCreating sets
 * the table names and composite keys, links the class tree and the cut–feature links, and stores
 * every definition as jsonb through one shared JSON conversion. Its last step renames each
 * property's column to snake_case, so that loop must run after all entity configuration.
 */
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Platform.Products.FacetClassifier.Storage.Binding;
using Platform.Products.FacetClassifier.Storage.ClassFacetSearches;
using Platform.Products.FacetClassifier.Storage.Classes;
using Platform.Products.FacetClassifier.Storage.CutFeatures;
using Platform.Products.FacetClassifier.Storage.Cuts;
using Platform.Products.FacetClassifier.Storage.FacetSelections;
using Platform.Products.FacetClassifier.Storage.Features;

namespace Platform.Products.FacetClassifier.Storage;

/// <summary>
/// The service's PostgreSQL store. Tables and columns are snake_case; definitions are jsonb.
/// </summary>
public class FacetClassifierDbContext(DbContextOptions<FacetClassifierDbContext> options) : DbContext(options)
{
	/// <summary>
	/// Shared by all jsonb conversions and comparers. These are default options, so JSON property
	/// names match the C# names exactly.
	/// </summary>
	static readonly JsonSerializerOptions JsonOptions = new();

	public DbSet<Class> Classes => Set<Class>();
	public DbSet<FacetSearch> ClassFacetSearches => Set<FacetSearch>();
	public DbSet<Cut> Cuts => Set<Cut>();
	public DbSet<Feature> Features => Set<Feature>();
	public DbSet<CutFeature> CutFeatures => Set<CutFeature>();
	public DbSet<Selection> FacetSelections => Set<Selection>();
	public DbSet<FacetSelectionBinding> FacetSelectionBindings => Set<FacetSelectionBinding>();

	protected override void OnModelCreating(ModelBuilder modelBuilder)
	{
		modelBuilder.Entity<Class>(e =>
		{
			e.ToTable("class");
			// With Restrict, deleting a class that still has children fails rather than cascading
			// to them.
			e.HasOne(x => x.Parent).WithMany(x => x.Children).HasForeignKey(x => x.ParentId).OnDelete(DeleteBehavior.Restrict);
			// uint would map to xid.
			e.Property(x => x.FacetsCount).HasConversion<long>();
			// The database fills this in only when the entity's value is left at its default on
			// insert. Nothing here refreshes UpdatedAt on later saves.
			e.Property(x => x.CreatedAt).HasDefaultValueSql("now()");
			e.Property(x => x.UpdatedAt).HasDefaultValueSql("now()");
		});

		modelBuilder.Entity<FacetSearch>(e =>
		{
			e.ToTable("class_facet_search");
			e.HasKey(x => new { x.ClassId, x.LanguageId });
			e.HasOne(x => x.Class).WithMany(x => x.FacetSearches).HasForeignKey(x => x.ClassId);
			Jsonb(e.Property(x => x.Definition));
		});

		modelBuilder.Entity<Cut>(e =>
		{
			e.ToTable("cut");
			e.HasKey(x => new { x.LanguageId, x.Id });
			// CutFeature has no navigation back to its cut. Its LanguageId and CutId together form
			// the foreign key, so a link can only point to a cut of its own language.
			e.HasMany(x => x.CutFeatures).WithOne().HasForeignKey(x => new { x.LanguageId, x.CutId });
		});

		modelBuilder.Entity<Feature>(e =>
		{
			e.ToTable("feature");
			e.HasKey(x => new { x.LanguageId, x.Id });
			// LanguageId takes part in both foreign keys, so a link's cut and its feature always
			// share one language.
			e.HasMany(x => x.CutFeatures).WithOne().HasForeignKey(x => new { x.LanguageId, x.FeatureId });
		});

		modelBuilder.Entity<CutFeature>(e =>
		{
			e.ToTable("cut_feature");
			e.HasKey(x => new { x.LanguageId, x.CutId, x.FeatureId });
		});

		modelBuilder.Entity<Selection>(e =>
		{
			e.ToTable("facet_selection");
			Jsonb(e.Property(x => x.Definition));
		});

		modelBuilder.Entity<FacetSelectionBinding>(e =>
		{
			e.ToTable("facet_selection_binding");
			Jsonb(e.Property(x => x.DefinitionSnapshot));
		});

		// Covers key and foreign key properties too, for example FacetSelectionId becomes
		// facet_selection_id and DefinitionSnapshot becomes definition_snapshot.
		foreach (var entity in modelBuilder.Model.GetEntityTypes())
		foreach (var property in entity.GetProperties())
			property.SetColumnName(ToSnakeCase(property.Name));
	}

	/// <summary>
	/// Stores the value as jsonb text; changes are detected by comparing the serialized forms, so
	/// edits inside a loaded definition are saved too.
	/// </summary>
	static void Jsonb<T>(PropertyBuilder<T> property) =>
		property
			.HasColumnType("jsonb")
			.HasConversion(
				v => JsonSerializer.Serialize(v, JsonOptions),
				v => JsonSerializer.Deserialize<T>(v, JsonOptions),
				new ValueComparer<T>(
					(a, b) => JsonSerializer.Serialize(a, JsonOptions) == JsonSerializer.Serialize(b, JsonOptions),
					v => JsonSerializer.Serialize(v, JsonOptions).GetHashCode(),
					v => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(v, JsonOptions), JsonOptions)));

	/// <summary>
	/// Adds an underscore before every upper-case letter except the first and lowers every letter.
	/// A run of capitals is split letter by letter: LanguageId gives language_id, but GTINs would
	/// give g_t_i_ns.
	/// </summary>
	static string ToSnakeCase(string name)
	{
		var result = new StringBuilder();

		for (var i = 0; i < name.Length; i++)
		{
			if (char.IsUpper(name[i]) && i > 0)
				result.Append('_');

			result.Append(char.ToLowerInvariant(name[i]));
		}

		return result.ToString();
	}
}
