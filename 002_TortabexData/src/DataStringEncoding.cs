/*
 * Byte codes naming string encodings; Default shares value 3 with UTF8, so they're
 * indistinguishable.
 */
namespace Tortabex.Data
{
    /// <summary>
    /// Chaînes entendues
    /// </summary>
    public enum DataStringEncoding : byte
    {
        UTF32 = 0,
        BigEndianUnicode = 1,
        Unicode = 2,
        UTF8 = 3,
        UTF7 = 4,
        ASCII = 5,
        Default = 3
    }
}
