/*
 * Checks Packet's conversions using the tests' TestPacket. It covers a round trip through framed
 * bytes, the null results for unknown or ill-fitting bytes, and raw packets kept byte for byte. It
 * also checks a pair of CryptoGraphy objects that trade init packets and then decrypt each other's
 * output.
 */
using System;
using System.Linq;
using NetworkLibrary;
using Xunit;

namespace NetworkLibrary.Tests
{
    public class PacketTests
    {
        private readonly TestPacket m_packetUtil = new TestPacket();

        [Fact]
        public void PacketComesBackEqualThroughItsBytes()
        {
            // For "héllo" and -7, the bytes after the prefix are 4 of header, 2 of length, 6 of
            // UTF-8 text (é takes two) and 4 of integer. That makes 16, the value the two-byte
            // prefix must hold.
            byte[] framed = m_packetUtil.ConvertToByteBuff( new ChatPacket( "héllo", -7 ) );
            byte[] rest = framed.Skip( 2 ).ToArray();

            Assert.Equal( rest.Length, Util.ByteArrToShort( framed, 0 ) );
            Assert.Equal( rest, m_packetUtil.ConvertToRawByteBuff( new ChatPacket( "héllo", -7 ) ) );

            ChatPacket back = Assert.IsType< ChatPacket >( m_packetUtil.ConvertToPacket( rest ) );
            Assert.Equal( "héllo", back.text.str );
            Assert.Equal( -7, back.number.n );
        }

        [Fact]
        public void UnknownTypeOrBytesThatDoNotFitGiveNull()
        {
            byte[] rest = m_packetUtil.ConvertToRawByteBuff( new ChatPacket( "abc", 1 ) );

            // Four cases give null. Base Packet knows no type. One byte short makes the integer
            // read throw. One extra byte leaves the offset short of the end. Two bytes are under
            // the four-byte header.
            Assert.Null( new Packet().ConvertToPacket( rest ) );
            Assert.Null( m_packetUtil.ConvertToPacket( rest.Take( rest.Length - 1 ).ToArray() ) );
            Assert.Null( m_packetUtil.ConvertToPacket( rest.Concat( new byte[] { 0 } ).ToArray() ) );
            Assert.Null( m_packetUtil.ConvertToPacket( new byte[] { 1, 0 } ) );
        }

        [Fact]
        public void RawPacketConvertsBackToTheSameBytes()
        {
            // SUP 9 and SUB 4, each low byte first, then three body bytes kept as they are.
            // Framing adds 7, 0 for the seven bytes.
            byte[] bytes = { 9, 0, 4, 0, 1, 2, 3 };

            Packet.PKS_PACKET raw = new Packet().ConvertToRawPacket( bytes );

            Assert.Equal( 9, raw.GetSUP() );
            Assert.Equal( 4, raw.GetSUB() );
            Assert.Equal( bytes, new Packet().ConvertToRawByteBuff( raw ) );
            Assert.Equal( new byte[] { 7, 0 }.Concat( bytes ), new Packet().ConvertToByteBuff( raw ) );
        }

        [Fact]
        public void CryptoGraphyPairAgreesKeyByKey()
        {
            CryptoGraphy a = new CryptoGraphy();
            CryptoGraphy b = new CryptoGraphy();
            byte[] initA = a.MakeInitPacket();
            byte[] initB = b.MakeInitPacket();

            // Each side initializes from the other's init packet. Every round must then decrypt in
            // both directions, and the rounds run two past KEYCOUNT.
            Assert.True( a.Initialize( initB ) );
            Assert.True( b.Initialize( initA ) );

            for( int i = 0; i < CryptoGraphy.KEYCOUNT + 2; i++ )
            {
                byte[] plain = { (byte)i, 1, 2, 3 };
                Assert.Equal( plain, b.Decrypt( a.Encrypt( plain ) ) );
                Assert.Equal( plain, a.Decrypt( b.Encrypt( plain ) ) );
            }
        }

        [Fact]
        public void CryptoGraphyRefusesBadInitPacket()
        {
            CryptoGraphy crypto = new CryptoGraphy();
            crypto.MakeInitPacket();
            byte[] init = new CryptoGraphy().MakeInitPacket();

            // Two init packets are refused: one that is one BLOCKLEN short, and a zero-filled one
            // of full length. Neither may leave the object initialized.
            Assert.False( crypto.Initialize( init.Take( init.Length - CryptoGraphy.BLOCKLEN ).ToArray() ) );
            Assert.False( crypto.Initialize( new byte[init.Length] ) );
            Assert.False( crypto.IsInitialized() );
        }
    }
}
