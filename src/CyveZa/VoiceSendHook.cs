/*
 * Detours the native IL2CPP send method of the Mirror Ignorance voice server so outgoing packets
 * pass through VoiceRoster first. Install must run before anything else: it checks for Windows
 * x64, confirms the struct sizes that the NativeSend signature assumes, then patches the method
 * found by reflection. While filtering is disabled or VoiceRoster.Sending is set, Send forwards
 * packets unchanged. Otherwise it wraps the raw pointers, lets FilterOutgoing drop or rewrite the
 * packet, and then calls the original. Dispose removes the detour.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using BepInEx.Unity.IL2CPP.Hook;
using Dissonance.Integrations.MirrorIgnorance;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Mirror;

namespace CyveZa;

internal static class VoiceSendHook
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool NativeSend(IntPtr server, IntPtr packet, IntPtr connection, byte channel, IntPtr method);

    /// <summary>
    /// Held in a static field so the delegate is not collected while native code still calls its
    /// function pointer.
    /// </summary>
    private static readonly NativeSend callback = Send;
    private static INativeDetour hook;
    private static NativeSend original;

    internal static void Install()
    {
        if (!OperatingSystem.IsWindows() || IntPtr.Size != 8)
        {
            throw new PlatformNotSupportedException("Voice transport hook requires Windows x64.");
        }

        RuntimeHelpers.RunClassConstructor(typeof(Il2CppSystem.ArraySegment<byte>).TypeHandle);
        uint align = 0;
        RuntimeHelpers.RunClassConstructor(typeof(MirrorConn).TypeHandle);
        // Under the Windows x64 ABI an 8-byte struct is passed in a register and a 16-byte struct
        // is passed by reference, which is why NativeSend takes both as IntPtr.
        if (IL2CPP.il2cpp_class_value_size(Il2CppClassPointerStore<MirrorConn>.NativeClassPtr, ref align) != 8 ||
            IL2CPP.il2cpp_class_value_size(Il2CppClassPointerStore<Il2CppSystem.ArraySegment<byte>>.NativeClassPtr, ref align) != 16)
        {
            throw new InvalidOperationException("Voice transport struct layout changed.");
        }

        FieldInfo method = typeof(MirrorIgnoranceServer).GetFields(BindingFlags.Static | BindingFlags.NonPublic)
            .Single(f => f.Name.StartsWith("NativeMethodInfoPtr_Send_Private_", StringComparison.Ordinal));
        // The field holds a method-info pointer, and reading it yields the native code address to
        // detour.
        hook = INativeDetour.CreateAndApply(Marshal.ReadIntPtr((IntPtr)method.GetValue(null)), callback, out original);
        Plugin.Log.LogInfo("[VOICE] Native send hook installed: direct eight-byte connection ABI.");
    }

    private static bool Send(IntPtr server, IntPtr packet, IntPtr connection, byte channel, IntPtr method)
    {
        if (!VoiceRoster.Enabled || VoiceRoster.Sending)
        {
            return original(server, packet, connection, channel, method);
        }

        try
        {
            Il2CppSystem.ArraySegment<byte> dataPacket = new(IL2CPP.il2cpp_value_box(Il2CppClassPointerStore<Il2CppSystem.ArraySegment<byte>>.NativeClassPtr, packet));
            MirrorConn conn = new(connection == IntPtr.Zero ? null : new NetworkConnection(connection));
            if (!VoiceRoster.FilterOutgoing(new MirrorIgnoranceServer(server), ref dataPacket, conn))
            {
                // Returning true reports success to the caller while the packet is never sent.
                return true;
            }
            // Unboxing gives a pointer into the possibly replaced segment, and KeepAlive keeps
            // that box valid until the native call returns.
            bool result = original(server, IL2CPP.il2cpp_object_unbox(dataPacket.Pointer), connection, channel, method);
            GC.KeepAlive(dataPacket);
            GC.KeepAlive(conn);
            return result;
        }
        catch (Exception exception)
        {
            VoiceRoster.Report("native outgoing packet", exception);
            // Exceptions are not allowed to escape into native code, so the packet is dropped and
            // reported as sent.
            return true;
        }
    }

    internal static void Dispose()
    {
        hook?.Dispose();
        hook = null;
    }
}
