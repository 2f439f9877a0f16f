/*
 * Connection and read/write timeouts in seconds from JSON, defaulting to 15 and 120 when the keys
 * are absent.
 */
using System.Text.Json.Serialization;

namespace Dubbing_Studio.Models
{
    public class TimeoutConfig
    {
        [JsonPropertyName("connectionTimeoutSec")]
        public int ConnectionTimeoutSec { get; set; } = 15;
        
        [JsonPropertyName("readWriteTimeoutSec")]
        public int ReadWriteTimeoutSec { get; set; } = 120;
    }
}
