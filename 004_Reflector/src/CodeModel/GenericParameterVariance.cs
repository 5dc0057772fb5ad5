/*
 * Variance of a generic parameter; NonVariant is zero and the default.
 */
namespace Reflector.CodeModel
{
	public enum GenericParameterVariance
	{
		NonVariant,
		Covariant,
		Contravariant
	}
}
