namespace CyveZa;

internal static partial class HostPlayback {
    static Bank CreateBank() => throw new NotImplementedException();
}
