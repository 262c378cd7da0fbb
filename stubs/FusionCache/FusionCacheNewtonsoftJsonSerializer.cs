// Stand-in for ZiggyCreatures.FusionCache.Serialization.NewtonsoftJson: JSON through Newtonsoft.Json as UTF-8 bytes.
using System.Text;
using Newtonsoft.Json;

namespace ZiggyCreatures.Caching.Fusion.Serialization.NewtonsoftJson;

public class FusionCacheNewtonsoftJsonSerializer : IFusionCacheSerializer
{
    public byte[] Serialize<T>(T obj) => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(obj));

    public T Deserialize<T>(byte[] data) => JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(data));

    public ValueTask<byte[]> SerializeAsync<T>(T obj, CancellationToken token = default) => new(Serialize(obj));

    public ValueTask<T> DeserializeAsync<T>(byte[] data, CancellationToken token = default) => new(Deserialize<T>(data));
}
