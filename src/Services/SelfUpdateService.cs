using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Dubbing_Studio.Models;

namespace Dubbing_Studio.Services
{
    // SKELETON
    public class SelfUpdateService : ISelfUpdateService
    {
        public SelfUpdateService(ILogger logger, ILocalStore localStore, IConfigProvider configProvider, IHttpClient httpClient, IPlatformDetector platformDetector) { }
        public Task<bool> CheckAndUpdateAsync() => throw new NotImplementedException();
    }
}
