/*
 * Maps a FinHash ID to a new hash algorithm object, returning null for None and any unlisted
 * value.
 */
namespace Galvira.FinTS
{
	#region Class FinHashApiFactory

	public sealed class FinHashAlgorithmFactory
	{
		public static IFinHashAlgorithm CreateHashAlgorithm(FinHash nHash)
		{
			switch (nHash)
			{
				case FinHash.Sha1:
					return new FinHashSha1();
				case FinHash.RipeMD160:
					return new FinHashRipeMD160();
				default:
					return null;
			}
		}
	}

	#endregion // Class FinHashApiFactory
}
