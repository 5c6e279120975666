/*
 * Converts pipe messages to and from JSON text stored as UTF-16 bytes, with camelCase names that
 * bind case-insensitively when read.
 */
namespace RenroRix.PlanaryInterface.Pipes
{
    public class PipeJsonFormatter : H.Formatters.IFormatter
	{
		public System.Text.Json.JsonSerializerOptions Options { get; private set; }

		public PipeJsonFormatter()
		{
			this.Options = new System.Text.Json.JsonSerializerOptions()
			{
				PropertyNameCaseInsensitive = true,
				DictionaryKeyPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
				PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
			};
		}
		public T Deserialize<T>(byte[] bytes)
		{
			// Encoding.Unicode is UTF-16 little-endian, two bytes per character, so "{}" becomes 4
			// bytes and both ends must use it; an empty array gives empty text, which the
			// deserializer rejects with JsonException.
			var json = System.Text.Encoding.Unicode.GetString(bytes, 0, bytes.Length);
			return System.Text.Json.JsonSerializer.Deserialize<T>(json, Options);
		}
		public byte[] Serialize(object obj)
		{
			var json = System.Text.Json.JsonSerializer.Serialize(obj, Options);
			return System.Text.Encoding.Unicode.GetBytes(json);
		}
	}
}
