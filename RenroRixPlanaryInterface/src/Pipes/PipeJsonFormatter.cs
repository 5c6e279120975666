namespace RenroRix.PlanaryInterface.Pipes
{
    public class PipeJsonFormatter : H.Formatters.IFormatter
	{
		public System.Text.Json.JsonSerializerOptions Options { get; private set; }

		public PipeJsonFormatter()
		{
			// Writes camelCase names and reads names in any case.
			this.Options = new System.Text.Json.JsonSerializerOptions()
			{
				PropertyNameCaseInsensitive = true,
				DictionaryKeyPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
				PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase
			};
		}
		/// <summary>
		/// Expects UTF-16 JSON, matching Serialize below; a peer sending UTF-8 would not parse.
		/// Empty input throws JsonException.
		/// </summary>
		public T Deserialize<T>(byte[] x)
		{
			var as1 = System.Text.Encoding.Unicode.GetString(x, 0, x.Length);
			var by = System.Text.Json.JsonSerializer.Deserialize<T>(as1, Options);
			return by;
		}
		public byte[] Serialize(object x)
		{
			var as1 = System.Text.Json.JsonSerializer.Serialize(x, Options);
			var by = System.Text.Encoding.Unicode.GetBytes(as1);
			return by;
		}
	}
}
