// Stand-in for the products platform's facet id: a stable Guid from a facet's locality, language, name and GTIN.
using System.Security.Cryptography;
using System.Text;

namespace Platform.Products.Contracts;

public static class FacetId
{
	/// <summary>The MD5 hash of the four values joined by line breaks (a null one as empty).</summary>
	public static Guid GetFacetId(string localityId, string languageId, string name, string gtin) =>
		new(MD5.HashData(Encoding.UTF8.GetBytes(string.Join('\n', localityId, languageId, name, gtin))));
}
