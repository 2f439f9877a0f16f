using System.Text.Json.Serialization;

namespace Dubbing_Studio.Models
{
    public class RetryConfig
    {
        [JsonPropertyName("count")]
        public int Count { get; set; } = 4;
        
        [JsonPropertyName("baseDelayMs")]
        public int BaseDelayMs { get; set; } = 500;
    }
}
