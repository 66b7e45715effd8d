/*
 * Holds client and server version numbers; IsMatched reports whether they are equal.
 */
namespace TordeTec
{
	public class CommonDataInfo
	{
		public int ClientVersion;
		public int ServerVersion;

		public bool IsMatched()
		{
			if (ClientVersion == ServerVersion)
				return true;

			return false;
		}
	}
}
