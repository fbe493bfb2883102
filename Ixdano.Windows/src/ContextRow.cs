/*
 * Holds one context's values, fixed at construction; only the enabled flag can change afterwards.
 */
using System;

namespace Ixdano.Windows;

internal sealed class ContextRow(Guid id, string name, string folder, bool enabled, string status) : ObservableValue
{
    public Guid Id => id;

    public string Name => name;

    public string Folder => folder;

    /// <summary>
    /// Starts from the constructor's enabled argument; later sets overwrite it.
    /// </summary>
    public bool IsEnabled { get; set; } = enabled;

    public string Status => status;
}
