/*
 * Text encodings numbered from one, so zero matches no member.
 */
namespace Zalrafen.Data
{
	public enum TextEncoding
	{
		Default = 1,
		ASCII = 2,
		UTF7 = 3,
		UTF8 = 4,
		Unicode = 5,
		BigEndianUnicode = 6,
	}
}
