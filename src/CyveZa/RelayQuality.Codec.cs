namespace CyveZa;

internal static partial class RelayQuality
{
	private static void ApplyMicrophone() => throw new NotImplementedException();

	private sealed partial class Stream
	{
		internal bool Encode(Job job, int bitrate) => throw new NotImplementedException();
		public void Dispose() => throw new NotImplementedException();
	}

	private static partial class Native
	{
		internal static void Load(string path) => throw new NotImplementedException();
	}
}
