using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Dubbing_Studio.Models;

namespace Dubbing_Studio.Services
{
    // SKELETON
    public class Applier : IApplier
    {
        public Applier(ILogger logger, ILocalStore localStore, IJunctionManager junctionManager, IProcessInspector processInspector) { }
        public Task ApplyUpdateAsync(Manifest manifest, string stagingPath, string etag) => throw new NotImplementedException();
    }
}
