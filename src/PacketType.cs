/*
 * Field types of a packet. Each writes itself to the bytes and reads itself back from an offset,
 * returning the offset after it; bytes that are too short throw an ArgumentException or an
 * IndexOutOfRangeException.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace NetworkLibrary.PacketType
{
    public abstract class PType
    {
        public abstract void Write( List< byte > buffer );

        public abstract int Read( byte[] buffer, int offset );
    }

    // four bytes, low byte first
    public class PInteger : PType
    {
        public int n;

        public override void Write( List< byte > buffer )
        {
            buffer.AddRange( BitConverter.GetBytes( n ) );
        }

        public override int Read( byte[] buffer, int offset )
        {
            n = BitConverter.ToInt32( buffer, offset );
            return offset + 4;
        }
    }

    // a two-byte length, then UTF-8
    public class PString : PType
    {
        public string str = "";

        public override void Write( List< byte > buffer )
        {
            byte[] bytes = Encoding.UTF8.GetBytes( str ?? "" );
            byte[] length = new byte[2];
            Util.ShortToByteArr( (short)bytes.Length, length, 0 );

            buffer.AddRange( length );
            buffer.AddRange( bytes );
        }

        public override int Read( byte[] buffer, int offset )
        {
            int length = (ushort)Util.ByteArrToShort( buffer, offset );
            str = Encoding.UTF8.GetString( buffer, offset + 2, length );
            return offset + 2 + length;
        }
    }
}
