/*
 * Copies a managed configuration struct into unmanaged memory and then replaces every public
 * string field with a UTF-8 copy, recursing into nested structs. It records each pointer it
 * overwrote. Dispose puts those pointers back, frees the UTF-8 copies, lets DestroyStructure
 * release what StructureToPtr marshalled, and frees the block. Utf8RecognizerConfig binds this to
 * the recognizer configuration.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Ixdano.Native;

internal sealed class Utf8RecognizerConfig(SherpaOnnx.OnlineRecognizerConfig config)
    : Utf8NativeConfig<SherpaOnnx.OnlineRecognizerConfig>(config);

/// <summary>
/// Allocates a UTF-8 owning native configuration and keeps its string pointers
/// owned by the local scope that can destroy them safely.
/// </summary>
internal class Utf8NativeConfig<T> : IDisposable where T : struct
{
    public IntPtr Pointer { get; private set; }

    /// <summary>
    /// Each entry holds the field's address, the pointer StructureToPtr wrote there, and the UTF-8
    /// copy that replaced it.
    /// </summary>
    private readonly List<(IntPtr Field, IntPtr Previous, IntPtr Replacement)> strings = [];

    public Utf8NativeConfig(T config)
    {
        Pointer = Marshal.AllocHGlobal(Marshal.SizeOf<T>());
        bool topLevelWritten = false;
        try
        {
            Marshal.StructureToPtr(config, Pointer, fDeleteOld: false);
            // Once the struct has been written, cleanup must go through Dispose so that its
            // marshalled strings are destroyed; before that, only the raw block is freed.
            topLevelWritten = true;
            ReplaceStrings(config!, Pointer);
        }
        catch
        {
            if (topLevelWritten)
            {
                Dispose();
            }
            else
            {
                Marshal.FreeHGlobal(Pointer);
                Pointer = IntPtr.Zero;
            }
            throw;
        }
    }

    private void ReplaceStrings(object value, IntPtr destination)
    {
        var type = value.GetType();
        foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            // The offset follows the marshalled layout; nested structs pass their own address, so
            // offsets stay relative to them.
            var fieldPointer = destination + (int)Marshal.OffsetOf(type, field.Name);
            if (field.FieldType == typeof(string))
            {
                var previous = Marshal.ReadIntPtr(fieldPointer);
                // A null string is written as an empty UTF-8 string.
                var replacement = Marshal.StringToCoTaskMemUTF8((string?)field.GetValue(value) ?? "");
                strings.Add((fieldPointer, previous, replacement));
                Marshal.WriteIntPtr(fieldPointer, replacement);
            }
            else if (field.FieldType.IsValueType && !field.FieldType.IsPrimitive && !field.FieldType.IsEnum)
            {
                // Only nested structs are walked; primitives and enums hold no strings.
                ReplaceStrings(field.GetValue(value)!, fieldPointer);
            }
        }
    }

    public void Dispose()
    {
        if (Pointer == IntPtr.Zero)
        {
            return;
        }

        foreach (var (field, previous, replacement) in strings)
        {
            // Restored first so that DestroyStructure frees the strings it marshalled, not the
            // UTF-8 copies freed on the next line.
            Marshal.WriteIntPtr(field, previous);
            Marshal.FreeCoTaskMem(replacement);
        }
        Marshal.DestroyStructure<T>(Pointer);
        Marshal.FreeHGlobal(Pointer);
        Pointer = IntPtr.Zero;
        strings.Clear();
    }
}
