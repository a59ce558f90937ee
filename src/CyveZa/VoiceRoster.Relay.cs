using Dissonance.Integrations.MirrorIgnorance;
using Mirror;

namespace CyveZa
{
	internal static partial class VoiceRoster
	{
		internal static bool Incoming(MirrorIgnoranceServer server, NetworkConnection source, Il2CppSystem.ArraySegment<byte> data, bool fromHost = false) => throw new NotImplementedException();
		internal static void Refresh(bool force) => throw new NotImplementedException();
		internal static void Flush() => throw new NotImplementedException();
		internal static void FinishQuality(RelayQuality.Job job) => throw new NotImplementedException();
	}
}
