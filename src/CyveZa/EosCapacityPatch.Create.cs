namespace CyveZa;

internal static partial class EosCapacityPatch {
    private static void Create(nint lobby, nint options, nint clientData, nint completion, nint method) => throw new NotImplementedException();
}
