/*
 * Byte helpers: a short is written and read as two bytes, low byte first.
 */
namespace NetworkLibrary
{
    public static class Util
    {
        public static void ShortToByteArr( short value, byte[] buffer, int offset )
        {
            buffer[offset] = (byte)( value & 0xFF );
            buffer[offset + 1] = (byte)( ( value >> 8 ) & 0xFF );
        }

        public static short ByteArrToShort( byte[] buffer, int offset )
        {
            return (short)( buffer[offset] | ( buffer[offset + 1] << 8 ) );
        }
    }
}
