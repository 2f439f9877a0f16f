/*
 * Contract for verifying a manifest's signature and producing the canonical string form of a
 * manifest.
 */
using System.Threading.Tasks;
using Dubbing_Studio.Models;

namespace Dubbing_Studio.Services;

public interface ISignatureVerifier
{
    Task<bool> VerifySignatureAsync(Manifest manifest);
    string CanonicalizeManifest(Manifest manifest);
}
