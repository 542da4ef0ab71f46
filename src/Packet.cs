/*
 * Converts packets to bytes and back. A packet is its SUP and SUB, two bytes each, then its fields
 * in order; ConvertToByteBuff puts the two-byte size of the rest in front for TCP. Which class a
 * received SUP and SUB become is said by the application's subclass through CreatePacket.
 * A raw packet keeps the bytes it came in and is sent on unchanged, without reading its fields.
 */
using System;
using System.Collections.Generic;
using NetworkLibrary.PacketType;

namespace NetworkLibrary
{
    public class Packet
    {
        public class PKS_PACKET
        {
            public PType[]      fields;

            internal byte[]     rawBuff;    // set only on a raw packet

            private short       m_sup;
            private short       m_sub;

            public PKS_PACKET( int sup, int sub, int fieldCount )
            {
                m_sup = (short)sup;
                m_sub = (short)sub;
                fields = new PType[fieldCount];
            }

            public int GetSUP()
            {
                return m_sup;
            }

            public int GetSUB()
            {
                return m_sub;
            }

            public void Dispose()
            {
                fields = null;
                rawBuff = null;
            }
        }

        // new packet of the given type, or null for a type the application does not know
        public virtual PKS_PACKET CreatePacket( int sup, int sub )
        {
            return null;
        }

        public byte[] ConvertToRawByteBuff( PKS_PACKET packet )
        {
            if( packet.rawBuff != null )
            {
                return packet.rawBuff;
            }

            List< byte > buffer = new List< byte >();
            byte[] header = new byte[4];
            Util.ShortToByteArr( (short)packet.GetSUP(), header, 0 );
            Util.ShortToByteArr( (short)packet.GetSUB(), header, 2 );
            buffer.AddRange( header );

            foreach( PType field in packet.fields )
            {
                field.Write( buffer );
            }

            return buffer.ToArray();
        }

        public byte[] ConvertToByteBuff( PKS_PACKET packet )
        {
            byte[] raw = ConvertToRawByteBuff( packet );
            byte[] buffer = new byte[raw.Length + 2];

            Util.ShortToByteArr( (short)raw.Length, buffer, 0 );
            raw.CopyTo( buffer, 2 );

            return buffer;
        }

        public PKS_PACKET ConvertToPacket( byte[] buffer )
        {
            if( buffer == null || buffer.Length < 4 )
            {
                return null;
            }

            PKS_PACKET packet = CreatePacket( Util.ByteArrToShort( buffer, 0 ), Util.ByteArrToShort( buffer, 2 ) );
            if( packet == null )
            {
                return null;
            }

            int offset = 4;
            try
            {
                foreach( PType field in packet.fields )
                {
                    offset = field.Read( buffer, offset );
                }
            }
            catch( ArgumentException )
            {
                return null;
            }
            catch( IndexOutOfRangeException )
            {
                return null;
            }

            // bytes left over do not fit this type either
            if( offset != buffer.Length )
            {
                return null;
            }

            return packet;
        }

        public PKS_PACKET ConvertToRawPacket( byte[] buffer )
        {
            if( buffer == null || buffer.Length < 4 )
            {
                return null;
            }

            PKS_PACKET packet = new PKS_PACKET( Util.ByteArrToShort( buffer, 0 ), Util.ByteArrToShort( buffer, 2 ), 0 );
            packet.rawBuff = buffer;

            return packet;
        }
    }
}
