/*
 * Launch settings for the model server, with defaults of 8,192 context tokens, four threads and no
 * startup timeout.
 */
using System;
using System.Net.Http;

namespace Ixdano.Intelligence;

public sealed record LlamaServerOptions(
    string ExecutablePath,
    string ModelPath,
    int ContextTokens = 8_192,
    int Threads = 4,
    TimeSpan? StartupTimeout = null)
{
}
