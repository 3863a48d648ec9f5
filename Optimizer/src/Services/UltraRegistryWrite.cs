/*
 * Describes one registry write: root, subkey path, value name, data, kind.
 */
using Microsoft.Win32;

namespace Optimizer.Services;

internal sealed record UltraRegistryWrite(
    RegistryKey Root,
    string Path,
    string Name,
    object Value,
    RegistryValueKind Kind);
