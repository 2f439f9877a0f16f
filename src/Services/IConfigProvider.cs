/*
 * Contract for fetching server settings, with optional progress messages, and merging them into
 * local LauncherConfig settings.
 */
using System;
using System.Threading.Tasks;
using Dubbing_Studio.Models;

namespace Dubbing_Studio.Services;

public interface IConfigProvider
{
    Task<ServerConfig> FetchServerConfigAsync(LauncherConfig config, Action<string>? progressCallback = null);
    LauncherConfig MergeConfigs(LauncherConfig localConfig, ServerConfig? serverConfig);
}
