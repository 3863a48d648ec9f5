/*
 * Describes a module by identity and text plus asynchronous actions: Analyze is required, while
 * Apply and Restore default to null, so callers must check them before invoking.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Principal;

namespace Optimizer.Services;


public sealed record UltimateFpsModule(
    string Id,
    string Name,
    string Description,
    Func<Task<UltimateFpsResult>> Analyze,
    Func<Task<UltimateFpsResult>>? Apply = null,
    Func<Task<UltimateFpsResult>>? Restore = null);
