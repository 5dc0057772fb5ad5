/*
 * Hash algorithm members; None is zero and the default, and the others carry explicit values.
 */
namespace Reflector.CodeModel
{
	public enum HashAlgorithm
	{
		MD5 = 0x8003,
		None = 0,
		SHA1 = 0x8004
	}
}
